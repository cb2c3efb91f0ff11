/*
 * Cancels a running video job from the progress dialog. It cancels the view model's token source
 * and sets its IsCancelled flag, and the deflicker workers poll both between frames.
 */
using System;
using System.Windows.Input;
using FirstCutTimelapse.ViewModel;

namespace FirstCutTimelapse.Operations.Commands
{
    public class CancelCommand : ICommand
    {
        private ProgressDialogViewModel m_ViewModel;

        public CancelCommand(ProgressDialogViewModel viewModel)
        {
            m_ViewModel = viewModel; 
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
            // Repeated presses return here, so the token is cancelled only once.
            if (m_ViewModel.IsCancelled)
            {
                return;
            }
            if (m_ViewModel.TokenSource == null)
            {
                throw (new ApplicationException(
                    "ProgressDialogViewModel.TokenSource property is null"));
            }
            m_ViewModel.TokenSource.Cancel();
            m_ViewModel.IsCancelled = true;
        }
    }
}
