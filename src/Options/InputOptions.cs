/*
 * Holds the input side of the settings and keeps a live summary of the chosen folder for data
 * binding. Changing the folder path, image type or frame order makes the setters call
 * ScanForFiles, which calls CountFiles. CountFiles lists the matching files, sorts them, rebuilds
 * SourceImages, works out whether the numbered names form an FFmpeg-style sequence, and feeds
 * NumberOfFiles, FolderContents and the RAW flag. The comma-separated type and order strings are
 * what get serialized, and their setters rebuild the matching observable lists. A separate
 * natural-order string comparer sorts digit runs by numeric value and letter runs without regard
 * to case.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;

namespace FirstCutTimelapse.Options
{
    /// <summary>
    /// Static natural-order comparer: runs of digits compare by numeric value and runs of letters
    /// compare without regard to case, so "img2" sorts before "img10".
    /// </summary>
    public class StringLogicalComparer
    {
      /// <summary>
      /// Null sorts before everything, then the empty string, then everything else. Two nulls or
      /// two empty strings are equal. The result is only ever -1, 0, 1 or a char CompareTo
      /// difference.
      /// </summary>
      public static int Compare( string s1, string s2 )
      {
        //get rid of  special cases
        if ((s1 == null) && (s2 == null)) return 0;
        else if (s1 == null) return -1;
        else if (s2 == null) return 1;
        else if (s1.Equals(string.Empty) && s2.Equals(string.Empty)) return 0;
        else if (s1.Equals(string.Empty)) return -1;
        else if (s2.Equals(string.Empty)) return 1;

        //special case: one or both strings start with a character that's not a letter or digit
        //compare them like the CompareOrdinal method
        bool s1LetterOrDigit = char.IsLetterOrDigit(s1, 0);
        bool s2LetterOrDigit = char.IsLetterOrDigit(s2, 0);

        // Only the first character decides here; if both start with a non-alphanumeric character,
        // the loop below compares them by char code.
        if (s1LetterOrDigit == true && s2LetterOrDigit == false) return 1;
        else if (s1LetterOrDigit == false && s2LetterOrDigit == true) return -1;

        //both strings start with a letter or digit
        int i1 = 0;
        int i2 = 0;
        int result = 0;

        //compare the two strings
        do
        {
          // Both strings are non-empty at this point, so index 0 is valid on the first pass of the
          // do-while.
          bool s1Number = char.IsDigit(s1, i1);
          bool s2Number = char.IsDigit(s2, i2);

          //if both i1 and i2 are at the begining of non-numeric sub-strings
          if (s1Number == false && s2Number == false)
          {
            bool s1Letter = char.IsLetter(s1, i1);
            bool s2Letter = char.IsLetter(s2, i2);

            //if both are at the begining of letter sub-strings, compare the sub-strings without case sensitivity
            if (s1Letter == true && s2Letter == true)
            {
              // Compares one letter at a time, lower-cased, so "Abc" and "abc" tie here and the
              // scan moves on to later characters.
              result = char.ToLower(s1[i1]).CompareTo(char.ToLower(s2[i2]));
              if (result != 0) return result;
            }
            //if neither is at the beginning of a letter sub-string, compare the sub-strings with case sensitivity
            else if (s1Letter == false && s2Letter == false)
            {
              result = s1[i1].CompareTo(s2[i2]);
              if (result != 0) return result;
            }
            //if i1 is at the beginning of a letter sub-string, then it becomes greater than i2 which is not
            else if (s1Letter == true && s2Letter == false)
            {
              return 1;
            }
            //if i2 is at the beginning of a letter sub-string, then it becomes greater than i1 which is not
            else if (s1Letter == false && s2Letter == true)
            {
              return -1;
            }
          }
          //if both i1 and i2 are at the begining of numeric sub-strings
          else if (s1Number == true && s2Number == true)
          {
            // CompareNum advances i1 and i2 by reference to the last digit of each number, so the
            // i1++/i2++ below lands on the first character after each number.
            result = CompareNum(s1, ref i1, s2, ref i2);
            if (result != 0) return result;
          }
          else if (s1Number == true) return -1; //if i1 is at the beginning of a numeric sub-string, but i2 isn't, then i1 becomes less than i2
          else if (s2Number == true) return 1; //if i2 is at the beginning of a numeric sub-string, but i1 isn't, then i1 becomes greater than i2

          // After stepping, if both strings are used up they are equal. If only s1 is used up it
          // is the shorter and sorts first. If the loop ends because only s2 is used up, s1 is
          // longer and the method returns 1.
          i1++; i2++;
          //if we've gone through all of i1, then it is less than whatever is left of i2
          if (i1 >= s1.Length && i2 >= s2.Length)
            return 0; //however if we've also gone through all of i2 then they are the same
          if (i1 >= s1.Length)
            return -1;
        }
        while (i2 < s2.Length);

        //if we've gone through all of i2, then i1 is greater since we didn't exit in the above while loop
        return 1;
      }

      //the parameters i1 and i2 are passed by reference and are adjusted accordingly as they are scanned starting at the respective i1 and i2
      private static int CompareNum( string s1, ref int i1, string s2, ref int i2 )
      {
        // Starts both the non-zero start and the end at the number's first digit; ScanNumEnd then
        // moves them forward.
        int nzStart1 = i1, nzStart2 = i2; //nz = non zero (used to ignore preceeding 0s)
        int end1 = i1, end2 = i2;

        ScanNumEnd( s1, i1, ref end1, ref nzStart1 );
        ScanNumEnd( s2, i2, ref end2, ref nzStart2 );

        // Leaves i1 and i2 on each number's last digit and keeps the original starts for the
        // leading-zero tie-break.
        int start1 = i1; i1 = end1 - 1;
        int start2 = i2; i2 = end2 - 1;

        // Counts significant digits only. For "007" against "12", the lengths are 1 and 2, so 7
        // sorts before 12 without comparing digit by digit. An all-zero number has length 0.
        int nzLength1 = end1 - nzStart1;
        int nzLength2 = end2 - nzStart2;

        //if one number is bigger than the other one, with non-zero numbers (ignoring zeros)
        if (nzLength1 < nzLength2)
          return -1;
        //same as above for the reverse case
        else if (nzLength1 > nzLength2)
          return 1;
        else //if they are equal when we ignore zeros
        {
          //then compare digits in the non-zero sub-string
          //we take into account the lengths of the strings
          for (int j1 = nzStart1, j2 = nzStart2; j1 <= i1; j1++, j2++)
          {
            int result = s1[j1].CompareTo( s2[j2] );
            if (result != 0) return result;
          }

          //if we've reached here it means that all compared digits are equal
          int length1 = end1 - start1;
          int length2 = end2 - start2;

          // Tie-break when the values are equal: for "007" against "7", the lengths are 3 and 1,
          // so "007" sorts first.
          if (length1 == length2) return 0; //if they are also the same length then they are the same so return 0
          else if (length1 > length2) return -1; //if i1 has more leading zeros it comes first, return -1
          else return 1; //if i2 has more leading zeros it comes first, return 1
        }
      }

      //the parameter end is passed by reference and is adjusted accordingly as it is scanned starting at start
      private static void ScanNumEnd( string s, int start, ref int end, ref int nzStart )
      {
        // Scans forward over digits from start. For "a0012b" with start 1, nzStart skips the two
        // zeros and ends at 3, and end stops at 5 on the "b".
        nzStart = start; //nzStart is the index of the first non-zero digit (significant digit) in the number which we are interested in
        end = start;
        bool countZeros = true;

        while (end < s.Length && char.IsDigit( s, end ))
        {
          if (countZeros == true)
          {
            if (s[end] == '0')
              nzStart++;
            else countZeros = false;
          }
          end++;
        }
      }
    }

    // =================================================

    public class InputOptions : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Never assigned, so it keeps the enum default, TopDirectoryOnly, and CountFiles does not
        /// search subfolders.
        /// </summary>
        SearchOption searchoption;

        /// <summary>
        /// Set true by most user-facing setters and reset at the end of the constructor. It is not
        /// serialized.
        /// </summary>
        [XmlIgnore]
        public bool Changed;

        private string _inputFolderPath;
        private string _inputFolderParent;
        private string _inputFolderName;
        public string InputFolderPath
        {
            get { return _inputFolderPath; }
            set
            {
                // BuildInputFolderName runs first so that InputFolderName, the display name and
                // InputFolderParent match the new path before listeners are notified.
                if (_inputFolderPath != value)
                {
                    _inputFolderPath = value;
                    BuildInputFolderName();
                    RaisePropertyChanged("InputFolderPath");
                    ScanForFiles(); //ScanForFiles MUST be called after InputFolderPath is assigned the value, obviously
                    Changed = true;
                }
            }
        }
        [XmlIgnore]
        public string InputFolderParent
        {
            get { return _inputFolderParent; }
            set
            {
                if (_inputFolderParent != value)
                {
                    _inputFolderParent = value;
                    RaisePropertyChanged("InputFolderParent");                    
                }
            }
        }
        /// <summary>
        /// Read-only; its only source is BuildInputFolderName, so it stays null until the path
        /// setter runs.
        /// </summary>
        public string InputFolderName { get { return _inputFolderName; } } // gets filled in BuildInputFolderName
        private string _inputFolderDisplayName; //Display Name = last two parts of the whoe input folder path
        [XmlIgnore]
        public string InputFolderDisplayName { get { return _inputFolderDisplayName; } }

        private string _defaultInputFolderPath;
        public string DefaultInputFolderPath
        {
            get { return _defaultInputFolderPath; }
            set { _defaultInputFolderPath = value; }
        }
        private ArrayList _files;
        [XmlIgnore]
        private bool _previewLoaded;

        [XmlIgnore]
        public bool PreviewLoaded
        {
            get { return _previewLoaded; }
            set
            {
                _previewLoaded = value;
                RaisePropertyChanged("PreviewLoaded");
            }
        }

        /// <summary>
        /// Replaced with a new instance on every CountFiles call, so any reference held elsewhere
        /// goes stale after a rescan.
        /// </summary>
        private Models.SourceImages _sourceImages;
        [XmlIgnore]
        public Models.SourceImages SourceImages
        {
            get { return _sourceImages; }
            set { _sourceImages = value; }
        }

        private ObservableCollection<string> _fileTypes = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> FileTypes { get { return _fileTypes; } }
        private string _fileTypeString;
        /// <summary>
        /// This string, not the FileTypes list, is what XML serialization writes. Setting it only
        /// adds entries to FileTypes and never removes ones already there.
        /// </summary>
        public string FileTypeString
        {
            get { return _fileTypeString; }
            set {
                Changed = true;
                // The field is stored before AddFileType runs, so AddFileType's Contains check
                // finds each split entry already present and does not append it again.
                _fileTypeString = value;
                string[] entries = _fileTypeString.Split(',');
                for (int i = 0; i < entries.Length; i++) {
                    AddFileType(entries[i]);
                }
            }            
        }

        private ObservableCollection<string> _ignoreFileTypes = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> IgnoreFileTypes { get { return _ignoreFileTypes; } }
        private string _ignoreFileTypeString;
        public string IgnoreFileTypeString
        {
            get { return _ignoreFileTypeString; }
            set {
                Changed = true;
                _ignoreFileTypeString = value;
                string[] entries = _ignoreFileTypeString.Split(',');
                for (int i = 0; i < entries.Length; i++) {
                    AddIgnoreFileType(entries[i]);
                }
            }
        }

        private ObservableCollection<string> _fileOrders = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> FileOrders { get { return _fileOrders; } set { _fileOrders = value; } }
        private string _fileOrderString;
        [XmlIgnore]
        public string FileOrderString
        {
            get { return _fileOrderString; }
            set {
                Changed = true;
                _fileOrderString = value;
                string[] entries = _fileOrderString.Split(',');
                for (int i = 0; i < entries.Length; i++)
                {
                    AddFileOrder(entries[i]);
                }
            }
        }
        private string _folderContents;
        [XmlIgnore]
        public string FolderContents
        {
            set { 
                if(_folderContents != value) {
                    _folderContents = value;
                    RaisePropertyChanged("FolderContents");
                }
            }
            get { return _folderContents; }
        }
        private bool _ignoreAppleDoubleFiles;
        /// <summary>
        /// Always true from the constructor. When true, names starting with "._" are left out of
        /// the frames and the local names list in CountFiles.
        /// </summary>
        public bool IgnoreAppleDoubleFiles { get { return _ignoreAppleDoubleFiles; } set { _ignoreAppleDoubleFiles = value; } }

        private int _imageWidth;
        public int ImageWidth
        {
            get
            {
                return _imageWidth;
            }
            set
            {
                _imageWidth = value;
            }
        }
        private int _imageHeight;
        public int ImageHeight
        {
            get
            {
                return _imageHeight;
            }
            set
            {
                _imageHeight = value;
            }
        }
        private string _inputFileType;
        public string InputFileType
        {
            set {
                if (_inputFileType != value) {
                    Changed = true;
                    _inputFileType = value;
                    RaisePropertyChanged("InputFileType");
                    ScanForFiles(); //since inputfiletype has changed we must count the available files again, obviously it must also be called whenever i changed, 
                }
            }
            get { return _inputFileType; }
        }
        private bool _onlyFileType;
        public bool OnlyFileType
        {
            set
            {
                if (_onlyFileType != value)
                {
                    Changed = true;
                    _onlyFileType = value;
                    RaisePropertyChanged("OnlyFileType");
                    ScanForFiles(); //since inputfiletype has changed we must count the available files again, obviously it must also be called whenever i changed, 
                }
            }
            get { return _onlyFileType; }
        }
        /// <summary>
        /// WellOrdered is reset to false on every scan. StartNumber and Pattern are only rewritten
        /// when the order is "Numerical", so otherwise they keep their earlier values.
        /// </summary>
        private bool _wellOrdered;
        [XmlIgnore]
        public bool WellOrdered
        {
            set { _wellOrdered = value; }
            get { return _wellOrdered; }
        }
        private int _startNumber;
        [XmlIgnore]
        public int StartNumber
        {
            set { _startNumber = value; }
            get { return _startNumber; }
        }
        private string _pattern;
        [XmlIgnore]
        public string Pattern
        {
            set { _pattern = value; }
            get { return _pattern; }
        }
        private string _inputFileOrder;
        /// <summary>
        /// Anything other than "Numerical", "Date Created" or "Date Written" falls through to the
        /// name sort in CountFiles.
        /// </summary>
        public string InputFileOrder
        {
            set {
                if (_inputFileOrder != value) {
                    Changed = true;
                    _inputFileOrder = value;
                    RaisePropertyChanged("InputFileOrder");
                    ScanForFiles(); //since inputfileorder has changed we must count the available files again, obviously it must also be called whenever i changed, 
                }
            }
            get { return _inputFileOrder; }
        }
        private bool _filesAreRAW;
        /// <summary>
        /// Set only by CountFiles, and only when the folder exists; otherwise it keeps its previous
        /// value.
        /// </summary>
        public bool FilesAreRAW { get { return _filesAreRAW; } }
        /// <summary>
        /// Exact, case-sensitive match, so ".CR2" as the input type gives false.
        /// </summary>
        public bool FilesAreCanonRAW
        {
            get
            {
                if (_inputFileType == ".cr2")
                    return true;
                else return false;
            }
        }
        public bool FilesAreNikonRAW
        {
            get
            {
                if (_inputFileType == ".nef")
                    return true;
                else return false;
            }
        }

        private int _numberOfFiles;
        [XmlIgnore]
        public int NumberOfFiles
        {
            // Every assignment rewrites the FolderContents text and raises both notifications,
            // even when the count is unchanged, so CanMakeVideo bindings refresh after each scan.
            set
            {
                _numberOfFiles = value;
                FolderContents = "Contains " + _numberOfFiles + " " + InputFileType + " files";
                RaisePropertyChanged("NumberOfFiles");
                RaisePropertyChanged("CanMakeVideo");
            }
            get 
            {
                return _numberOfFiles;
            }
        }
        public bool CanMakeVideo
        {
            get
            {
                return _numberOfFiles > 0;
            }
        }

        /// <summary>
        /// Writes the backing fields for path, input type and order directly, so no scan runs and
        /// the folder name and parent stay unset during construction.
        /// </summary>
        public InputOptions()
        {
            _ignoreAppleDoubleFiles = true; // always on, no toggle for now. Mac can generate an 'Apple double file' with the same name, but beginning with ._

            _defaultInputFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            _inputFolderPath = String.Copy(_defaultInputFolderPath);
            // The list setters mark Changed as true, which the final line of the constructor
            // undoes.
            FileTypeString = ".jpg,.bmp,.gif,.png,.tif,.cr2,.arw";
            IgnoreFileTypeString = ".mov,.mp4,.txt,.xml,.xmp,.exe,.pdf,.xlsx,.docx,.bat,.doc";
            _folderContents = "Contents: ";

            _inputFileType = ".jpg";
            _numberOfFiles = 0;
            FileOrderString = "Numerical,Alphabetical,Date Created,Date Written";
            _inputFileOrder = "Alphabetical";

            _sourceImages = new Models.SourceImages(_inputFolderPath);

            _previewLoaded = false;

            Changed = false;
            _onlyFileType = false;
        }

        /// <summary>
        /// Lower-cases the entry and skips it if FileTypes already holds it in any case. It raises
        /// FileTypes only when something is actually added.
        /// </summary>
        public void AddFileType(string s) {
            bool already = false;
            string s1 = s.ToLower();
            foreach (string fileType in FileTypes) {
                if (String.Compare(fileType, s1, true) == 0) {
                    already = true;
                }
            }
            if (!already) {
                FileTypes.Add(s1);
                // This is a substring test on the whole comma-separated string, not a match
                // against one entry.
                if (!_fileTypeString.Contains(s1)) {
                    _fileTypeString += ("," + s1);
                }
                RaisePropertyChanged("FileTypes");
            }
        }

        public void AddIgnoreFileType(string s)
        {
            bool already = false;
            string s1 = s.ToLower();
            foreach (string fileType in IgnoreFileTypes)
            {
                if (String.Compare(fileType, s1, true) == 0)
                {
                    already = true;
                }
            }
            if (!already)
            {
                IgnoreFileTypes.Add(s1);
                if (!_ignoreFileTypeString.Contains(s1))
                {
                    _ignoreFileTypeString += ("," + s1);
                }
                RaisePropertyChanged("IgnoreFileTypes");
            }
        }

        /// <summary>
        /// Unlike the type lists, this keeps the caller's casing, updates no string and raises no
        /// event.
        /// </summary>
        public void AddFileOrder(string ss)
        {
            Boolean already = false;
            foreach (string fileOrder in FileOrders)
            {
                if (String.Compare(fileOrder, ss, true) == 0)
                {
                    already = true;
                }
            }
            if (!already)
            {
                FileOrders.Add(ss);
            }
        }

        public object Clone()
        {
            // Shallow copy: the clone shares the collections, the SourceImages object and the
            // PropertyChanged subscribers with the original.
            return MemberwiseClone();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no listener is attached, as happens during construction.
        /// </summary>
        private void RaisePropertyChanged(string prop)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
        }

        // COUNTS FILES TO DISPLAY COUNT IN UI
        public int CountFiles(string folder)
        {
            // Stays 0 if anything below throws, because the empty catch swallows the exception and
            // the count is only set after the loop.
            int count = 0;
            try
            {
                DirectoryInfo dir = new DirectoryInfo(folder);
                _files = new ArrayList();
                // A new SourceImages is made even if the folder does not exist, so a bad path
                // leaves an empty set.
                _sourceImages = new Models.SourceImages(folder);  // this logic clears all previously stored images
                WellOrdered = false;
                if (dir.Exists)
                {
                    ArrayList names = new ArrayList();
                    // Only names ending in the current input type match, and with the default
                    // search option only the folder itself is searched.
                    FileInfo[] fileInfos = dir.GetFiles("*" + InputFileType, searchoption);
                    if (InputFileOrder == "Numerical")
                    {                        
                        NumericComparer n = new NumericComparer();
                        Array.Sort(fileInfos, n);

                        // Record whether we are well ordered or not - required for FFmpeg processing
                        int rollOverStart;
                        int offset;
                        bool rollOver;
                        int startNumber;
                        string pattern;
                        // Worked case: if the numeric sort gives IMG_000, IMG_001, IMG_998,
                        // IMG_999, the gap starts at 998, the offset is 1000, and 4 files plus 996
                        // missing numbers equals 1000. Together with the last value 999 plus 1
                        // equalling 1000, this is reported as a rollover.
                        WellOrdered = AreNamesFFMpegOrdered(fileInfos, out startNumber, out pattern, out rollOver, out rollOverStart, out offset);
                        StartNumber = startNumber;
                        Pattern = pattern;

                        if (rollOver)
                        {
                            // Re-sorts so that numbers below the gap start come after the high
                            // ones: 998, 999, 000, 001.
                            Array.Sort(fileInfos, delegate (FileInfo f1, FileInfo f2) { return CompareSuffix(Path.GetFileNameWithoutExtension(f1.Name), Path.GetFileNameWithoutExtension(f2.Name), rollOverStart, offset); });
                        }
                    }
                    else if (InputFileOrder == "Date Created")
                    {
                        // Array.Sort is not stable, so files with identical timestamps may come
                        // out in any relative order.
                        Array.Sort(fileInfos, delegate(FileInfo f1, FileInfo f2) { return (f1.CreationTime.CompareTo(f2.CreationTime)); });
                    }
                    else if (InputFileOrder == "Date Written")
                    {
                        Array.Sort(fileInfos, delegate(FileInfo f1, FileInfo f2) { return (f1.LastWriteTime.CompareTo(f2.LastWriteTime)); });
                    }
                    else
                    {
                        // String.CompareTo is culture-sensitive, so this does not give natural
                        // order: "img10" sorts before "img2".
                        Array.Sort(fileInfos, delegate (FileInfo f1, FileInfo f2) { return (f1.Name.CompareTo(f2.Name)); });                        
                    }

                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        if (IgnoreAppleDoubleFiles == false || !fileInfos[i].Name.StartsWith("._"))
                        {
                            names.Add(fileInfos[i].Name);
                            // Each kept file gets its index among the kept files, so the frame
                            // order here is the sort order chosen above.
                            _sourceImages.AddImage(fileInfos[i], names.Count - 1);
                        }
                    }
                    count = _sourceImages.Frames.Count;

                    // Any type not in this fixed list counts as RAW, for example ".cr2" or ".arw".
                    if (InputFileType == ".jpg" || InputFileType == ".bmp" || InputFileType == ".png" || InputFileType == ".tif" || InputFileType == ".gif" || InputFileType == ".jpeg")
                        _filesAreRAW = false;
                    else
                        _filesAreRAW = true;
                }
                else
                {
                    count = 0;
                }
            }
            catch
            {
            }
            
            // Returns 0 for a folder that does not exist or for any error caught above.
            return count;
        }

        public void ScanForFiles()
        {
            // Going through the NumberOfFiles setter refreshes FolderContents and CanMakeVideo
            // after every scan.
            NumberOfFiles = CountFiles(InputFolderPath);
        }

        /// <summary>
        /// Picks the extension held by most top-level files in the folder, skipping "._" names. A
        /// missing folder makes GetFiles throw, and nothing here catches it.
        /// </summary>
        public string SetMostPrevalentFileType(string folder, Boolean fromCLI) {
            DirectoryInfo dir = new DirectoryInfo(folder);
            FileInfo[] info = dir.GetFiles();
            // Slot i holds the count for FileTypes[i], so the two must stay aligned and there is
            // room for only 128 types.
            int[] counts = new int[128]; //assume never more than 127 different file types!
            for (int j=0; j<128; j++)
                counts[j] = 0;

            int maximumIndex = 0; //this will show the most common file type
            int maximumCount = 0;
            foreach (FileInfo f in info) {
                if (!f.Name.StartsWith("._")) {
                    for (int i = 0; i < FileTypes.Count; i++) {
                        bool added = false;
                        if (String.Compare(f.Extension, FileTypes[i], true) == 0) {
                            counts[i]++;
                            added = true;
                        }
                        // A strict greater-than, so on a tie the type earlier in FileTypes wins.
                        // With no matches the index stays 0, and FileTypes[0] (".jpg" by default)
                        // is returned.
                        if (counts[i] > maximumCount) {
                            maximumCount = counts[i];
                            maximumIndex = i;
                        }
                        // Extensions of 4 or 5 characters including the dot, such as ".jpeg", are
                        // added unless the ignore string contains them. The type count grows, so
                        // this same loop then reaches the new entry and counts the file under it.
                        if (!added && f.Extension.Length >= 4 && f.Extension.Length <= 5 && !_ignoreFileTypeString.Contains(f.Extension.ToLower())) {
                            // if user hasn't said any to ignore, add new filetypes to the FileTypes list
                            AddFileType(f.Extension);
                        }
                    }
                }
            }
            
            // The CLI path writes the field directly, with no notification, rescan or Changed
            // flag; the UI path goes through the setter, which rescans if the type differs.
            if (fromCLI) {
                _inputFileType = FileTypes[maximumIndex];
            }else
            InputFileType = FileTypes[maximumIndex];

            return _inputFileType;
        }
        // Build the input folder name and display name from the last parts of the input folder path
        private void BuildInputFolderName()
        {
            // For "C:\Photos\Trip\" the split gives "C:", "Photos", "Trip" and "", so j steps back
            // to "Trip" and the display name becomes "Photos\Trip". For "C:\Trip" i is 0, so the
            // display name is left as it was.
            if (!string.IsNullOrEmpty(_inputFolderPath))
            {
                string[] sp = _inputFolderPath.Split('\\');
                int j = sp.Length - 1;
                if (j > 1 && sp[j] == "") j--; // if user typed in path with final backslash, j-- to get the right folder
                _inputFolderName = String.Copy(sp[j]);
                int i = j - 1;
                if (i > 0)
                    _inputFolderDisplayName = sp[i] + "\\" + InputFolderName;
                // A drive root has no parent, so the root itself stands in for it.
                DirectoryInfo directoryInfo = Directory.GetParent(_inputFolderPath);
                InputFolderParent = directoryInfo == null ? _inputFolderPath : directoryInfo.FullName;
            }
            else
            {
                // An empty or null path only clears the parent; the folder and display names keep
                // their old values.
                InputFolderParent = "";
            }
        }
        /// <summary>
        /// Splits the name into alternating runs of non-digits and digits and keeps the last run of
        /// each. "IMG_0042" gives prefix "IMG_" and suffix "0042", and "a1b22" gives "b" and "22".
        /// </summary>
        public void StringNum(string value, out string prefix, out string suffix) {
            prefix = "";
            suffix = "";
            int i = 0;
            bool digits = false;
            while (i < value.Length)
            {
                int j = 0;
                // The scan starts in non-digit mode, so a name that begins with a digit first
                // yields an empty prefix run and then switches mode.
                for (; i + j < value.Length && Char.IsDigit(value[i + j]) == digits; j++)
                    continue;
                if (digits)
                    suffix = value.Substring(i, j);
                else
                    prefix = value.Substring(i, j);
                i += j;
                digits = !digits;
            }
        }

        /// <summary>
        /// Same scan as StringNum, returning the last digit run as a number: "DSC_0123" gives 123,
        /// and a name with no digits gives 0.
        /// </summary>
        public int SuffixValue(string value) {
            string prefix = "";
            string suffix = "";
            int i = 0;
            bool digits = false;
            while (i < value.Length)
            {
                int j = 0;
                for (; i + j < value.Length && Char.IsDigit(value[i + j]) == digits; j++)
                    continue;
                if (digits)
                    suffix = value.Substring(i, j);
                else
                    prefix = value.Substring(i, j);
                i += j;
                digits = !digits;
            }
            if (String.IsNullOrEmpty(suffix)) {
                return 0;
            }

            // A digit run too large for Int32 throws OverflowException.
            return Int32.Parse(suffix);
        }

        // That is, suffix values less than the gap start must have the offset applied
        private int CompareSuffix(string x, string y, int gapStart, int offset)
        {
            // With gapStart 998 and offset 1000, "IMG_001" becomes 1001 while "IMG_999" stays 999,
            // so 999 sorts first.
            int left = SuffixValue(x);            
            if (left < gapStart)
            {
                left += offset;
            }
            int right = SuffixValue(y);
            if (right < gapStart)
            {
                right += offset;
            }
            return (left.CompareTo(right));
        }

        // Look for a well ordered set of names. The idea is to check that
        // 1. Prefix does not change
        // 2. Suffix always increments 
        // 3. Suffix always has the same number of digits
        private bool AreNamesFFMpegOrdered(FileInfo[] fi, out int startNumber, out string pattern, out bool rollOver, out int gapStart, out int offset)
        {
            // Defaults used when the check fails early: start 0, empty pattern, no rollover and
            // offset 1.
            bool wellOrdered = true;

            String prefix = "";
            String suffix = "";
            string prefixCandidate = "";
            string suffixCandidate = "";
            pattern = "";
            startNumber = 0;
            bool constantDigitSuffix = true; // default - all suffix lengths are the same
            bool gapFound = false;
            int lastSuffix = 0;
            gapStart = 0;
            rollOver = false;
            int lastValue = 0;
            offset = 1;
            int remainingNumbers = 0;

            wellOrdered = fi.Length != 0;

            int i = 0;
            // Stops at the first name that breaks the rules; after that the out values are never
            // computed.
            for (; i < fi.Length & wellOrdered; i++)
            {
                StringNum(Path.GetFileNameWithoutExtension(fi[i].Name), out prefixCandidate, out suffixCandidate);
                // The first name fixes the prefix and the reference suffix whose digit count sets
                // the pattern width.
                if (i == 0)
                {
                    prefix = prefixCandidate;
                    suffix = suffixCandidate;
                    if (string.IsNullOrEmpty(suffix))
                    {
                        lastSuffix = 0;
                        wellOrdered = false;
                    }
                    else
                    {
                        // A digit run too long for Int32, such as a timestamp, is not a frame
                        // counter, and neither is one in a later name below.
                        wellOrdered = Int32.TryParse(suffix, out lastSuffix);
                    }
                }
                else
                {
                    if (suffixCandidate.Length > 0 && String.Compare(prefix, prefixCandidate) == 0) // suffix has a number and the prefix matches
                    {
                        if (suffixCandidate.Length != suffix.Length) // number of digits differs from the first suffix
                            {
                                constantDigitSuffix = false;
                        }
                    }
                    else
                    {
                        wellOrdered = false;
                    }
                    if (wellOrdered && !string.IsNullOrEmpty(suffixCandidate))
                    {
                        int i1;
                        wellOrdered = Int32.TryParse(suffixCandidate, out i1);
                        // Records only the first place where a number is not the previous one plus
                        // 1, along with how many numbers were skipped there.
                        if (!gapFound && i1 != (lastSuffix + 1))
                        {
                            gapFound = true;
                            gapStart = i1;
                            remainingNumbers = gapStart - lastSuffix - 1;
                        }
                        lastSuffix = i1;
                        if (i == fi.Length - 1)
                        {
                            lastValue = i1;
                        }
                    }
                }
            }

            if (wellOrdered)
            {
                // The last examined number minus the first must equal the file count minus 1.
                // IMG_0001 to IMG_0005 as 5 files gives 5 - 1 = 4 and passes, while any gap fails.
                startNumber = Int32.Parse(suffix);
                wellOrdered = Int32.Parse(suffixCandidate) - startNumber == fi.Length - 1;
                if (constantDigitSuffix)
                {
                    // Printf-style pattern for the encoder: "IMG_%04d.jpg" when all suffixes share
                    // the width, otherwise "%4d", which pads with spaces instead of zeros.
                    pattern = prefix + "%0" + suffix.Length + "d" + InputFileType;
                }
                else
                {
                    pattern = prefix + "%" + suffix.Length + "d" + InputFileType;
                }
                // The offset becomes 10 raised to the first suffix's digit count, for example 1000
                // for "000".
                for (int index = 0; index < suffix.Length; index++)
                {
                    offset = offset * 10;
                }
                // A rollover needs the last number to be the largest value for that width, and the
                // files plus the numbers skipped at the gap to fill the whole range exactly.
                rollOver = offset == (lastValue + 1);
                rollOver = rollOver && ((fi.Length + remainingNumbers) == offset);
            }
            return wellOrdered;
        }
    }
}
