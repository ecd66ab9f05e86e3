using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MCP2221IO;
using static MCP2221;
using System.Timers;
using System.Runtime.CompilerServices;


namespace I2CEvalKit2.viewmodel
{
    /// <summary>
    /// Main window state; toggles whether the control panel is shown.
    /// </summary>
    internal class MainWindowViewModel : ObservableObject
    {
        private bool isControlVisiable = true;
        public ICommand ToggleControlVisiability { get; private set; }

        public bool IsControlVisiable
        {
            get => isControlVisiable;
            // Notify even when the value is unchanged; bindings simply re-read it.
            set {
                isControlVisiable = value;
                RaisePropertyChangedEvent("IsControlVisiable");
            }
        }

        private void toggleControlVisiability(object sender)
        {
            IsControlVisiable = !isControlVisiable;
        }

        public MainWindowViewModel()
        {
            ToggleControlVisiability = new DelegateCommand(toggleControlVisiability);
        }
    }
}
