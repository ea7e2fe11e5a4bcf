/*
 * Wraps delegates as a WPF ICommand. Execute passes the parameter to the required action, and
 * CanExecute uses the optional predicate; when there is no predicate, the command can always
 * execute.
 */
using System;
using System.Windows.Input;

namespace PstMergeApp.ViewModels
{
    public class RelayCommand : ICommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Handlers are attached to the static CommandManager.RequerySuggested event, so bound
        /// controls check CanExecute again whenever WPF requeries commands.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
    }
}
