/*
 * Holds the general options, here the thread counts for image and RAW processing. The limits form
 * a chain: the overall maximum is capped at 8, the RAW maximum by the overall maximum, and each
 * camera's RAW count by the RAW maximum. Setters silently ignore values above their cap, so raise
 * a maximum before raising the counts under it.
 */
using System;

namespace FirstCutTimelapse.Options
{
  [Serializable()]
  public class MainOptions : ICloneable
  {
        [System.Xml.Serialization.XmlIgnore]
        public bool Changed;

        #region Number of threads        
        /// <summary>
        /// Upper bound checked by the MaxNumberThreads setter.
        /// </summary>
        private const int _numberThreadsLimit = 8;
        private int _maxNumberThreads; 
        public int MaxNumberThreads
        {
            get { return _maxNumberThreads; }
            set
            {
                // Only the upper bound is checked: zero or negative values are stored, and
                // lowering the maximum leaves counts that were set earlier unchanged.
                if (value <= _numberThreadsLimit)
                {
                    _maxNumberThreads = value;

                }
            }
        }
        private int _maxNumberRAWThreads;
        public int MaxNumberRAWThreads
        {
            get { return _maxNumberRAWThreads; }
            set
            {
                // For example, with the maximum at 4, setting 6 here is ignored and the old value
                // stays.
                if (value <= _maxNumberThreads)
                {
                    _maxNumberRAWThreads = value;
                }
            }
        }
        private int _numberCanonRAWThreads;
        public int NumberCanonRAWThreads
        {
            get { return _numberCanonRAWThreads; }
            set
            {
                if (value <= _maxNumberRAWThreads)
                {
                    _numberCanonRAWThreads = value;
                }
            }
        }
        private int _numberNikonRAWThreads;
        public int NumberNikonRAWThreads
        {
            get { return _numberNikonRAWThreads; }
            set
            {
                if (value <= _maxNumberRAWThreads)
                {
                    _numberNikonRAWThreads = value;
                }
            }
        }
        private int _numberOtherRAWThreads;
        public int NumberOtherRAWThreads
        {
            get { return _numberOtherRAWThreads; }
            set
            {
                if (value <= _maxNumberRAWThreads)
                {
                    _numberOtherRAWThreads = value;
                }
            }
        }
        private bool _useThreadDefaults;
        public bool UseThreadDefaults
        {
            get { return _useThreadDefaults; }
            set { _useThreadDefaults = value; }
        }
        #endregion

        /// <summary>
        /// Sets every count to 4 through the fields, which satisfies the whole chain, then resets
        /// Changed.
        /// </summary>
        public MainOptions()
    {
        InitNumberOfThreads();
                Changed = false;
                UseThreadDefaults = true;
    }
    public void InitNumberOfThreads()
        {
            _maxNumberThreads = 4;
            _maxNumberRAWThreads = 4;
            _numberCanonRAWThreads = 4;
            _numberNikonRAWThreads = 4;
            _numberOtherRAWThreads = 4;
        }

    #region ICloneable Members
    /// <summary>
    /// Every field is a value type, so the copy is fully independent of the original.
    /// </summary>
    public object Clone() { return this.MemberwiseClone(); }
    #endregion
  }
}
