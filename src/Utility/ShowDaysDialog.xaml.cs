/*
 * Tells the user how many trial days remain and offers a Buy Now page in the default browser;
 * passing 12 to the second constructor shows "12 Days Remaining".
 */
using System;
using System.Diagnostics;
using System.Windows;
using FirstCutTimelapse.Models;


namespace FirstCutTimelapse.Utility
{
	public partial class ShowDaysDialog : Window
	{
		private MainModel _mainModel;

		public MainModel MainModel
		{
			get { return _mainModel; }
			set
			{
				_mainModel = value;
			}
		}

		public ShowDaysDialog()
		{
			InitializeComponent();
		}
		public ShowDaysDialog(string s, int i)
		{
			InitializeComponent();
			labelDaysRemaining.Content = string.Format("{0} Days Remaining", i);
		}

		private void buttonBuyNow_Click(object sender, EventArgs e)
		{
			Process.Start("http://sites.fastspring.com/lorrodor/product/FCT-001");
		}

		/// <summary>
		/// Closes the dialog with a true result.
		/// </summary>
		private void ButtonOkClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
