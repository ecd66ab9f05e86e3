/*
 * Base class that raises PropertyChanged by property name for view models.
 */
using System.ComponentModel;

namespace GalviNix.viewmodel
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // When nothing is subscribed, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
