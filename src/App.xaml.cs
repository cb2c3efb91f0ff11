/*
 * The application. The services and the preview worker rethrow processing errors on the UI
 * dispatcher with the file name in the message; they are shown here and marked handled, so one
 * bad file does not end the program.
 */
using System.Windows;
using System.Windows.Threading;

namespace FirstCutTimelapse
{
    public partial class App : Application
    {
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "FirstCutTimelapse", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
