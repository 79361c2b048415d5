/*
 * Wraps a delegate as a WPF ICommand. Execute hands the parameter to the delegate, and CanExecute
 * is true whenever a delegate was given. Subscribers to CanExecuteChanged are attached to
 * CommandManager.RequerySuggested instead of a list kept here.
 */
using System;
using System.Windows.Input;

namespace Xlights.Commands
{
    /// <summary>
    /// A command that runs the given action; it is always available.
    /// </summary>
    class RelayCommand : ICommand
    {
        readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _execute != null;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
