/*
 * Shows the progress of a video job; its DataContext is the ProgressDialogViewModel.
 */
using System.Windows;

namespace FirstCutTimelapse.Dialogs
{
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }
    }
}
