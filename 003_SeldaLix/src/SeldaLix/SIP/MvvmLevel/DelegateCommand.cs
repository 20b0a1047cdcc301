using System;
using System.Windows.Input;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// A command that runs an action; buttons of the views and the web API (by reflection) call
    /// Execute. It can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// As DelegateCommand, with the command parameter passed to the action.
    /// </summary>
    public class DelegateCommandWithParameter : ICommand
    {
        private readonly Action<object> _execute;

        public DelegateCommandWithParameter(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
