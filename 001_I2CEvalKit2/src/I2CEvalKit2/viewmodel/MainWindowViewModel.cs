/*
 * Backs the main window: each command or toggle is fanned out through the static VeiwModelAnchor
 * to every registered pump view, or rescans I2C through ReaderHandler. The constructor must build
 * the commands before the view binds, since those properties have private setters and raise no
 * change notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MCP2221IO;
using I2CEvalKit2.model;
using System.Timers;
using System.Runtime.CompilerServices;


namespace I2CEvalKit2.viewmodel
{
    internal class MainWindowViewModel : ObservableObject
    {
        private bool isControlVisiable = true;
        public ICommand ToggleControlVisiability { get; private set; }
        public ICommand StartLogAll { get; private set; }
        public ICommand StopLogAll { get; private set; }
        public ICommand ScanI2C { get; private set; }

        private bool plotEnabled = true;
        public bool PlotEnabled
        {
            get => plotEnabled;
            set {
                plotEnabled = value;
                // Pump views receive the flag before PropertyChanged fires.
                VeiwModelAnchor.broadcast_plot_enabled(value);
                RaisePropertyChangedEvent("PlotEnabled");
            }
        }

        /// <summary>
        /// Plot time for every pump; the item's Tag holds the seconds.
        /// </summary>
        public ComboBoxItem PlotTimeSelection
        {
            // Set-only; a null item, as when the selection clears, is skipped, and a Tag that is
            // not an integer string throws.
            set {
                if (value != null)
                    VeiwModelAnchor.broadcast_plot_time_selection(int.Parse(value.Tag.ToString()!));
            }
        }

        public bool IsControlVisiable
        {
            get => isControlVisiable;
            set {
                isControlVisiable = value;
                RaisePropertyChangedEvent("IsControlVisiable");
            }
        }

        private void toggleControlVisiability(object sender)
        {
            IsControlVisiable = !isControlVisiable;
        }

        /// <summary>
        /// Logs every connected pump into one folder the user picks.
        /// </summary>
        private void startLogAll(object sender)
        {
            var dialog = new OpenFolderDialog();
            // ShowDialog returns bool?, so a cancelled or closed dialog starts no logging.
            if (dialog.ShowDialog() == true)
                VeiwModelAnchor.log_all(true, dialog.FolderName);
        }

        private void stopLogAll(object sender)
        {
            // log_all reads the folder only when starting, so an empty string is enough here.
            VeiwModelAnchor.log_all(false, "");
        }

        /// <summary>
        /// Rebuilds the list of I2C boards, e.g. after a bus error or a bridge plugged in later.
        /// </summary>
        private void scanI2C(object sender)
        {
            ReaderHandler.Update_I2C();
        }

        public MainWindowViewModel()
        {
            ToggleControlVisiability = new DelegateCommand(toggleControlVisiability);
            StartLogAll = new DelegateCommand(startLogAll);
            StopLogAll = new DelegateCommand(stopLogAll);
            ScanI2C = new DelegateCommand(scanI2C);
        }
    }
}
