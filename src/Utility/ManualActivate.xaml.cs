/*
 * Runs the manual licence activation dialog. It shows the ticket's request number, opens the
 * activation web page in the default browser, and passes the pasted activation code back to the
 * ticket.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Text;
using FirstCutTimelapse.Models;

namespace FirstCutTimelapse.Utility
{
	public partial class ManualActivate : Window
	{
		private MainModel _mainModel;
		private string _requestNumber;
		private string _activationCode;
		ExcelLicense.Ticket _ticket;
		/// <summary>
		/// Setting Ticket fills the instructions and both text boxes from the ticket, so
		/// InitializeComponent must have run first.
		/// </summary>
		public ExcelLicense.Ticket Ticket
		{
			get { return _ticket; }
			set
			{
				_ticket = value;

				StringBuilder sb = new StringBuilder();
				sb.AppendLine("1) Copy the request number");
				sb.AppendLine("2) Click 'Get Activation Code' to open a browser window");
				sb.AppendLine("3) Enter your name, email, request number, and serial number");
				sb.AppendLine("4) Click Send and copy the Activation Code from the browser window");
				sb.AppendLine("5) Paste the Activation Code into this form");
				sb.AppendLine("6) Click 'Activate Now' to activate your license");
				txtInstructions.Text = sb.ToString();

				_requestNumber = _ticket.GetRequestNumber();
				textBoxRequestNumber.Text = _requestNumber;
				_activationCode = _ticket.GetActivationCode();
				textBoxActivationCode.Text = _activationCode;

			}
		}

		public MainModel MainModel
		{
			get { return _mainModel; }
			set
			{
				_mainModel = value;
				// Switches to the model's product ticket and writes the request number into the
				// label's content, replacing its caption.
				_ticket = _mainModel.productTicket;
				_requestNumber = _ticket.GetRequestNumber();
				labelRequestNumber.Content = _requestNumber;
			}
		}
		public ManualActivate()
		{
			InitializeComponent();
		}

		private void buttonGetActivationCode_Click(object sender, EventArgs e)
		{
			string url = "https://www.safeactivation.com/activate.php?x=<ACTIVATION_ID>";

			try
			{
				Process.Start(url);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, ex.Message
					+ "\r\nPlease visit" + url
					+ " with your browser.", "Browser error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void buttonActivateNow_Click(object sender, EventArgs e)
		{
			// An empty or null message means the code was accepted: setting DialogResult closes
			// the dialog, and then the ticket is validated. Activate Later also returns true, so
			// callers cannot tell the two buttons apart by the result alone.
			string errorMessage = _ticket.SetActivationCode(textBoxActivationCode.Text);
			if (string.IsNullOrEmpty(errorMessage))
			{
				DialogResult = true;
				_ticket.Validate();
			}
			else
			{
				MessageBox.Show(errorMessage, "Manual Activation");
			}
		}

		private void buttonActivateLater_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DialogResult = true;
		}

	}

}
