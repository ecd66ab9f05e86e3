// Stand-in for Dragablz: a TabablzControl is a plain TabControl that adds a tab from its
// NewItemFactory and closes a tab on request, telling ClosingItem first. Tabs are not dragged or
// torn out, so the inter-tab client is held for the program and never asked for a new host.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dragablz
{
    public enum TabEmptiedResponse
    {
        CloseWindowOrLayoutBranch,
        DoNothing
    }

    public interface INewTabHost<out TElement> where TElement : FrameworkElement
    {
        TElement Container { get; }
        TabablzControl TabablzControl { get; }
    }

    public class NewTabHost<TElement> : INewTabHost<TElement> where TElement : FrameworkElement
    {
        public TElement Container { get; private set; }
        public TabablzControl TabablzControl { get; private set; }

        public NewTabHost(TElement container, TabablzControl tabablzControl)
        {
            Container = container;
            TabablzControl = tabablzControl;
        }
    }

    public interface IInterTabClient
    {
        INewTabHost<Window> GetNewHost(IInterTabClient interTabClient, object partition, TabablzControl source);
        TabEmptiedResponse TabEmptiedHandler(TabablzControl tabControl, Window window);
    }

    public class InterTabController
    {
        public IInterTabClient? InterTabClient { get; set; }
    }

    public class ClosingItemEventArgs : EventArgs
    {
        public object Item { get; private set; }

        public ClosingItemEventArgs(object item)
        {
            Item = item;
        }
    }

    public class TabablzControl : TabControl
    {
        public static readonly RoutedCommand AddItemCommand = new RoutedCommand(nameof(AddItemCommand), typeof(TabablzControl));
        /// <summary>
        /// Closes the tab given as the command parameter, or the selected tab without one.
        /// </summary>
        public static readonly RoutedCommand CloseItemCommand = new RoutedCommand(nameof(CloseItemCommand), typeof(TabablzControl));

        public Func<object>? NewItemFactory { get; set; }
        public InterTabController? InterTabController { get; set; }

        public event EventHandler<ClosingItemEventArgs>? ClosingItem;

        public TabablzControl()
        {
            CommandBindings.Add(new CommandBinding(AddItemCommand, (s, e) => AddItem(), (s, e) => e.CanExecute = NewItemFactory != null));
            CommandBindings.Add(new CommandBinding(CloseItemCommand, (s, e) => CloseItem(e.Parameter ?? SelectedItem)));
        }

        public void AddItem()
        {
            if (NewItemFactory == null) return;
            object item = NewItemFactory();
            Items.Add(item);
            SelectedItem = item;
        }

        public void CloseItem(object? item)
        {
            if (item == null || !Items.Contains(item)) return;
            ClosingItem?.Invoke(this, new ClosingItemEventArgs(item));
            Items.Remove(item);
        }
    }
}
