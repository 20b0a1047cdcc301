using System;
using System.Windows.Input;

namespace SeldaLix.CommonWithoutDependencies
{
	/// <summary>
	/// ICommand over an action; always executable.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		readonly Action _action;
		public DelegateCommand(Action action)
		{
			_action = action;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }
		public bool CanExecute(object parameter) { return true; }
		public void Execute(object parameter) { _action(); }
	}
}
