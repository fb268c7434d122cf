/*
 * Adds four border settings to a text entry. Each is a bindable property wrapped by a plain CLR
 * property, so it can be set in XAML, bound or styled, and a read returns the default below until
 * something sets it.
 */
using Xamarin.Forms;

namespace Bridge.Custom
{
    /// <summary>
    /// An Entry with a border; the platform renderer draws the corners and the border.
    /// </summary>
    public class Entries : Entry
    {
        /// <summary>
        /// The defaults hold until a value is set: radius 0, curved corners on, a gray border, and
        /// width 1.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(Entries), 0);
        public static readonly BindableProperty IsCurvedCornersEnabledProperty = BindableProperty.Create(nameof(IsCurvedCornersEnabled), typeof(bool), typeof(Entries), true);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Entries), Color.Gray);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(int), typeof(Entries), 1);

        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public bool IsCurvedCornersEnabled { get => (bool)GetValue(IsCurvedCornersEnabledProperty); set => SetValue(IsCurvedCornersEnabledProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public int BorderWidth { get => (int)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
    }
}
