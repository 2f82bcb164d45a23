using System;
using System.Windows.Input;

namespace PelveRio.FilterStudio.Core
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other
    /// objects by invoking delegates. An optional canExecute delegate
    /// resolves whether the command should execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Creates a new command; without canExecute it can always execute.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // Failing here means Execute never needs a null check.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion
        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Tied to WPF's requery cycle, so enabled state is rechecked on input and focus
            // changes with no manual raise.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        #endregion
    }
}
