/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand. CanExecuteChanged is
 * routed through CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own input
 * events or when Refresh forces a requery.
 */
using System;
using System.Windows.Input;

namespace WebInstaller.ViewModel
{
    public class AnotherCommandImplementation : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public AnotherCommandImplementation(Action<object> execute) : this(execute, null)
        {
        }

        public AnotherCommandImplementation(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            // With no predicate the command is always enabled, so CanExecute never calls a null
            // delegate.
            _canExecute = canExecute ?? (x => true);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void Refresh()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
