/*
 * Holds the application's settings as one object made of three option groups (main, input and
 * output), reads it from and writes it to an XML file under the common application data folder,
 * and derives working paths from those groups. OptsLoad builds a default instance, which also sets
 * the static file path, then replaces it with the deserialized copy when the file reads without
 * error. It then re-attaches change handlers and recomputes the path properties that XML skips.
 * Later changes on the input or output group pass through OptionsChanged, which rebuilds the
 * temporary folder, video name and video path. NumberThreads and SkipTemporaryFiles are recomputed
 * from the current group values on every read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FirstCutTimelapse.Options
{
    /// <summary>
    /// Clone duplicates the three groups so an edited copy can be discarded without touching the
    /// original.
    /// </summary>
    [Serializable]
    public class Opts : ICloneable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Options file format version; OptsLoad treats a value below 4 as an older file, resets
        /// some settings, then stamps the current version before returning.
        /// </summary>
        public int MajorVersion
        {
            get { return _majorVersion; }
            set { _majorVersion = value; }
        }

        public bool PlayMemoryAlertSound
        {
            get { return _playMemoryAlertSound; }
            set { _playMemoryAlertSound = value; }
        }

        public bool ShowFFMPEGWindow
        {
            get { return _showFFMPEGWindow; }
            set { _showFFMPEGWindow = value; }
        }

        /// <summary>
        /// True only when input is non-RAW and well ordered and no deflicker, crop or overlay step
        /// is requested; any one of those conditions forces the temporary copy pass. It is derived,
        /// so it is not serialized.
        /// </summary>
        [XmlIgnore]
        public bool SkipTemporaryFiles
        {
            get
            {
                // skip temporary and copy images if no processing needs to be done
                return !(this.InputOpts.FilesAreRAW || !this.InputOpts.WellOrdered || this.OutputOpts.Deflicker || this.OutputOpts.CropImage || this.OutputOpts.ShowOverlay);
            }
        }

        /// <summary>
        /// Current format version, copied into MajorVersion by the constructor and at the end of
        /// OptsLoad; as a private field it is not written to the XML.
        /// </summary>
        private int _optionsFileVersion = 4;

        /// <summary>
        /// Static, so every instance shares it; OptsLoad and OptsSave both pass it to
        /// XmlSerializer, so reading and writing must use the same value.
        /// </summary>
        [XmlIgnore]
        public static string xmlNameSpace = "http://www.timelapse-app.example";

        #region "fields"

        /// <summary>
        /// Public fields, so XmlSerializer writes each group as a nested element; Changed, the path
        /// helpers and the derived properties dereference all three, which the constructor and
        /// Clone fill.
        /// </summary>
        public MainOptions mainOpts;
        public InputOptions InputOpts;
        public OutputOptions OutputOpts;

        /// <summary>
        /// Reads true if any group is dirty; setting it writes the same flag to all three groups,
        /// which OptsLoad uses to mark a freshly loaded object clean.
        /// </summary>
        [XmlIgnore]
        public bool Changed
        {
            get
            {
                return mainOpts.Changed || InputOpts.Changed || OutputOpts.Changed;
            }
            set
            {
                mainOpts.Changed = value;
                InputOpts.Changed = value;
                OutputOpts.Changed = value;
            }
        }

        private int _majorVersion;
        private bool _playMemoryAlertSound;
        private bool _showFFMPEGWindow;
        private bool _lowMemory;

        /// <summary>
        /// Set by each constructor call to the application folder under CommonApplicationData,
        /// before pathName is extended to the file name.
        /// </summary>
        [XmlIgnore]
        public static string _optionsFolderPath;  // User directory in ~/Documents that contains the options

        /// <summary>
        /// Full path of the options XML file, recomputed by every Opts constructor and read by
        /// OptsLoad and OptsSave.
        /// </summary>
        [XmlIgnore]
        public static string pathName;

        /// <summary>
        /// Working paths kept out of the XML; OptionsChanged and OptsLoad rebuild them from the
        /// group settings.
        /// </summary>
        private string _temporaryFolder;
        private string _alongsideFolder;
        private string _alongsideFolderParent;
        private string _videoFileName;
        private string _videoFilePathName;

        #endregion fields

        #region "properties"

        public bool LowMemory
        {
            get { return _lowMemory; }
            set { _lowMemory = value; }
        }

        /// <summary>
        /// Picks a base count by input type, with the Canon and Nikon checks ahead of the generic
        /// RAW check so a type-specific count wins, then halves it for wide output and again for
        /// low memory. Example: Canon RAW with 8 threads at width 1920 gives Max(2, 4) = 4, and low
        /// memory makes it Max(1, 2) = 2. The halvings floor at 2 and 1.
        /// </summary>
        [XmlIgnore]
        public int NumberThreads
        {
            get
            {
                int numThreads = 0;
                if (InputOpts.FilesAreCanonRAW)
                {
                    numThreads = mainOpts.NumberCanonRAWThreads;
                }
                else if (InputOpts.FilesAreNikonRAW)
                {
                    numThreads = mainOpts.NumberNikonRAWThreads;
                }
                else if (InputOpts.FilesAreRAW)
                {
                    numThreads = mainOpts.NumberOtherRAWThreads;
                }
                else  // Max threads
                {
                    numThreads = mainOpts.MaxNumberThreads;
                }

                // Limit number of threads if the output image is large
                if (OutputOpts.Width >= 1920)
                {
                    numThreads = System.Math.Max(2, numThreads / 2);
                }

                // Limit the number of threads if in low memory mode
                if (LowMemory)
                {
                    numThreads = System.Math.Max(1, numThreads / 2);
                }

                return numThreads;
            }
        }

        /// <summary>
        /// Setter raises PropertyChanged so bound views see the new path; excluded from XML because
        /// it is derived.
        /// </summary>
        [XmlIgnore]
        public string TemporaryFolder
        {
            get { return _temporaryFolder; }
            set
            {
                _temporaryFolder = value;
                RaisePropertyChanged("TemporaryFolder");
            }
        }

        [XmlIgnore]
        public string AlongsideFolder
        {
            get { return _alongsideFolder; }
            set
            {
                _alongsideFolder = value;
                RaisePropertyChanged("AlongsideFolder");
            }
        }

        [XmlIgnore]
        public string AlongsideFolderParent
        {
            get { return _alongsideFolderParent; }
            set
            {
                _alongsideFolderParent = value;
                RaisePropertyChanged("AlongsideFolderParent");
            }
        }

        [XmlIgnore]
        public string VideoFileName
        {
            get { return _videoFileName; }
            set
            {
                _videoFileName = value;
                RaisePropertyChanged("VideoFileName");
            }
        }

        [XmlIgnore]
        public string VideoFilePathName
        {
            get { return _videoFilePathName; }
            set
            {
                _videoFilePathName = value;
                RaisePropertyChanged("VideoFilePathName");
            }
        }

        #endregion

        /// <summary>
        /// The null-conditional call makes this a no-op while nothing is subscribed.
        /// </summary>
        private void RaisePropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }

        #region INotifyPropertyChanged Members
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Builds the file path as the CommonApplicationData folder, then a folder and a file named
        /// from the executing assembly, with the file ending in _Options.xml. XmlSerializer also
        /// runs this constructor before it fills in the serialized members.
        /// </summary>
        public Opts()
        {
            string pathStr = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            char separator = Path.DirectorySeparatorChar;

            pathName = string.Format("{0}{1}{2}", pathStr, separator, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            // A failure to create the folder is swallowed; it surfaces later as OptsSave returning
            // false.
            if (!Directory.Exists(pathName)) { try { Directory.CreateDirectory(pathName); } catch { } }

            _optionsFolderPath = string.Copy(pathName);
            pathName = string.Format("{0}{1}{2}_Options.xml", pathName, separator, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            this.MajorVersion = _optionsFileVersion;
            this.mainOpts = new MainOptions();
            this.InputOpts = new InputOptions();
            this.OutputOpts = new OutputOptions();
            // Routes group property changes to OptionsChanged so the derived paths track edits.
            this.InputOpts.PropertyChanged += OptionsChanged;
            this.OutputOpts.PropertyChanged += OptionsChanged;

            _showFFMPEGWindow = false;
            _playMemoryAlertSound = true;
            _lowMemory = false;
        }

        /// <summary>
        /// Matches the changed property name case-insensitively against the listed names and
        /// ignores any other change. On a match it rebuilds all four derived paths, setting
        /// VideoFileName before VideoFilePathName because the latter appends it. Example: input
        /// folder named day1 and suffix .mp4 give day1-FCT.mp4. Setting these Opts properties
        /// raises only this object's event, so the handler does not re-enter itself.
        /// </summary>
        public void OptionsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // any property changes to input and output that change a filename change, make the new name at once
            if (string.Compare("InputFolderPath", e.PropertyName, true) == 0 ||
                string.Compare("TemporaryFileLocationInt", e.PropertyName, true) == 0 ||
                string.Compare("VideoFileLocationInt", e.PropertyName, true) == 0 ||
                string.Compare("NamedTemporaryFolderParent", e.PropertyName, true) == 0 ||
                string.Compare("NamedVideoFolder", e.PropertyName, true) == 0 ||
                string.Compare("AlongsideFolder", e.PropertyName, true) == 0 ||
                string.Compare("VideoFileName", e.PropertyName, true) == 0 ||
                string.Compare("VideoFilePathName", e.PropertyName, true) == 0 ||
                string.Compare("VideoFileSuffix", e.PropertyName, true) == 0
                )
                {
                TemporaryFolder = GetTemporaryFolder();
                AlongsideFolder = this.InputOpts.InputFolderPath + this.OutputOpts.TemporaryFolderSuffix;
                VideoFileName = this.InputOpts.InputFolderName + "-FCT" + this.OutputOpts.VideoFileSuffix;
                VideoFilePathName = GetVideoPathName() + "\\" + VideoFileName;
            }
        }

        /// <summary>
        /// The clone also shares the original's PropertyChanged subscribers, because the event's
        /// backing field is copied with the other fields.
        /// </summary>
        public object Clone()
        {
            Opts opts = (Opts)MemberwiseClone();   // third-level objects are NOT deep copied
            opts.mainOpts = (MainOptions)this.mainOpts.Clone();
            opts.InputOpts = (InputOptions)this.InputOpts.Clone();
            opts.OutputOpts = (OutputOptions)this.OutputOpts.Clone();
            return opts;
        }

        /// <summary>
        /// Returns the default instance when the file is missing or cannot be read or parsed,
        /// because the exception is swallowed and opts keeps its constructed value.
        /// </summary>
        public static Opts OptsLoad()
        {
            Opts opts = new Opts();

            // Return default object if no filename list
            if (!System.IO.File.Exists(pathName)) { return opts; }

            FileStream stream = null;

            try
            {
                stream = File.OpenRead(pathName);
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(Opts), xmlNameSpace);

                opts = (Opts)xmlSerializer.Deserialize(stream);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            // Deserialization assigns new group objects in place of the ones the constructor
            // subscribed to, so the handlers are attached again here.
            opts.InputOpts.PropertyChanged += opts.OptionsChanged;
            opts.OutputOpts.PropertyChanged += opts.OptionsChanged;
            opts.TemporaryFolder = opts.GetTemporaryFolder();
            opts.AlongsideFolder = opts.InputOpts.InputFolderPath + opts.OutputOpts.TemporaryFolderSuffix;
            // Sets the folder alone; after VideoFileName is known, the next assignment replaces it
            // with the folder plus the file name.
            opts.VideoFilePathName = opts.GetVideoPathName();
            opts.VideoFileName = opts.InputOpts.InputFolderName + "-FCT" + opts.OutputOpts.VideoFileSuffix;
            opts.VideoFilePathName = opts.GetVideoPathName() + "\\" + opts.VideoFileName;
            // Marks the object clean so loading alone does not count as an edit.
            opts.Changed = false;

            // Files written before format 4 get the sound alert turned off, thread counts
            // re-derived and low-memory mode cleared.
            if (opts.MajorVersion < 4)
            {
                opts.PlayMemoryAlertSound = false;
                opts.mainOpts.InitNumberOfThreads();
                opts.LowMemory = false;
            }

            // With defaults selected, thread counts are re-derived on every load instead of using
            // the stored numbers.
            if (opts.mainOpts.UseThreadDefaults)
            {
                opts.mainOpts.InitNumberOfThreads();
            }

            // Stamps the current version so the next save writes it.
            opts.MajorVersion = opts._optionsFileVersion;

            return opts;
        }

        /// <summary>
        /// File.Create overwrites any existing file; any exception yields false. Changed is not
        /// cleared here.
        /// </summary>
        public bool OptsSave()
        {
            bool success = false;
            try
            {
                using (FileStream stream = System.IO.File.Create(pathName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Opts), xmlNameSpace);

                    xmlSerializer.Serialize(stream, this);
                    stream.Close();
                }
                success = true;

            }
            catch (Exception)
            {
            }
            return success;
        }

        /// <summary>
        /// AlwaysIn builds parent, separator, input folder name and suffix, e.g. D:\temp, day1 and
        /// _tmp give D:\temp\day1_tmp. Alongside and any unlisted value append the suffix to the
        /// input folder path.
        /// </summary>
        public string GetTemporaryFolder()
        {
            string s = "";
            switch (this.OutputOpts.TemporaryFileLocationInt)
            {
                case (int)OutputOptions.TemporaryFileLocations.AlwaysIn:     // a folder that the user selected_
                    s = this.OutputOpts.NamedTemporaryFolderParent + '\\' + this.InputOpts.InputFolderName + OutputOpts.TemporaryFolderSuffix;
                    break;
                case (int)OutputOptions.TemporaryFileLocations.Alongside:     // alongside the input images
                default:
                    s = this.InputOpts.InputFolderPath + OutputOpts.TemporaryFolderSuffix;
                    break;
            }
            return s;
        }

        /// <summary>
        /// Alongside shares the default branch, so any unlisted value uses the parent of the input
        /// folder; Within uses the input folder itself.
        /// </summary>
        public string GetVideoPathName()
        {
            string s = "";
            switch (this.OutputOpts.VideoFileLocationInt)
            {
                case (int)OutputOptions.VideoFileLocations.AlwaysIn:     // a folder that the user selected_
                    s = this.OutputOpts.NamedVideoFolder;
                    break;
                case (int)OutputOptions.VideoFileLocations.Alongside:     // folder containing the 'input images' folder
                default:
                    s = this.InputOpts.InputFolderParent;
                    break;
                case (int)OutputOptions.VideoFileLocations.Within:     // inside the 'input images' folder
                    s = this.InputOpts.InputFolderPath;
                    break;
            }
            return s;
        }

        /// <summary>
        /// The returned path depends only on index and the output settings: TemporaryFolder, a
        /// separator, CommonFileName, the index padded to six digits and TemporaryFileExtension.
        /// </summary>
        public string OutputPathName(string inputFileName, int index)
        {
            string rawExt = Path.GetExtension(inputFileName);
            string s1 = inputFileName.Substring(0, (inputFileName.Length - rawExt.Length));
            string rawExt2 = Path.GetExtension(s1);
            s1 = s1.Substring(0, (s1.Length - rawExt2.Length));
            // Example: index 42 gives CommonFileName followed by 000042.
            s1 = string.Format("{0}{1}", OutputOpts.CommonFileName, index.ToString("000000"));
            return string.Format(@"{0}{1}{2}{3}", TemporaryFolder, System.IO.Path.DirectorySeparatorChar, s1, OutputOpts.TemporaryFileExtension);

        }

    }

}
