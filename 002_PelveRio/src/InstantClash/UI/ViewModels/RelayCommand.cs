/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand. CanExecuteChanged
 * subscriptions go straight to CommandManager.RequerySuggested, so any InvalidateRequerySuggested
 * call re-queries every RelayCommand together.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelveRio.InstantClash.UI.ViewModels
{
    /// <summary>Plain MVVM ICommand. Re-evaluated when CommandManager raises RequerySuggested.</summary>
    internal class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null execute delegate throws here rather than at Execute time.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
