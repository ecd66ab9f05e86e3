/*
 * Main window with a Dragablz tab area for pumps and one for plots. Every new pump tab also adds a
 * matching plot tab that is built with the pump's ID. Closing a tab removes its view model from
 * VeiwModelAnchor. Closing a pump tab also closes that pump's reader connection when the reader is
 * not -1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dragablz;
using I2CEvalKit2.model;
using I2CEvalKit2.view;
using I2CEvalKit2.viewmodel;

namespace I2CEvalKit2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow() : this(false)
        {
        }

        /// <summary>
        /// A plot-only window has no pump area: it only hosts plot tabs.
        /// </summary>
        public MainWindow(bool plotOnly)
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
            // Both closing handlers are attached before the plot-only return, so plot tabs are
            // still cleaned up in that mode.
            PumpTabablzControl.ClosingItem += pumpTabClosing;
            PlotInitialTabablzControl.ClosingItem += plotTabClosing;
            if (plotOnly)
            {
                PumpArea.Visibility = Visibility.Collapsed;
                return;
            }
            // The factory must be set before AddItem, because AddItem uses it to create the first
            // pump tab.
            PumpTabablzControl.NewItemFactory = newPumpTab;
            PumpTabablzControl.AddItem();
        }

        /// <summary>
        /// A pump tab hosts an AdvancedControl headed by its view model's TabName; its plot tab is
        /// made with it.
        /// </summary>
        private object newPumpTab()
        {
            var control = new AdvancedControl();
            // AdvancedControl sets its own DataContext, and here it is read back as the pump's
            // view model.
            var pump = (AdvancedControlViewModel)control.DataContext;
            var tab = new TabItem { Content = control };
            tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("TabName") { Source = pump });

            var plot = new PlotWindow(pump.ID);
            var plotTab = new TabItem { Content = plot };
            // The plot tab's header follows the pump's name through the plot view model's
            // PumpHandle.
            plotTab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("PumpHandle.TabName") { Source = plot.DataContext });
            PlotInitialTabablzControl.Items.Add(plotTab);
            return tab;
        }

        private void pumpTabClosing(object? sender, ClosingItemEventArgs e)
        {
            // The view model is found by going from the tab to its content and then to that
            // content's DataContext.
            var pump = (AdvancedControlViewModel)((FrameworkElement)((TabItem)e.Item).Content).DataContext;
            VeiwModelAnchor.removeVeiwModel(pump.ID);
            if (pump.get_reader() != -1)
                ReaderHandler.Close_Connection(pump.get_reader());
        }

        private void plotTabClosing(object? sender, ClosingItemEventArgs e)
        {
            VeiwModelAnchor.removePlotWindowVeiwModel(((PlotWindow)((TabItem)e.Item).Content).PlotID);
        }
    }
}
