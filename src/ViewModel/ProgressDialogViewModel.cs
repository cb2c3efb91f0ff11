/*
 * Holds the progress state bound by the progress dialog: a click count, its maximum, and a message
 * built from a template that contains a percentage. Callers reset the counter with a new template
 * and then increment it as work is done; the blind variant shows more decimals near the end of
 * long runs. Cancellation is signalled through IsCancelled, a CancellationTokenSource and the
 * Cancel command built in Initialize.
 */
using System;
using FirstCutTimelapse.Operations.Commands;
using System.Windows.Input;
using System.Threading;
using System.Windows;
using FirstCutTimelapse.Dialogs;

namespace FirstCutTimelapse.ViewModel
{
    public class ProgressDialogViewModel : ViewModelBase
    {
        int p_Progress;
        string p_ProgressMessage;
        int p_ProgressMax;
        MainWindowViewModel m_Parent;
        string m_ProgressMessageTemplate;
        string m_CancellationMessage;

        public ProgressDialogViewModel(MainWindowViewModel mainWindowViewModel)
        {
            Initialize(mainWindowViewModel);
        }
        internal CancellationTokenSource TokenSource { get; set; }
        // Cancel button related fields and properties
        public bool IsCancelled { get; set; }
        public ICommand Cancel { get; set; }       // To be implemented by Cancel button

        public int Progress
        {
            get { return p_Progress; }
            set
            {
                base.RaisePropertyChangingEvent("Progress");
                p_Progress = value;
                base.RaisePropertyChangedEvent("Progress");
            }
        }
        public int ProgressMax
        {
            get { return p_ProgressMax; }
            set
            {
                base.RaisePropertyChangingEvent("ProgressMax");
                p_ProgressMax = value;
                base.RaisePropertyChangedEvent("ProgressMax");
            }
        }
        public string ProgressMessage
        {
            get { return p_ProgressMessage; }
            set
            {
                base.RaisePropertyChangingEvent("ProgressMessage");
                p_ProgressMessage = value;
                base.RaisePropertyChangedEvent("ProgressMessage");
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so bound views are not notified until the next
        /// property is set.
        /// </summary>
        internal void ClearViewModel()
        {
            p_Progress = 0;
            p_ProgressMax = 0;
            p_ProgressMessage = "Preparing folder for temporary files.";
            IsCancelled = false;
        }

        /// <summary>
        /// The percentage is Progress / ProgressMax * 100, rounded to an int; for example, 25 of
        /// 200 gives 12.5, which rounds to 12 (half to even). A 0/0 result is NaN and shows 0, but
        /// a nonzero count over a zero maximum is infinity and makes Convert.ToInt32 throw.
        /// </summary>
        internal void IncrementProgressCounter(int incrementClicks)
        {
            Progress += incrementClicks;
            var clicks = Convert.ToSingle(p_Progress);
            var clickMax = Convert.ToSingle(p_ProgressMax);
            float p = ((clicks / clickMax) * 100);
            var pp = Single.IsNaN(p) ? 0 : Convert.ToInt32(p);
            ProgressMessage = string.Format(m_ProgressMessageTemplate, pp);
        }
        /// <summary>
        /// Chooses decimals by run length and nearness to the end. For example, 950 of 1000 uses
        /// "{0:00.000}" and shows " 95.000% complete", while 5 of 50 uses "{0:0.}" and shows " 5%
        /// complete". The template must contain "{0}" for the Replace to take effect.
        /// </summary>
        internal void IncrementProgressCounterBlind(int incrementClicks)
        {
            Progress += incrementClicks;
            var clicks = Convert.ToSingle(p_Progress);
            var clickMax = Convert.ToSingle(p_ProgressMax);
            float p = ((clicks / clickMax) * 100);
            var pp = Single.IsNaN(p) ? 0 : Convert.ToInt32(p);
            string fmtStr = "";
            if (Single.IsNaN(p))
            {
                p = 0;
            }
            if (clickMax > 600 && p > 90)
            {
                fmtStr = m_ProgressMessageTemplate.Replace("{0}", "{0:00.000}");
            }
            else
            {
                if (clickMax > 300 && p > 80)
                {
                    fmtStr = m_ProgressMessageTemplate.Replace("{0}", "{0:00.00}");
                }
                else
                {
                    if (clickMax > 100 && p > 80)
                    {
                        fmtStr = m_ProgressMessageTemplate.Replace("{0}", "{0:00.0}");
                    } else
                    {
                        if (p >= 10)
                        {
                            fmtStr = m_ProgressMessageTemplate.Replace("{0}", "{0:00.}");
                        }
                        else
                        {
                            fmtStr = m_ProgressMessageTemplate.Replace("{0}", "{0:0.}");
                           
                        }
                    }
                }
                    
             }
             // The cap is applied after the format is chosen, so a finished run shows 99.999
             // instead of 100.
             if (p > 99.999)
            {
                p = 99.999f;
            }
            ProgressMessage = string.Format(fmtStr, p);
        }
        /// <summary>
        /// The new template is stored before formatting, and ProgressMax is kept; with a maximum of
        /// 0 the 0/0 result is NaN and shows " 0% complete".
        /// </summary>
        internal void ResetProgressCounter(string messageTemplate)
        {
            Progress = 0;
            m_ProgressMessageTemplate = messageTemplate;
            var clicks = Convert.ToSingle(p_Progress);
            var clickMax = Convert.ToSingle(p_ProgressMax);
            float p = ((clicks / clickMax) * 100);
            var pp = Single.IsNaN(p) ? 0 : Convert.ToInt32(p);
            ProgressMessage = string.Format(m_ProgressMessageTemplate, pp);
        }
      
        internal void ShowCancellationMessage()
        {
            ProgressMessage = m_CancellationMessage;
        }

        /// <summary>
        /// Sets the default template and cancellation text, then clears the counters so the dialog
        /// starts empty.
        /// </summary>
        private void Initialize(MainWindowViewModel mainWindowViewModel)
        {
            m_Parent = mainWindowViewModel;
            m_ProgressMessageTemplate = " {0}% complete";
            m_CancellationMessage = "Make video cancelled";
            Cancel = new CancelCommand(this);
            ClearViewModel();
        }

    }
}
