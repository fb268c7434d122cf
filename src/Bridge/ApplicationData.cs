/*
 * Keeps app-wide state in one lazily created instance: the account type and the promoter and
 * pharmacist models. Each setter uses Prism's SetProperty, which raises change notification only
 * when the new value differs.
 */
using Bridge.Models;
using Prism.Mvvm;

namespace Bridge
{
    public sealed class ApplicationData : BindableBase
    {
        private static ApplicationData _instance;
        public static ApplicationData Instance => _instance ?? (_instance = new ApplicationData());
        AccountType accountType;
        PromotersModel promotersModel;
        PharmacistModel pharmacistModel;

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private ApplicationData() { }

        public AccountType AccountTyp
        {
            get => accountType;
            set => SetProperty(ref accountType, value);
        }

        public PromotersModel Promoters
        {
            get => promotersModel;
            set => SetProperty(ref promotersModel, value);
        }

        public PharmacistModel Pharmacist
        {
            get => pharmacistModel;
            set => SetProperty(ref pharmacistModel, value);
        }
    }
}
