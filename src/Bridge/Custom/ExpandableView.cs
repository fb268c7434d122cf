/*
 * Builds a collapsible section out of a vertical stack. The primary view is kept as the first
 * child and carries one shared tap recognizer. The expanded content is a separate child that is
 * rebuilt from the template whenever IsExpanded or the template changes. Property-changed
 * callbacks drive both paths, so assigning the bindable properties is all a caller does.
 */
using Xamarin.Forms;

namespace Bridge.Custom
{
    /// <summary>
    /// Shows PrimaryView; a tap on it toggles IsExpanded, and while expanded the view made from
    /// SecondaryViewTemplate is shown below it.
    /// </summary>
    public class ExpandableView : StackLayout
    {
        /// <summary>
        /// TwoWay by default, so when a tap flips IsExpanded the new value is also written back to
        /// a bound source.
        /// </summary>
        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(ExpandableView), false,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((ExpandableView)b).Update());
        public static readonly BindableProperty PrimaryViewProperty = BindableProperty.Create(nameof(PrimaryView), typeof(View), typeof(ExpandableView),
            propertyChanged: (b, o, n) => ((ExpandableView)b).SetPrimary((View)o, (View)n));
        public static readonly BindableProperty SecondaryViewTemplateProperty = BindableProperty.Create(nameof(SecondaryViewTemplate), typeof(DataTemplate), typeof(ExpandableView),
            propertyChanged: (b, o, n) => ((ExpandableView)b).Update());

        /// <summary>
        /// A single recognizer instance is moved from the old primary view to the new one, so only
        /// the current primary reacts to taps.
        /// </summary>
        readonly TapGestureRecognizer _tap = new TapGestureRecognizer();
        View _secondary;

        public ExpandableView()
        {
            // Zero spacing keeps the expanded content directly under the primary view, with no
            // gap.
            Spacing = 0;
            _tap.Tapped += (s, e) => IsExpanded = !IsExpanded;
        }

        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
        public View PrimaryView { get => (View)GetValue(PrimaryViewProperty); set => SetValue(PrimaryViewProperty, value); }
        public DataTemplate SecondaryViewTemplate { get => (DataTemplate)GetValue(SecondaryViewTemplateProperty); set => SetValue(SecondaryViewTemplateProperty, value); }

        void SetPrimary(View oldView, View newView)
        {
            if (oldView != null)
            {
                oldView.GestureRecognizers.Remove(_tap);
                Children.Remove(oldView);
            }
            if (newView != null)
            {
                newView.GestureRecognizers.Add(_tap);
                // Inserting at index 0 keeps the primary above the secondary view even when the
                // secondary was added first.
                Children.Insert(0, newView);
            }
        }

        void Update()
        {
            // Update rebuilds instead of toggling. The previous secondary view is always dropped,
            // and a fresh one is made when expanded, so any state inside it is lost on every
            // collapse or template change.
            if (_secondary != null)
            {
                Children.Remove(_secondary);
                _secondary = null;
            }
            if (IsExpanded && SecondaryViewTemplate != null)
            {
                // The template's root must be a View, or this cast throws.
                _secondary = (View)SecondaryViewTemplate.CreateContent();
                Children.Add(_secondary);
            }
        }
    }
}
