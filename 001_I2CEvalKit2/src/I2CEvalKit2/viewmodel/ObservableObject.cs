/*
 * Base for view models: RaisePropertyChangedEvent tells bound views a named property changed and
 * does nothing without subscribers; names are plain strings, so renaming a property needs matching
 * updates.
 */
using System.IO.Ports;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MCP2221IO;
using I2CEvalKit2.model;
using System.Windows.Controls;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace I2CEvalKit2.viewmodel
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
