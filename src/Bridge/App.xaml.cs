/*
 * Starts analytics and crash reporting, registers a component license, loads the XAML, hooks
 * connectivity changes and then navigates to Login inside a navigation page. Prism calls
 * RegisterTypes before OnInitialized, so the page names in the startup URI are already registered
 * when navigation runs. The connectivity handler blocks the screen with a loading overlay while
 * offline and removes it when a connection returns.
 */
using Prism.Ioc;
using Prism.Unity;
using Bridge.ViewModels;
using Bridge.Views;
using Xamarin.Forms;
using Syncfusion.Licensing;
using Acr.UserDialogs;
using Plugin.Connectivity.Abstractions;
using Plugin.Connectivity;
using System;
using Xamarin.Essentials;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Prism.Plugin.Popups;

namespace Bridge
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Passes a null platform initializer, so no platform-specific registrations are added.
        /// </summary>
        public App() : this(null) { }


        public App(IPlatformInitializer initializer) : base(initializer) { }
        public static bool UpdateReq { get; set; }


        /// <summary>
        /// Order matters: reporting and licensing are set up first, then XAML resources and the
        /// connectivity hook, and navigation comes last.
        /// </summary>
        protected override async void OnInitialized()
        {
            AppCenter.Start("android=YOUR_ANDROID_APPCENTER_SECRET;" +
                      "ios=YOUR_IOS_APPCENTER_SECRET",
                      typeof(Analytics), typeof(Crashes));
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            InitializeComponent();
            // The handler fires only on changes, so the connection state at startup is not
            // checked, and each call adds another subscription.
            CheckWifiOnCon();
            await NavigationService.NavigateAsync("NavigationPage/Login");
        }
        public void CheckWifiOnCon()
        {
            CrossConnectivity.Current.ConnectivityChanged += (sender, args) =>
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    // The black mask covers the screen with this message until a later change
                    // reports a connection again.
                    UserDialogs.Instance.ShowLoading("No Internet Connection", MaskType.Black);

                }
            };
        }


        



        /// <summary>
        /// Each page is registered under its class name, which is the segment used in navigation
        /// URIs such as NavigationPage/Login.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registers the popup-capable navigation service from Prism.Plugin.Popups.
            containerRegistry.RegisterPopupNavigationService();
            containerRegistry.RegisterForNavigation<NavigationPage>();  

            containerRegistry.RegisterForNavigation<Login>();
            containerRegistry.RegisterForNavigation<RegisterPage>();

            containerRegistry.RegisterForNavigation<Main, MainViewModel>();
            containerRegistry.RegisterForNavigation<DrugView, DrugViewViewModel>();
            containerRegistry.RegisterForNavigation<MainTabPromoter, MainTabPromoterViewModel>();
            containerRegistry.RegisterForNavigation<Distributors, DistributorsViewModel>();
            containerRegistry.RegisterForNavigation<DrugListView, DrugListViewViewModel>();

            containerRegistry.RegisterForNavigation<PromoterInfo, PromoterInfoViewModel>();

            containerRegistry.RegisterForNavigation<MainTabPharmacist, MainTabPharmacistViewModel>();
            containerRegistry.RegisterForNavigation<PharmacistInfo, PharmacistInfoViewModel>();
            containerRegistry.RegisterForNavigation<ChangePassword, ChangePasswordViewModel>();
            containerRegistry.RegisterForNavigation<ResetPassword, ResetPasswordViewModel>();
            containerRegistry.RegisterForNavigation<ForgetPassword, ForgetPasswordViewModel>();
            containerRegistry.RegisterForNavigation<Transaction, TransactionViewModel>();
            containerRegistry.RegisterForNavigation<NotConnected, NotConnectedViewModel>();
        }
    }
}
