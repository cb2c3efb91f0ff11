/*
 * The main window. It makes the MainWindowViewModel its DataContext, shows the trial-days notice
 * and starts a command-line run once loaded, shows the progress dialog while a video is made,
 * goes on with the next command-line folder when one ends, and opens the menu dialogs.
 */
using System;
using System.ComponentModel;
using System.Windows;
using FirstCutTimelapse.Dialogs;
using FirstCutTimelapse.Utility;
using FirstCutTimelapse.ViewModel;

namespace FirstCutTimelapse
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once and kept as the DataContext for the whole life of the window; its
        /// WorkStarted and WorkEnded events drive the progress dialog and the command-line
        /// chaining.
        /// </summary>
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// Set only while a video job runs and null between jobs, which is what lets
        /// ViewModel_WorkEnded skip the close when no dialog is open.
        /// </summary>
        private ProgressDialog _progressDialog;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            // The handlers are attached before Loaded can fire, so a command-line run started in
            // MainWindow_Loaded already has its progress dialog and its move to the next folder.
            _viewModel.WorkStarted += ViewModel_WorkStarted;
            _viewModel.WorkEnded += ViewModel_WorkEnded;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The trial notice is modal, so a command-line run does not start until it is
            // dismissed.
            if (_viewModel.MainModel.PerfStats.ShowTrialDaysRemaining)
            {
                ShowDaysDialog days = new ShowDaysDialog("", _viewModel.MainModel.trialTicket.DaysRemaining);
                days.Owner = this;
                days.ShowDialog();
            }
            // MakeVideoCommand needs the shown main window, so a command-line run starts here.
            if (_viewModel.RunningFromCommandLine)
            {
                _viewModel.SelectFilesForCLIFolder(_viewModel.args[_viewModel.argIndex], true);
            }
        }

        private void ViewModel_WorkStarted(object sender, EventArgs e)
        {
            // Show, not ShowDialog: the service tasks start after this event returns.
            _progressDialog = new ProgressDialog();
            _progressDialog.Owner = this;
            // The progress dialog binds to the view model's ProgressDialogViewModel, not to the
            // main view model.
            _progressDialog.DataContext = _viewModel.ProgressDialogViewModel;
            _progressDialog.Show();
        }

        private void ViewModel_WorkEnded(object sender, EventArgs e)
        {
            if (_progressDialog != null)
            {
                _progressDialog.Close();
                _progressDialog = null;
            }
            if (_viewModel.RunningFromCommandLine)
            {
                // Each finished job moves on to the next command-line folder. For example, with
                // three folder arguments argIndex goes 0, 1, 2, and the third WorkEnded closes the
                // window.
                if (_viewModel.argIndex + 1 < _viewModel.args.Length)
                {
                    _viewModel.argIndex++;
                    _viewModel.autoRunStarted = false;
                    _viewModel.SelectFilesForCLIFolder(_viewModel.args[_viewModel.argIndex], true);
                }
                else
                {
                    Close();
                }
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing by the user and closing after the last command-line folder both pass through
            // here, handing shutdown to the view model.
            _viewModel.Close();
        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e)
        {
            // Each menu dialog is modal, owned by this window and given the view model's
            // MainModel.
            RegisterDialog dialog = new RegisterDialog();
            dialog.Owner = this;
            dialog.MainModel = _viewModel.MainModel;
            // The licence dialog gets the product ticket, not the trial ticket whose days are
            // shown at load.
            dialog.Ticket = _viewModel.MainModel.productTicket;
            dialog.ShowDialog();
        }

        private void MenuStatistics_Click(object sender, RoutedEventArgs e)
        {
            StatsSummary dialog = new StatsSummary();
            dialog.Owner = this;
            dialog.MainModel = _viewModel.MainModel;
            dialog.ShowDialog();
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            About dialog = new About();
            dialog.Owner = this;
            dialog.MainModel = _viewModel.MainModel;
            dialog.ShowDialog();
        }
    }
}
