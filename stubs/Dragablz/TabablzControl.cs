// Stand-in for Dragablz: a TabablzControl is a plain TabControl that adds a tab from its
// NewItemFactory and closes a tab on request, telling ClosingItem first. A tab header dragged and
// let go outside a control holding more than one tab is torn out into the window that the
// inter-tab client's GetNewHost gives; a control made that way asks the client's TabEmptiedHandler
// once emptied. Tabs are not dropped into other windows, and there are no layouts.
using System.Collections.Specialized;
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

        /// <summary>
        /// The tab whose header the left button went down on.
        /// </summary>
        private object? draggedItem;
        /// <summary>
        /// Set on a control that a tear-out made: the client asked when its last tab has left.
        /// </summary>
        private IInterTabClient? emptiedClient;

        public TabablzControl()
        {
            CommandBindings.Add(new CommandBinding(AddItemCommand, (s, e) => AddItem(), (s, e) => e.CanExecute = NewItemFactory != null));
            CommandBindings.Add(new CommandBinding(CloseItemCommand, (s, e) => CloseItem(e.Parameter ?? SelectedItem)));
            PreviewMouseLeftButtonDown += (s, e) => draggedItem = ContainerFromElement((DependencyObject)e.OriginalSource) is TabItem header
                ? ItemContainerGenerator.ItemFromContainer(header) : null;
            PreviewMouseMove += (s, e) => { if (draggedItem != null && e.LeftButton == MouseButtonState.Pressed && !IsMouseCaptured) CaptureMouse(); };
            PreviewMouseLeftButtonUp += (s, e) => dropDraggedItem(e);
        }

        /// <summary>
        /// A header let go outside the control leaves it for a new host window at the pointer.
        /// </summary>
        private void dropDraggedItem(MouseButtonEventArgs e)
        {
            object? item = draggedItem;
            draggedItem = null;
            if (item == null || !IsMouseCaptured) return;
            ReleaseMouseCapture();
            Point pointer = e.GetPosition(this);
            IInterTabClient? client = InterTabController?.InterTabClient;
            if (client == null || Items.Count < 2 || !Items.Contains(item) || new Rect(RenderSize).Contains(pointer)) return;

            // No partitions in this stand-in.
            INewTabHost<Window> host = client.GetNewHost(client, null!, this);
            Items.Remove(item);
            host.TabablzControl.emptiedClient = client;
            host.TabablzControl.Items.Add(item);
            host.TabablzControl.SelectedItem = item;
            Point screen = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(PointToScreen(pointer));
            host.Container.Left = screen.X;
            host.Container.Top = screen.Y;
            host.Container.Show();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (emptiedClient == null || Items.Count > 0) return;
            Window? window = Window.GetWindow(this);
            if (window != null && emptiedClient.TabEmptiedHandler(this, window) == TabEmptiedResponse.CloseWindowOrLayoutBranch)
                window.Close();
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
