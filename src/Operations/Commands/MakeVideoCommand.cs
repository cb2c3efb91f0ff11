/*
 * Starts video creation from the main window. It checks the file count and the licence, prepares
 * the progress dialog, then chains three service stages on background tasks. When they are done,
 * it raises the work-ended event back on the UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FirstCutTimelapse.ViewModel;
using FirstCutTimelapse.Operations.Services;


namespace FirstCutTimelapse.Operations.Commands
{
    public class MakeVideoCommand : ICommand
    {
        private MainWindowViewModel m_ViewModel;

        public MakeVideoCommand(MainWindowViewModel viewModel)
        {
            m_ViewModel = viewModel;            
        }

        public bool CanExecute(object parameter)
        {
            bool result = m_ViewModel.CanMakeVideo();
            return result;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // createVideo
            int nFiles = m_ViewModel.MainModel.Opts.InputOpts.NumberOfFiles;
            if (nFiles <= 0)
                return;
            ProgressDialogViewModel viewModel = m_ViewModel.ProgressDialogViewModel;
            // One entry per frame, so ProgressMax below is the number of frames.
            int[] workList = Enumerable.Range(0, nFiles).ToArray();
            viewModel.ClearViewModel();

            // track the sizing and position of this window for the likely location of the progress window
            m_ViewModel.MainModel.mainWindow = (MainWindow)Application.Current.MainWindow;
            // Screen coordinates of the main window's top-left corner.
            m_ViewModel.MainModel.leftTop = m_ViewModel.MainModel.mainWindow.PointToScreen(new System.Windows.Point(0.0, 0.0));

            // Check license
            if (!m_ViewModel.MainModel.PerfStats.ValidLicense)
            {
                // This check comes after the dialog is cleared and the window position is stored,
                // but before a token source exists, so no work starts.
                MessageBox.Show("Please activate a license from the license menu."
                                , "FirstCutTimelapse"
                                , MessageBoxButton.OK
                                , MessageBoxImage.Warning);
                return;
            }

            // A fresh source for each run keeps a cancel from the previous run from carrying over.
            viewModel.TokenSource = new CancellationTokenSource();

            // Make sure the max is valid, prevent DependencyProperty.SetValue errors
            viewModel.ProgressMax = Math.Max(workList.Length, 1);

            m_ViewModel.RaiseWorkStartedEvent();

            // Each stage first waits on the previous one, which rethrows its fault, so a stage that
            // throws skips the later ones; ServiceTwo checks MakeVideoCanceled itself. The last
            // continuation uses the scheduler captured here on the UI thread, so the fault is shown
            // and RaiseWorkEndedEvent runs there.
            Task.Factory.StartNew(() => ServiceOne.DoWork(workList, viewModel, m_ViewModel.MainModel))
                .ContinueWith((t) => { t.Wait(); ServiceTwo.DoWork(workList, viewModel, m_ViewModel.MainModel); })
                .ContinueWith((t) => { t.Wait(); ServiceThree.DoWork( workList, viewModel, m_ViewModel.MainModel); })
                .ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                        MessageBox.Show(t.Exception.GetBaseException().Message, "FirstCutTimelapse", MessageBoxButton.OK, MessageBoxImage.Error);
                    m_ViewModel.RaiseWorkEndedEvent();
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
