/*
 * Shows the performance statistics and thread settings held on the shared main model as monospaced
 * text, and lets the user reset them. Setting MainModel renders the text through RefreshContent.
 * The Reset button swaps in a fresh statistics object on the model and renders again. OK closes
 * the dialog.
 */
using System;
using System.Text;
using System.Windows;
using FirstCutTimelapse.Options;

namespace FirstCutTimelapse.Dialogs
{
    /// <summary>
    /// Interaction logic for StatsSummary.xaml
    /// </summary>
    public partial class StatsSummary
    {
        private Models.MainModel _mainModel;

        /// <summary>
        /// Gets or sets the main model.
        /// </summary>
        /// <value>The main model.</value>
        public Models.MainModel MainModel
        {
            get { return _mainModel; }
            set
            {
                _mainModel = value;

                // Rendering reads the model straight away, so assigning null here throws.
                RefreshContent();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StatsSummary"/> class.
        /// </summary>
        public StatsSummary()
        {
            InitializeComponent();

            // The window sizes itself to the summary text instead of a fixed size.
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Refresh the current content. Call when processing state changes.
        /// </summary>
        private void RefreshContent()
        {
            StringBuilder sb = new StringBuilder();
            Stats stats = _mainModel.PerfStats;
            Opts opt = _mainModel.Opts;
            // The OS and memory lines are written only when an OS name has been recorded.
            if (!string.IsNullOrEmpty(stats.OSFullName))
            {
                sb.AppendLine(String.Format("OS: {0}, {1}, {2}", stats.OSFullName, stats.OsVersion, stats.OsPlatform));
                // Byte counts are divided by 1e9, so 8,000,000,000 bytes reads as 8.00 GB.
                sb.AppendLine(String.Format("Avail GB Mem: {0:0.00} of {1:0.00} physical, {2:0.00} of {3:0.00} virtual", stats.AvailablePhysicalMemory / 1000000000.0, stats.TotalPhysicalMemory / 1000000000.0, stats.AvailableVirtualMemory / 1000000000.0, stats.TotalVirtualMemory / 1000000000.0));
            }

            // Shows the current thread count over the configured maximum, then the RAW limit and
            // the input file type in upper case.
            sb.AppendLine(String.Format("Threads: {0}/{1}, {2} max RAW, current type {3}", opt.NumberThreads, opt.mainOpts.MaxNumberThreads, opt.mainOpts.MaxNumberRAWThreads, opt.InputOpts.InputFileType.ToUpper()));
            sb.AppendLine(String.Format("Low memory: {0} reading, {1} processing, {2} deflickering", stats.LowMemoryReading.ToString(), stats.LowMemoryProcessing.ToString(), stats.LowMemoryDeflickering.ToString()));
            
            // Adds one summary line for each entry in StatsList.
            foreach (Stats.FormatStats fs in stats.StatsList)
            {
                sb.AppendLine(fs.ToSummaryString());
            }
            // Trailing blank lines leave space below the last line inside the scroll viewer.
            sb = sb.AppendLine("");
            sb = sb.AppendLine("");
            sb = sb.AppendLine("");
            txtSummary.Text = sb.ToString();
        }

        /// <summary>
        /// Handles the reset click.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonResetClick(object sender, RoutedEventArgs e)
        {
            // The new Stats object replaces the one on the shared model, so later readers of
            // PerfStats see the reset values too.
            _mainModel.PerfStats = new Stats();
            RefreshContent();
        }

        /// <summary>
        /// Handles the OK Click event of the ButtonOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
