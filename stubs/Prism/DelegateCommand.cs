// Stand-in for Prism.Core's Prism.Commands.DelegateCommand<T> (Prism.Core is not served here).
using System;
using System.Windows.Input;

namespace Prism.Commands
{
	public class DelegateCommand<T> : ICommand
	{
		private readonly Action<T> _executeMethod;

		public DelegateCommand(Action<T> executeMethod)
		{
			_executeMethod = executeMethod;
		}

		public event EventHandler CanExecuteChanged
		{
			// Handlers are dropped; Prism stores them for RaiseCanExecuteChanged.
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			_executeMethod((T) parameter);
		}
	}
}
