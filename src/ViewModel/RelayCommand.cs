/*
 * A command that runs the action it was built with; it can always execute.
 */
using System;
using System.Windows.Input;

namespace FirstCutTimelapse.ViewModel
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> m_Execute;

        public RelayCommand(Action<object> execute)
        {
            m_Execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            m_Execute(parameter);
        }
    }
}
