using System.Windows;
using Dragablz;

namespace I2CEvalKit2.viewmodel
{
    /// <summary>
    /// Enables platform for theoritical inter window drag and drop feature. Method not so sure about as of yet.
    /// </summary>
    public static class PlotTabClientResource
    {
        public static PlotInterTabClient PlotTabClient = new PlotInterTabClient();
    }

    public class PlotInterTabClient : IInterTabClient
    {

        public PlotInterTabClient()
        {
        }

        /// <summary>
        /// Closing the emptied window or layout branch keeps no empty tab hosts around.
        /// </summary>
        public TabEmptiedResponse TabEmptiedHandler(TabablzControl tabControl, Window window)
        {
            return TabEmptiedResponse.CloseWindowOrLayoutBranch;
        }

        /// <summary>
        /// Torn-out tabs go into a new main window built in plot mode, hosted in its plot tab
        /// control.
        /// </summary>
        public INewTabHost<Window> GetNewHost(IInterTabClient interTabClient, object partition, TabablzControl source)
        {
            var newWindow = new MainWindow(true);
            return new NewTabHost<MainWindow>(newWindow, newWindow.PlotInitialTabablzControl);
        }
    }
}
