// Stand-in for Syncfusion.Buttons.XForms (not served, and paid): SfCheckBox (a button that toggles
// IsChecked), SfRadioButton, and SfRadioGroup, which keeps one of its radio buttons checked.
using System;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class StateChangedEventArgs : EventArgs
    {
        public bool? IsChecked { get; internal set; }
    }

    public class SfCheckBox : Button
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfCheckBox), false,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfCheckBox)b).StateChanged?.Invoke(b, new StateChangedEventArgs { IsChecked = (bool?)n }));

        public SfCheckBox() => Clicked += (s, e) => IsChecked = StateAfterClick;

        /// <summary>A check box toggles.</summary>
        protected virtual bool? StateAfterClick => !(IsChecked ?? false);

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;
    }

    public class SfRadioButton : SfCheckBox
    {
        /// <summary>A radio button is only checked by a click; the group unchecks the others.</summary>
        protected override bool? StateAfterClick => true;
    }

    public class SfRadioGroup : StackLayout
    {
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is SfRadioButton radio)
                radio.StateChanged += (s, e) =>
                {
                    if (e.IsChecked == true)
                        foreach (var other in Children.OfType<SfRadioButton>().Where(r => r != radio)) other.IsChecked = false;
                };
        }
    }
}
