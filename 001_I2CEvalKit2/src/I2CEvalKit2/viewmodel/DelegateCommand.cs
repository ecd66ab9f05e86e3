/*
 * Wraps an action as an ICommand that can always run; the parameter passes straight to the action,
 * and this class never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace I2CEvalKit2.viewmodel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> actionToPerform;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> action)
        {
            this.actionToPerform = action;
        }

        public void Execute(object parameter)
        {
            actionToPerform(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
