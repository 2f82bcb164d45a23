using System;
using System.Windows.Input;

namespace PelveRio.DataBuild.UI.ViewModels
{
    /// <summary>
    /// ICommand for the DataBuild view models: takes either parameterless delegates or
    /// parameter-taking ones. Re-evaluated when CommandManager raises RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? null : new Predicate<object>(_ => canExecute()))
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
