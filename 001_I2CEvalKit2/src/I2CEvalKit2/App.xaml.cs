using System.Windows;
using I2CEvalKit2.model;

namespace I2CEvalKit2
{
    /// <summary>
    /// Starts the connection registry, scans once for I2C boards, then opens the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ReaderHandler.init();
            ReaderHandler.Update_I2C();
            new MainWindow().Show();
        }
    }
}
