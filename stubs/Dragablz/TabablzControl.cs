// Stand-in for Dragablz (not served here): the tab control and closing callback types the client
// uses, as a plain WPF TabControl. A renderer: no dragging, no styling.
using System.Windows;
using System.Windows.Controls;

namespace Dragablz
{
    public delegate void ItemActionCallback(ItemActionCallbackArgs<TabablzControl> args);

    public class ItemActionCallbackArgs<TOwner> where TOwner : FrameworkElement
    {
        public ItemActionCallbackArgs(TOwner owner, DragablzItem dragablzItem)
        {
            Owner = owner;
            DragablzItem = dragablzItem;
        }

        public TOwner Owner { get; }
        public DragablzItem DragablzItem { get; }
    }

    public class DragablzItem : TabItem
    {
    }

    public class TabablzControl : TabControl
    {
        public static readonly DependencyProperty ClosingItemCallbackProperty =
            DependencyProperty.Register(nameof(ClosingItemCallback), typeof(ItemActionCallback), typeof(TabablzControl));

        public ItemActionCallback ClosingItemCallback
        {
            get => (ItemActionCallback)GetValue(ClosingItemCallbackProperty);
            set => SetValue(ClosingItemCallbackProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new DragablzItem();
    }
}
