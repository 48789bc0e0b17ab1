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

        public static readonly DependencyProperty ShowDefaultCloseButtonProperty =
            DependencyProperty.Register(nameof(ShowDefaultCloseButton), typeof(bool), typeof(TabablzControl));

        public static readonly DependencyProperty FixedHeaderCountProperty =
            DependencyProperty.Register(nameof(FixedHeaderCount), typeof(int), typeof(TabablzControl));

        /// <summary>
        /// Closes the tab whose DragablzItem is the parameter: the closing callback runs, then the
        /// item leaves the bound list. The first FixedHeaderCount tabs do not close.
        /// </summary>
        public static readonly System.Windows.Input.RoutedCommand CloseItemCommand = new System.Windows.Input.RoutedCommand();

        public TabablzControl()
        {
            CommandBindings.Add(new System.Windows.Input.CommandBinding(CloseItemCommand, (s, e) =>
            {
                var item = (DragablzItem)e.Parameter;
                var data = ItemContainerGenerator.ItemFromContainer(item);
                if (Items.IndexOf(data) < FixedHeaderCount)
                    return;
                ClosingItemCallback?.Invoke(new ItemActionCallbackArgs<TabablzControl>(this, item));
                (ItemsSource as System.Collections.IList)?.Remove(data);
            }));
        }

        public bool ShowDefaultCloseButton
        {
            get => (bool)GetValue(ShowDefaultCloseButtonProperty);
            set => SetValue(ShowDefaultCloseButtonProperty, value);
        }

        public int FixedHeaderCount
        {
            get => (int)GetValue(FixedHeaderCountProperty);
            set => SetValue(FixedHeaderCountProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new DragablzItem();
    }
}
