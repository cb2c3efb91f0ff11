/*
 * Saves usage statistics and licence flags to an XML file beside the options file, and refreshes
 * machine memory and OS details on each load. Timing and size measurements are grouped by file
 * type: each Update call finds or creates a FormatStats for the type, then feeds the measurement
 * into one of its three ProcessStats. Each ProcessStats keeps weighted running averages and
 * running minimum and maximum values. StatsLoad deserializes the file when present, drops entries
 * whose file type is empty, then overwrites the machine fields from ComputerInfo and marks the
 * object changed so the new readings get saved. The three Update methods set Changed, and
 * StatsSave clears it whether or not the write succeeds.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace FirstCutTimelapse.Options
{
    [Serializable()]
    public class Stats
    {
        /// <summary>
        /// Public field kept out of the XML; set by the update methods and by StatsLoad, cleared by
        /// StatsSave.
        /// </summary>
        [XmlIgnore]
        public bool Changed;

        private bool _productWasActivated;
        private string _trialEmail;
        private bool _validProductLicense;
        private bool _validTrialLicense;
        /// <summary>
        /// Machine and OS readings, overwritten from ComputerInfo by StatsLoad each time it runs.
        /// </summary>
        private ulong _availablePhysicalMemory;
        private ulong _availableVirtualMemory;
        private bool _showTrialDaysRemaining;
        private ulong _totalPhysicalMemory;
        private ulong _totalVirtualMemory;
        private string _osFullName;
        private string _osPlatform;
        private string _osVersion;

        private LowMemoryCounts _lowMemoryReading;
        private LowMemoryCounts _lowMemoryProcessing;
        private LowMemoryCounts _lowMemoryDeflickering;
        /// <summary>
        /// ArrayList of FormatStats; the XmlArrayItem attribute on StatsList tells the serializer
        /// the element type.
        /// </summary>
        private ArrayList _statsList;

        /// <summary>
        /// Weighting count for ComputeMovingAverage: each new value contributes one tenth. Static,
        /// so it is not serialized.
        /// </summary>
        private static readonly int _numAverages = 10;

        /// <summary>
        /// Set by the Stats constructor independently of the Opts field of the same name, but to
        /// the same folder.
        /// </summary>
        [XmlIgnore]
        public static string _optionsFolderPath;  // User directory in ~/Documents that contains the options

        /// <summary>
        /// Full path of the stats XML file, recomputed by every Stats constructor; it ends in
        /// _Stats.xml.
        /// </summary>
        [XmlIgnore]
        public static string pathName;

        [XmlIgnore]
        public static string xmlNameSpace = "http://www.timelapse-app.example";

        public bool ProductWasActivated
        {
            get { return _productWasActivated; }
            set { _productWasActivated = value; }
        }

        public string TrialEmail
        {
            get { return _trialEmail; }
            set { _trialEmail = value; }
        }

        public bool ValidProductLicense
        {
            get { return _validProductLicense; }
            set { _validProductLicense = value; }
        }

        public bool ValidTrialLicense
        {
            get { return _validTrialLicense; }
            set { _validTrialLicense = value; }
        }

        /// <summary>
        /// Get-only and derived from the two licence flags, so XmlSerializer does not write it.
        /// </summary>
        public bool ValidLicense
        {
            get { return (_validTrialLicense || _validProductLicense); }
        }

        /// <summary>
        /// The empty setters let XmlSerializer write these values out, while any value read back is
        /// discarded; only the readings StatsLoad takes from ComputerInfo remain.
        /// </summary>
        public ulong AvailablePhysicalMemory { get { return _availablePhysicalMemory; } set { return; } }
        public ulong AvailableVirtualMemory { get { return _availableVirtualMemory; } set { return; } }
        public bool ShowTrialDaysRemaining
        {
            get { return _showTrialDaysRemaining; }
            set { _showTrialDaysRemaining = value; }
        }
        public ulong TotalPhysicalMemory { get { return _totalPhysicalMemory; } set { return; } }
        public ulong TotalVirtualMemory { get { return _totalVirtualMemory; } set { return; } }
        public string OSFullName { get { return _osFullName; } set { return; } }
        public string OsPlatform { get { return _osPlatform; } set { return; } }
        public string OsVersion { get { return _osVersion; } set { return; } }

        public LowMemoryCounts LowMemoryReading
        {
            get { return _lowMemoryReading; }
            set { _lowMemoryReading = value; }
        }


        public LowMemoryCounts LowMemoryProcessing
        {
            get { return _lowMemoryProcessing; }
            set { _lowMemoryProcessing = value; }
        }

        public LowMemoryCounts LowMemoryDeflickering
        {
            get { return _lowMemoryDeflickering; }
            set { _lowMemoryDeflickering = value; }
        }

        /// <summary>
        /// Three counters per phase; ToString joins them with dashes, e.g. 2-0-5.
        /// </summary>
        [Serializable()]
        [System.Reflection.Obfuscation(Feature = "properties renaming")]
        public class LowMemoryCounts
        {
            private int _lowMemory1;
            private int _lowMemory2;
            private int _lowMemory3;

            public int LowMemory1
            {
                get { return _lowMemory1; }
                set { _lowMemory1 = value; }
            }

            public int LowMemory2
            {
                get { return _lowMemory2; }
                set { _lowMemory2 = value; }
            }

            public int LowMemory3
            {
                get { return _lowMemory3; }
                set { _lowMemory3 = value; }
            }

            public LowMemoryCounts() { }

            public override string ToString()
            {
                return string.Format("{0}-{1}-{2}", _lowMemory1, _lowMemory2, _lowMemory3);
            }
        }

        /// <summary>
        /// Per-phase measurements for one file type: an update count, weighted averages and running
        /// extremes.
        /// </summary>
        [Serializable()]
        [System.Reflection.Obfuscation(Feature = "properties renaming")]
        public class ProcessStats
        {
            /// <summary>
            /// Minimums start at 9999 so the first Update replaces them with any smaller size; a
            /// dimension of 9999 or more leaves them at 9999.
            /// </summary>
            private int _minHeight = 9999;
            private int _minWidth = 9999;

            /// <summary>
            /// Averages start at 0, which ComputeMovingAverage treats as no data yet.
            /// </summary>
            private int _processCount;
            private int _avgNumFrames;
            private int _avgWidth;
            private int _avgHeight;
            private int _avgMSPerFrame;

            private int _maxNumFrames;
            private int _maxHeight;
            private int _maxWidth;

            public int ProcessCount
            {
                get { return _processCount; }
                set { _processCount = value; }
            }

            public int AvgNumFrames
            {
                get { return _avgNumFrames; }
                set { _avgNumFrames = value; }
            }
            public int AvgWidth
            {
                get { return _avgWidth; }
                set { _avgWidth = value; }
            }
            public int AvgHeight
            {
                get { return _avgHeight; }
                set { _avgHeight = value; }
            }

            public int AvgMSPerFrame
            {
                get { return _avgMSPerFrame; }
                set { _avgMSPerFrame = value; }
            }


            public int MaxNumFrames
            {
                get { return _maxNumFrames; }
                set { _maxNumFrames = value; }
            }

            public int MinHeight
            {
                get { return _minHeight; }
                set { _minHeight = value; }
            }

            public int MaxHeight
            {
                get { return _maxHeight; }
                set { _maxHeight = value; }
            }

            public int MinWidth
            {
                get { return _minWidth; }
                set { _minWidth = value; }
            }

            public int MaxWidth
            {
                get { return _maxWidth; }
                set { _maxWidth = value; }
            }

            public ProcessStats()
            {
            }

            /// <summary>
            /// Seeds the average with value when it is 0; otherwise it returns (9 * avg + value) /
            /// 10 with integer truncation. Example: avg 100 and value 200 give (900 + 200) / 10 =
            /// 110. An average that reaches 0 is seeded again by the next value.
            /// </summary>
            private int ComputeMovingAverage(int avg, int value)
            {
                int newAverage = 0;
                if (avg == 0)
                {
                    newAverage = value;
                }
                else
                {
                    newAverage =  ((_numAverages - 1) * avg + value) / _numAverages;
                }
                return newAverage;
            }

            /// <summary>
            /// num is the frame count and ms the total elapsed time. Each average and extreme is
            /// updated, and the count grows by one per call.
            /// </summary>
            public void Update(int num, double ms, int w, int h)
            {
                _processCount++;
                _avgNumFrames = ComputeMovingAverage(_avgNumFrames, num);
                _avgWidth = ComputeMovingAverage(_avgWidth, w);
                _avgHeight = ComputeMovingAverage(_avgHeight, h);

                // Example: 250 frames in 5000 ms gives 20. With num of 0 the double division
                // yields infinity or NaN before the int conversion.
                int msPerFrame = (int)(ms / num);
                _avgMSPerFrame = ComputeMovingAverage(_avgMSPerFrame, msPerFrame);

                _maxHeight = System.Math.Max(_maxHeight, h);
                _maxWidth = System.Math.Max(_maxWidth, w);

                _minHeight = System.Math.Min(_minHeight, h);
                _minWidth = System.Math.Min(_minWidth, w);

                _maxNumFrames = System.Math.Max(_maxNumFrames, num);
            }
        }

        /// <summary>
        /// Groups the read, deflicker and video measurements for one file type; StatsList holds one
        /// entry per type.
        /// </summary>
        [Serializable()]
        [System.Reflection.Obfuscation(Feature = "properties renaming")]
        public class FormatStats
        {
            /// <summary>
            /// Defaults to empty; StatsLoad removes entries whose type is still empty.
            /// </summary>
            private string _fileType = "";

            [XmlElement("FileType")]
            public string FileType
            {
                get { return _fileType; }
                set { _fileType = value; }
            }

            private ProcessStats _tempStats;
            public ProcessStats TempStats
            {
                get { return _tempStats; }
                set { _tempStats = value; }
            }

            private ProcessStats _deflickerStats;
            public ProcessStats DeflickerStats
            {
                get { return _deflickerStats; }
                set { _deflickerStats = value; }
            }

            private ProcessStats _videoStats;
            public ProcessStats VideoStats
            {
                get { return _videoStats; }
                set { _videoStats = value; }
            }

            /// <summary>
            /// Both constructors call this so the three ProcessStats are never null; XmlSerializer
            /// uses the parameterless one and then replaces them with what it reads.
            /// </summary>
            private void Initialize()
            {
                _fileType = "";
                _tempStats = new ProcessStats();
                _deflickerStats = new ProcessStats();
                _videoStats = new ProcessStats();
            }

            public FormatStats()
            {
                Initialize();
            }

            public FormatStats(string fileType)
            {
                Initialize();
                _fileType = fileType;
            }

            
            /// <summary>
            /// Combines sources: the count and the largest frame count come from the read stats,
            /// the largest size from the video stats, and the per-frame times from all three.
            /// Example: JPG: 3 times, 1920x1080 max size, 400 max frames, ms/frame: 12 read, 30
            /// deflicker, 8 write.
            /// </summary>
            public string ToSummaryString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("{0}: {1} times, {2}x{3} max size, {4} max frames, ms/frame: {5} read, {6} deflicker, {7} write", 
                    FileType.ToUpper(), this.TempStats.ProcessCount, this.VideoStats.MaxWidth, this.VideoStats.MaxHeight, 
                    TempStats.MaxNumFrames,
                    this.TempStats.AvgMSPerFrame, this.DeflickerStats.AvgMSPerFrame, this.VideoStats.AvgMSPerFrame));
                return sb.ToString();
            }


        }

        [XmlArray("StatsList")]
        [XmlArrayItem(typeof(FormatStats), ElementName = "FormatStats")]
        public ArrayList StatsList
        {
            get { return _statsList; }
            set { _statsList = value; }
        }

        /// <summary>
        /// Linear, case-insensitive search by file type. When nothing matches, it appends a new
        /// FormatStats and fetches it by the index ArrayList.Add returns, so it never returns null.
        /// _statsList must be non-null.
        /// </summary>
        FormatStats FindStats(string fileType)
        {
            bool found = false;
            FormatStats statsItem = null;
            int index = 0;
            while (!found && index < _statsList.Count)
            {
                statsItem = (FormatStats)_statsList[index];
                if (string.Compare(statsItem.FileType, fileType, true) == 0)
                {
                    found = true;
                }
                else
                {
                    index++;
                }
            }

            if (!found)
            {
                statsItem = (FormatStats)_statsList[_statsList.Add(new FormatStats(fileType))];
            }

            return statsItem;
        }


        /// <summary>
        /// Marks the stats changed and adds one read-pass measurement for the type, creating the
        /// entry if needed.
        /// </summary>
        public void UpdateTemporaryStats(string fileType, int numImages, double milliseconds, int width, int height)
        {
            this.Changed = true;
            FormatStats statsItem = this.FindStats(fileType);
            statsItem.TempStats.Update(numImages, milliseconds, width, height);
        }
        /// <summary>
        /// Same routing as UpdateTemporaryStats, into the deflicker measurements.
        /// </summary>
        public void UpdateDeflickerStats(string fileType, int numImages, double milliseconds, int width, int height)
        {
            this.Changed = true;
            FormatStats statsItem = this.FindStats(fileType);
            statsItem.DeflickerStats.Update(numImages, milliseconds, width, height);
        }

        /// <summary>
        /// Same routing, into the video-writing measurements.
        /// </summary>
        public void UpdateVideoStats(string fileType, int numImages, double milliseconds, int width, int height)
        {
            this.Changed = true;
            FormatStats statsItem = this.FindStats(fileType);
            statsItem.VideoStats.Update(numImages, milliseconds, width, height);
        }

        /// <summary>
        /// Builds the stats file path the same way Opts builds its path and starts with an empty
        /// list and cleared licence flags. XmlSerializer also runs this before filling in the
        /// serialized members.
        /// </summary>
        public Stats()
        {
            string pathStr = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            char separator = Path.DirectorySeparatorChar;

            pathName = string.Format("{0}{1}{2}", pathStr, separator, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            // A failure to create the folder is swallowed; StatsSave then returns false.
            if (!Directory.Exists(pathName)) { try { Directory.CreateDirectory(pathName); } catch { } }

            _optionsFolderPath = string.Copy(pathName);
            pathName = string.Format("{0}{1}{2}_Stats.xml", pathName, separator, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            _statsList = new ArrayList();
            this.Changed = false;
            _trialEmail = "";
            _validTrialLicense = false;
            _validProductLicense = false;
            _productWasActivated = false;
            _showTrialDaysRemaining = false;
            _lowMemoryReading = new LowMemoryCounts();
            _lowMemoryProcessing = new LowMemoryCounts();
            _lowMemoryDeflickering = new LowMemoryCounts();
        }

        /// <summary>
        /// Keeps the default instance when the file is missing or deserialization throws, because
        /// the exception is swallowed.
        /// </summary>
        public static Stats StatsLoad()
        {
            Stats stats = new Stats();

            // Return default object if no file
            if (File.Exists(pathName))
            {
                FileStream statsFileStm = null;

                try
                {
                    statsFileStm = File.OpenRead(pathName);
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Stats), xmlNameSpace);

                    stats = (Stats)xmlSerializer.Deserialize(statsFileStm);
                    // The final assignment before returning sets Changed to true again, so this
                    // value does not last.
                    stats.Changed = false;
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (statsFileStm != null)
                    {
                        statsFileStm.Close();
                    }
                }
            }

            // delete any incomplete hash entries - there's a bogus last one from a half-completed package read from file
            bool found = false;
            // Each pass scans from index 0 for the first entry with an empty file type and removes
            // it, then a new pass starts. The loop ends when a scan reaches the end of the list.
            // Example: [jpg, empty, cr2, empty] loses index 1 in pass one; pass two removes the
            // last item, leaving index 2 equal to the count of 2.
            do
            {
                bool endOfList = false;
                int index = 0;
                while (!endOfList && index < stats.StatsList.Count)
                {
                    FormatStats itemStats = (FormatStats)stats.StatsList[index];
                    if (string.IsNullOrEmpty(itemStats.FileType))
                    {
                        endOfList = true;
                        stats.StatsList.Remove(itemStats);
                    }
                    else
                    {
                        index++;
                    }
                }
                if (index >= stats.StatsList.Count)
                {
                    found = true;
                }
            } while (!found);


            // grab new memory information
            Microsoft.VisualBasic.Devices.ComputerInfo cInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            // Readings are taken fresh on every load; together with Changed set to true below,
            // they are written out on the next StatsSave.
            stats._totalPhysicalMemory = cInfo.TotalPhysicalMemory;
            stats._availablePhysicalMemory = cInfo.AvailablePhysicalMemory;
            stats._availableVirtualMemory = cInfo.AvailableVirtualMemory;
            stats._totalVirtualMemory = cInfo.TotalVirtualMemory;
            stats._osFullName = cInfo.OSFullName;
            stats._osPlatform = cInfo.OSPlatform;
            stats._osVersion = cInfo.OSVersion;
            stats.Changed = true;
            return stats;
        }

        /// <summary>
        /// File.Create overwrites any existing file; any exception yields false.
        /// </summary>
        public bool StatsSave()
        {
            bool success = false;
            try
            {
                using (FileStream stream = System.IO.File.Create(pathName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Stats), xmlNameSpace);
                    xmlSerializer.Serialize(stream, this);
                    stream.Close();
                }
                success = true;
            }
            catch (Exception)
            {
            }
            // Cleared even when the write failed, so a failed save leaves no dirty flag set.
            this.Changed = false;
            return success;
        }
    }

}
