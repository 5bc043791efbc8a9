/*
 * Provides ICommand implementations that wrap a delegate and an optional enablement check, one
 * without a parameter and one with a typed parameter. CanExecuteChanged is wired to
 * CommandManager.RequerySuggested. WPF therefore re-evaluates every check on its own requery
 * passes or when InvalidateRequerySuggested is called, rather than per command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
        /// <summary>
        /// With no check supplied, the command is always enabled.
        /// </summary>
        public bool CanExecute(object? p) => _canExecute?.Invoke() ?? true;
        public void Execute(object? p) => _execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;
        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
        /// <summary>
        /// A parameter that is not a T is passed as default, for example null for the string
        /// commands, which their handlers treat as no input.
        /// </summary>
        public bool CanExecute(object? p) => _canExecute?.Invoke(p is T t ? t : default!) ?? true;
        public void Execute(object? p) => _execute(p is T t ? t : default!);
    }
}
