using Xamarin.Forms;

namespace Bridge.Helpers
{
    /// <summary>
    /// A toolbar item whose IsVisible adds it to, or removes it from, its page's ToolbarItems.
    /// </summary>
    public class BindableToolbarItem : ToolbarItem
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(BindableToolbarItem), true,
            propertyChanged: (b, o, n) => ((BindableToolbarItem)b).UpdateVisibility());

        Page _page;

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Hiding and showing the item sets its parent again: the page is taken once.
            if (Parent is Page page && page != _page)
            {
                _page = page;
                // The item is not the page's child while hidden, so it follows the page's context.
                _page.BindingContextChanged += (s, e) => BindingContext = _page.BindingContext;
            }
            UpdateVisibility();
        }

        void UpdateVisibility()
        {
            if (_page == null) return;
            if (IsVisible && !_page.ToolbarItems.Contains(this)) _page.ToolbarItems.Add(this);
            else if (!IsVisible && _page.ToolbarItems.Contains(this)) _page.ToolbarItems.Remove(this);
        }
    }
}
