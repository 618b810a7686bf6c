/*
 * Adapts a parameterless Action to WPF's ICommand so view model commands can bind to controls. The
 * executability flag is fixed at construction, and Execute ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace fps1000
    {
    public class CommandHandler : ICommand
        {
        private Action _action;
        private bool _canExecute;
        public CommandHandler(Action action, bool canExecute)
            {
            _action = action;
            _canExecute = canExecute;
            }

        public bool CanExecute(object parameter)
            {
            return _canExecute;
            }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
            {
            _action();
            }
        }
    }
