/*
 * Wraps an Action<object> as an ICommand that can always execute. Execute passes its parameter
 * straight to the action.
 */
using System;
using System.Windows.Input;

namespace GalviNix.viewmodel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> actionToPerform;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> action)
        {
            actionToPerform = action;
        }

        public void Execute(object parameter)
        {
            actionToPerform.Invoke(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
