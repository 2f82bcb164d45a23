/*
 * Wraps an execute delegate and an optional can-execute predicate as an ICommand, and a null
 * predicate means the command can always run. CanExecuteChanged forwards to
 * CommandManager.RequerySuggested, so bound controls re-check whenever WPF requeries or code calls
 * InvalidateRequerySuggested.
 */
using System;
using System.Windows.Input;

namespace PelveRio.PilotChat.UI
{
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
