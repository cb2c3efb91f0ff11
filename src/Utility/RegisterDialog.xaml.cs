/*
 * Dialog code-behind that shows the state of a Ticket and turns each button into a ticket command
 * followed by a fresh Validate and a redraw through RefreshTicketControls. The caller sets
 * MainModel and Ticket after construction. The Ticket setter redraws at once, and most handlers
 * write the validation result into MainModel.PerfStats, so MainModel must be set before the
 * buttons are used. Every redraw calls into the native library again for the folder path and, for
 * a valid ticket, for request number, activation code and serial number.
 */
using FirstCutTimelapse.Models;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace FirstCutTimelapse.Utility
{
    public partial class RegisterDialog : Window
    {
        private bool IgnoreUIChanges;

        private string featurePassword;
        /// <summary>
        /// When set to a non-empty value, Get Password fills the password box with it instead of
        /// opening a web page.
        /// </summary>
        public string FeaturePassword
        {
            get { return featurePassword; }
            set { featurePassword = value; }
        }

        private MainModel _mainModel;
        public MainModel MainModel
        {
            set
            {
                _mainModel = value;
                // Setting the model marks its PerfStats as changed straight away; the handlers
                // below use this reference without a null check.
                _mainModel.PerfStats.Changed = true;
            }
        }

        ExcelLicense.Ticket ticket;
        public ExcelLicense.Ticket Ticket
        {
            get { return ticket; }
            set
            {
                ticket = value;
                // Assigning a ticket redraws the controls, so the named controls must already
                // exist, which the constructor ensures.
                RefreshTicketControls();
            }
        }

        string ticketTitle;
        public string TicketTitle
        {
            get { return ticketTitle; }
            set { ticketTitle = value; }
        }


        public RegisterDialog()
        {
            InitializeComponent();

            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Builds the whole view from the ticket's current state; a null ticket leaves the controls
        /// as they are.
        /// </summary>
        private void RefreshTicketControls()
        {
            if (ticket != null)
            {
                groupBoxStandardVersion.Header = String.Format("{0} license", ticket.Title);

                // A valid licence can be released, reset or reinitialised unless it is a trial,
                // and it can't be restored.
                if (ticket.Valid)
                {
                    buttonActivate.Content = "Activate";
                    buttonRelease.IsEnabled = !ticket.IsTrial;
                    buttonRestore.IsEnabled = false;
                    buttonReset.IsEnabled = !ticket.IsTrial;
                    buttonInitialize.IsEnabled = !ticket.IsTrial;
                }
                else
                {
                    // An invalid licence can always be reset, and it can be restored unless it is
                    // a trial.
                    buttonActivate.Content = "Activate";
                    buttonRelease.IsEnabled = false;
                    buttonRestore.IsEnabled = !ticket.IsTrial;
                    buttonReset.IsEnabled = true;
                    buttonInitialize.IsEnabled = false;
                }

                textBlockStandardStatus.Text = String.Format("Status: {0}", ticket.Message);

                textBlockInstructions.Text = "Activation requires a purchased serial number.";

                // The folder comes from a separate native call and is "Unknown" if that call
                // fails.
                textBlockDetails.Text = String.Format("Ticket file: {0}\\{1}.Ticket", ExcelLicense.SharedTicketFolder(), ticket.Name) + Environment.NewLine;

                // These three details are fetched only for a valid ticket; each one is a separate
                // native call and is empty when that call fails.
                if (ticket.Valid)
                {
                    textBlockDetails.Text += String.Format("Request number: {0}", ticket.GetRequestNumber()) + Environment.NewLine;
                    textBlockDetails.Text += String.Format("Activation code: {0}", ticket.GetActivationCode()) + Environment.NewLine;
                    textBlockDetails.Text += String.Format("Serial number: {0}", ticket.GetSerialNumber()) + Environment.NewLine;
                }

                if (ticket.HasFeature())
                {
                    groupBoxFeatures.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Hidden, unlike Collapsed, keeps the group's space, so the dialog does not
                    // change size.
                    groupBoxFeatures.Visibility = System.Windows.Visibility.Hidden;
                }

                buttonRetrieve.IsEnabled = !ticket.IsTrial;
                // The feature controls can be used only when the licence itself is valid.
                groupBoxFeatures.IsEnabled = ticket.Valid;

                if (ticket.HasFeature() && ticket.FeatureEnabled)
                {
                    labelProStatus.Content = String.Format("Status: {0} features enabled", ticket.FeatureName);
                }
                else if (ticket.HasFeature() && !ticket.FeatureEnabled)
                {
                    labelProStatus.Content = String.Format("Status: {0} features disabled, use password to enable", ticket.FeatureName);
                }
                else
                {
                    labelProStatus.Content = "";
                }
            }
        }

        private void buttonDone_Click(Object sender, EventArgs e)
        {
            Close();
        }

        private void buttonActivate_Click(Object sender, EventArgs e)
        {
            if (ticket != null)
            {
                this.textBlockDetails.Text = "";

                // Activation here means validating again; the same result is stored both as the
                // current licence state and as the activation flag.
                _mainModel.PerfStats.ValidProductLicense = ticket.Validate();
                _mainModel.PerfStats.ProductWasActivated = _mainModel.PerfStats.ValidProductLicense;

                RefreshTicketControls();
            }
        }

        private void buttonManualActivate_Click(Object sender, EventArgs e)
        {
            if (ticket != null)
            {
                ManualActivate ma = new ManualActivate();

                ma.Owner = this;
                ma.Ticket = ticket;

                // The manual dialog works on the same Ticket object, so the redraw afterwards
                // shows whatever it changed.
                ma.ShowDialog();

                this.textBlockDetails.Text = "";
                RefreshTicketControls();
            }
        }

        private void buttonDebug_Click(object sender, EventArgs e)
        {
            MessageBox.Show(ticket.StatusDetails());
        }

        private void labelProversion_Click(object sender, EventArgs e)
        {

        }

        private void buttonEnable_Click(object sender, EventArgs e)
        {
            ticket.WriteFeature(1, textBoxPassword.Text, true);
            // Validate is needed after the write because WriteFeature leaves FeatureEnabled
            // unchanged; the redraw then updates the Pro status label.
            ticket.Validate();
            RefreshTicketControls();
        }

        private void buttonDisable_Click(object sender, EventArgs e)
        {
            ticket.WriteFeature(1, textBoxPassword.Text, false);
            ticket.Validate();
            RefreshTicketControls();
        }

        private void buttonGetPassword_Click(object sender, EventArgs e)
        {
            // A password supplied by the caller takes priority; otherwise a web page built from
            // the static Vendor and Product values is opened in the default browser.
            if (FeaturePassword != null && FeaturePassword.Length > 0)
            {
                textBoxPassword.Text = FeaturePassword;
            }
            else
            {
                string url = String.Format("https://www.safeactivation.com/features.php?db={0}&vendor={1}&product={2}",
                    2, ExcelLicense.Vendor, ExcelLicense.Product);

                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    // If the shell can't start the browser, the address is shown so the user can
                    // open it by hand.
                    MessageBox.Show(this, ex.Message + "\r\nPlease visit" + url + " with your browser.",
                        "Browser error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("Activation helps protect unauthorized use and copying of our software.");
            sb.AppendLine("It is a mandatory process that associates the products you buy with ");
            sb.AppendLine("the computers on which you use those products. Activation authorizes ");
            sb.AppendLine("you to use your product on two computers");
            sb.AppendLine("");
            sb.AppendLine("To move a license to a different computer, first you must release it");
            sb.AppendLine("from this computer. Then your serial number will be available for");
            sb.AppendLine("activation on the other computer. Trial licenses cannot be moved.");
            sb.AppendLine("");

            sb.AppendLine("If your computer is not connected to the internet, press the Shift ");
            sb.AppendLine("and Windows keys while clicking Activate. Then choose the");
            sb.AppendLine("Block License tab to block the license on this computer. Send us the");
            sb.AppendLine("resulting block code and we will deactivate this computer license.");
            sb.AppendLine("");

            sb.AppendLine("For other options, press the Shift and Windows key and click Activate.");
            sb.AppendLine("");

            sb.AppendLine("Please see the product User's Guide for a more detailed explantion of");
            sb.AppendLine("license procedure.");

            MessageBox.Show(sb.ToString(), "License Activation");
        }

        private void buttonHelpFeatures_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("The Pro Version is enabled by entering a password unique to your");
            sb.AppendLine("computer.");
            sb.AppendLine("");

            sb.AppendLine("Before enabling the Pro features, you must first activate your");
            sb.AppendLine("product license with your serial number.");
            sb.AppendLine("");

            sb.AppendLine("After activation, a password is created and stored on our");
            sb.AppendLine("server. The password is normally available within a few hours");
            sb.AppendLine("of your purchase, but may take as long as 24 hours.");
            sb.AppendLine("");

            sb.AppendLine("Click Retrieve to automatically retrieve and enter the password, or");
            sb.AppendLine("use the 'Get Password' button to request it manually. You'll need to");
            sb.AppendLine("enter your serial number and the request code for this computer.");
            sb.AppendLine("");

            sb.AppendLine("If retrieve fails or no password is returned, please try again later.");
            sb.AppendLine("Thank you for your patience.");
            sb.AppendLine("");

            MessageBox.Show(sb.ToString(), "Feature password help");
        }

        private void buttonRetrieve_Click(object sender, EventArgs e)
        {
            // The reply is discarded; the Validate that follows reads the features field, which
            // shows whether the retrieval enabled anything.
            ticket.RemoteFeatures();
            _mainModel.PerfStats.ValidProductLicense = ticket.Validate();

            RefreshTicketControls();
        }

        private void buttonRelease_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Click the Ok button to release this license and block this software");
            sb.AppendLine("from running on this computer. This is normally the first step in");
            sb.AppendLine("moving a license from this computer to a different computer.");
            sb.AppendLine("This function can only be performed a limited number of times.");
            sb.AppendLine("");
            sb.AppendLine("An internet connection is required to communicate with our server.");

            // The remote command runs only after OK; Cancel leaves everything as it was.
            MessageBoxResult mbr = MessageBox.Show(sb.ToString(), "Release License", MessageBoxButton.OKCancel);

            if (mbr == MessageBoxResult.OK)
            {
                // The raw reply is shown as it is, which is an empty box when the command failed.
                MessageBox.Show(ticket.RemoteRelease(), "License release");
                _mainModel.PerfStats.ValidProductLicense = ticket.Validate();

                RefreshTicketControls();
            }
        }

        private void buttonRestore_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Click the Ok button to restore a previously activated license and");
            sb.AppendLine("unblock this software from running on this computer.");
            sb.AppendLine("This function can only be performed a limited number of times.");
            sb.AppendLine("");
            sb.AppendLine("An internet connection is required to communicate with our server.");

            MessageBoxResult mbr = MessageBox.Show(sb.ToString(), "Restore License", MessageBoxButton.OKCancel);

            if (mbr == MessageBoxResult.OK)
            {
                // After the restore, validating again brings the new state into the model and the
                // buttons.
                MessageBox.Show(ticket.RemoteRestore(), "License restore");
                _mainModel.PerfStats.ValidProductLicense = ticket.Validate();

                RefreshTicketControls();
            }
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Click the Ok button to reset this license.");
            sb.AppendLine("This fuction is not possible without prior authorization from");
            sb.AppendLine("ObsaVan Software.");
            sb.AppendLine("");
            sb.AppendLine("An internet connection is required to communicate with our server.");

            MessageBoxResult mbr = MessageBox.Show(sb.ToString(), "Reset License", MessageBoxButton.OKCancel);

            if (mbr == MessageBoxResult.OK)
            {
                // The reset reply is shown, and the new validation result updates the model.
                MessageBox.Show(ticket.RemoteReset(), "License release");
                _mainModel.PerfStats.ValidProductLicense = ticket.Validate();

                RefreshTicketControls();
            }
        }

        private void buttonInitialize_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Replace the license in the ticket folder with a fresh copy");
            sb.AppendLine("from the program folder. Do this only if instructed to do so by");
            sb.AppendLine("ObsaVan Software.");
            sb.AppendLine("");
            sb.AppendLine("An internet connection is required to communicate with our server.");

            MessageBoxResult mbr = MessageBox.Show(sb.ToString(), "Initialize License", MessageBoxButton.OKCancel);

            if (mbr == MessageBoxResult.OK)
            {
                // The result of the Initialize validation is not stored in the model; only the
                // controls are redrawn.
                ticket.Initialize();

                RefreshTicketControls();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            // Marking the event handled stops WPF from navigating inside the window after the
            // shell has opened the address.
            e.Handled = true;
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was opened with ShowDialog.
            this.DialogResult = true;
        }

        private void text_PreviewKey(object sender, KeyEventArgs e)
        {
            // Return is swallowed in the preview phase, so the key goes no further, not to the
            // control and not to the default Done button.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
            }
        }

        private void buttonBuyNow_Click(object sender, EventArgs e)
        {
            // Opens the purchase page in the default browser.
            Process.Start("http://sites.fastspring.com/obsavansoftware/product/FCT-001");
        }
    }
}
