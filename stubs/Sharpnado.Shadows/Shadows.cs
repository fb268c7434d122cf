// Stand-in for Sharpnado.Shadows (not served): a content view that draws shades behind its
// content; off the device the shades are kept as data only.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Sharpnado.Shades
{
    public class Shade
    {
        public double BlurRadius { get; set; }
        public Point Offset { get; set; }
        public double Opacity { get; set; }
        public Color Color { get; set; }
    }

    public class Shadows : ContentView
    {
        public static readonly BindableProperty ShadesProperty = BindableProperty.Create(nameof(Shades), typeof(IEnumerable<Shade>), typeof(Shadows));

        /// <summary>
        /// CornerRadius is a plain property in this stub, so a binding cannot target it; in
        /// Sharpnado.Shadows it is a bindable property.
        /// </summary>
        public int CornerRadius { get; set; }

        public IEnumerable<Shade> Shades
        {
            get => (IEnumerable<Shade>)GetValue(ShadesProperty);
            set => SetValue(ShadesProperty, value);
        }
    }

    [ContentProperty(nameof(Color))]
    public class SingleShade : IMarkupExtension<IEnumerable<Shade>>
    {
        public double BlurRadius { get; set; }
        [TypeConverter(typeof(PointTypeConverter))]
        public Point Offset { get; set; }
        public double Opacity { get; set; }
        public Color Color { get; set; }

        public IEnumerable<Shade> ProvideValue(IServiceProvider serviceProvider) =>
            new[] { new Shade { BlurRadius = BlurRadius, Offset = Offset, Opacity = Opacity, Color = Color } };

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
