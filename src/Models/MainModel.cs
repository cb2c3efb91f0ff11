/*
 * Holds the application's loaded options, performance stats, current set of source images and
 * licence tickets, and tells bound views when the image set changes. The constructor loads
 * settings, pushes the memory-alert flag into static readers, starts a file scan and prepares the
 * trial and product tickets. Close offers to save changed options and saves changed stats without
 * asking.
 */
using System;
using System.Windows.Diagnostics;
using System.ComponentModel;

using Microsoft.Win32;
using System.Windows;
using FirstCutTimelapse.Options;
using FirstCutTimelapse.Utility;


namespace FirstCutTimelapse.Models
{
	public class MainModel : INotifyPropertyChanged
	{
		public FirstCutTimelapse.Utility.ExcelLicense.Ticket trialTicket;
		public FirstCutTimelapse.Utility.ExcelLicense.Ticket productTicket;
		public bool proVersionEnabled;
		public bool showTrialDaysRemaining;

		public bool MakeVideoCanceled = false;

		public Opts Opts;
		public Stats PerfStats;
		private SourceImages _Images;
		public SourceImages Images
		{
			get { return _Images; }
			set
			{
				_Images = value;
				RaisePropertyChanged("Images");
			}
		}
		// Component Infrastructure - Allow Windows to know of changes to this class
		void RaisePropertyChanged(string prop)
		{
			if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
		}
		public event PropertyChangedEventHandler PropertyChanged;

		public MainModel()
		{
			Opts = Opts.OptsLoad();
			PerfStats = Stats.StatsLoad();
			ImageReader.MemoryAlertSound = Opts.PlayMemoryAlertSound;
			Operations.Services.ServiceOne.MemoryAlertSound = Opts.PlayMemoryAlertSound;

			Images = new SourceImages();

			// Have the MainModel listen to InputOpts for events
			Opts.InputOpts.PropertyChanged +=
				new PropertyChangedEventHandler(InputOptsChanged);
			// The handler is attached before the scan, so a NumberOfFiles change raised by
			// scanning already updates Images.
			Opts.InputOpts.ScanForFiles();
			MultipleFolders = false;

			MakeVideoCanceled = false;

			// Vendor and Product are static and are set before either ticket is created.
			FirstCutTimelapse.Utility.ExcelLicense.Vendor = "<VENDOR_ID>";
			FirstCutTimelapse.Utility.ExcelLicense.Product = "<PRODUCT_ID>";
			trialTicket = new FirstCutTimelapse.Utility.ExcelLicense.Ticket("Free trial", "FCTFreeTrialA", "1.0", "<TRIAL_KEY>", "FCTEnglish.data", "", true, "");
			productTicket = new FirstCutTimelapse.Utility.ExcelLicense.Ticket("Purchased product", "FCTProductA", "1.0", "<PRODUCT_KEY>", "FCTEnglish.data", "", false, "");
			productTicket.QuickValidateSeed = "<QUICK_VALIDATE_SEED>";
			productTicket.QuickValidate = false;
			productTicket.GetRequestNumber();
		}

		public bool MultipleFolders;

		public void InputOptsChanged(object sender, PropertyChangedEventArgs e)
		{
			// The property name is matched case-insensitively. Images is replaced with the input
			// options' set, and its setter raises the change for bound views.
			if (String.Compare("NumberOfFiles", e.PropertyName, true) == 0)
			{
				Images = Opts.InputOpts.SourceImages;
			}
		}

		public System.Windows.Point leftTop;

		public void Close()
		{
			if (Opts.Changed)
			{
				MessageBoxResult result = System.Windows.MessageBox.Show("Save changes to settings?", "FirstCutTimelapse", MessageBoxButton.YesNo, MessageBoxImage.Question);
				// The check compares the enum's name, so only the Yes button saves the options.
				if (result.ToString() == "Yes")
					Opts.OptsSave();
			}
			if (PerfStats.Changed)
			{
				PerfStats.StatsSave();
			}
		}

		// the main window
		public MainWindow mainWindow;

	}
}
