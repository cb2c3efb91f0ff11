/*
 * Holds every video output setting as bindable properties, where most setters raise
 * PropertyChanged and set the public Changed flag only when the value really differs. The choice
 * lists for aspect ratio, size, frame rate and video suffix are built from comma-separated
 * strings. The lists themselves are kept out of XML, so deserialising the serialised string
 * properties rebuilds them through the same Add methods. Size and AspectRatio together give the
 * output Width and Height, and the cropping and fitting helpers derive their rectangles from those
 * two through AspectHeight and AspectWidth. The constructor writes most defaults straight to
 * backing fields, so building an instance raises few notifications and leaves Changed false.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace FirstCutTimelapse.Options {
    /// <summary>
    /// Listeners get each property name as a literal string from RaisePropertyChanged, so renaming
    /// a property means renaming the string passed in its setter too.
    /// </summary>
    public class OutputOptions : INotifyPropertyChanged {
        /// <summary>
        /// Stored as its int value in VideoFileLocationInt; the constructor defaults it to
        /// Alongside, which is 1.
        /// </summary>
        public enum VideoFileLocations { AlwaysIn=0, Alongside=1, Within=2}; // within or alongside master folder
        /// <summary>
        /// Stored as its int value in TemporaryFileLocationInt; the constructor defaults it to
        /// Alongside.
        /// </summary>
        public enum TemporaryFileLocations { AlwaysIn=0, Alongside=1}; // or alongside first file
        #region Lists - AspectRatios, FrameRates, VideoFileSuffixes, Sizes
        /// <summary>
        /// The options offered for AspectRatio, filled only through AddAspectRatio, which skips
        /// case-insensitive duplicates.
        /// </summary>
        private ObservableCollection<string> _aspectRatios = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> AspectRatios {
            get { return _aspectRatios; }
        }
        /// <summary>
        /// Set to true by the setters that compare old and new values, and only when the value
        /// differs; within this class only the constructor clears it, so the owner must reset it.
        /// Setters without that comparison, such as the font, date, time and default-size ones,
        /// never touch it.
        /// </summary>
        [XmlIgnore]
        public bool Changed;

        private string _aspectRatiosString;
        [XmlIgnore]
        public string AspectRatiosString {
            get {return _aspectRatiosString;}
            // Appends each comma-separated entry without clearing the list first, so a second
            // assignment only adds ratios not already present. Being XmlIgnore, it is set only in
            // code, such as the constructor.
            set {
                _aspectRatiosString = value;
                foreach (string ss in _aspectRatiosString.Split (',' )) {
                    AddAspectRatio (ss);
                }
            }
        }
        private string _aspectRatio;
        public string AspectRatio {
            get {
                return _aspectRatio;
            }
            set {
                // Any string is accepted here; Height, AspectHeight and AspectWidth fall back to
                // the default size for anything other than 16x9, 3x2, 4x3 or 1x1 in any letter
                // case.
                if (_aspectRatio != value) {
                    _aspectRatio = value;
                    RaisePropertyChanged("AspectRatio");
                    Changed = true;
                }
            }
        }

        private bool _autoPlay; // whether to automatically play after creating video
        public bool AutoPlay {
            get {
                return _autoPlay;
            }
            set {
                if (_autoPlay != value) {
                    _autoPlay = value;
                    RaisePropertyChanged("AutoPlay");
                    Changed = true;
                }
            }
        }

        private string _commonFileName;
        public string CommonFileName {
            get {
                return _commonFileName;
            }
            set {
                if (_commonFileName != value) {
                    _commonFileName = value;
                    RaisePropertyChanged("CommonFileName");
                    Changed = true;
                }
            }
        }

        private bool _cropImage;
        public bool CropImage {
            get {
                return _cropImage;
            }
            set {
                if (_cropImage != value) {
                    _cropImage = value;
                    RaisePropertyChanged("CropImage");
                    Changed = true;
                }
            }
        }

        private bool _deflicker;
        public bool Deflicker {
            get {
                return _deflicker;
            }
            set {
                if (_deflicker != value) {
                    _deflicker = value;
                    RaisePropertyChanged("Deflicker");
                    Changed = true;
                }
            }
        }

        private bool _deleteTemporaryFolder;
        public bool DeleteTemporaryFolder {
            get {
                return _deleteTemporaryFolder;
            }
            set {
                if (_deleteTemporaryFolder != value) {
                    _deleteTemporaryFolder = value;
                    RaisePropertyChanged("DeleteTemporaryFolder");
                    Changed = true;
                }
            }
        }

        // Font name override for the font specified by the .NET System.Drawing.Font object being used
        private string _fontNameOverlay;
        public string FontNameOverlay {
            get {
                return _fontNameOverlay;
            }
            set {
                _fontNameOverlay = value;
                // Also writes the name into ImageWriter.FontName, which is reached through the
                // type name, so the last font set on any OutputOptions instance is the one all of
                // them share there.
                FirstCutTimelapse.Models.ImageWriter.FontName = _fontNameOverlay;
            }
        }

        // Font name override for the font specified by the .NET System.Drawing.Font object being used
        private string _fontNameWatermark;
        public string FontNameWatermark {
            get {
                return _fontNameWatermark;
            }
            set {
                _fontNameWatermark = value;
                FirstCutTimelapse.Models.ImageWriter.FontName = _fontNameOverlay;
            }
        }

        // Font height percent 
        private int _fontHeightPercentOverlay;
        /// <summary>
        /// Plain setter: a new value raises no PropertyChanged and does not set Changed.
        /// </summary>
        public int FontHeightPercentOverlay {
            get {
                return _fontHeightPercentOverlay;
            }
            set {
                _fontHeightPercentOverlay = value;
            }
        }

        // Font height percent
        private int _fontHeighPercentWatermark;
        public int FontHeighPercentWatermark {
            get {
                return _fontHeighPercentWatermark;
            }
            set {
                _fontHeighPercentWatermark = value;
            }
        }

        /// <summary>
        /// The options offered for FrameRate, rebuilt whenever FrameRateString is assigned.
        /// </summary>
        private ObservableCollection<string> _frameRates = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> FrameRates {
            get { return _frameRates; }
        }
        private string _frameRateString;
        public string FrameRateString {
            get {return _frameRateString;}
            set {
                _frameRateString = value;
                string [] rates = _frameRateString.Split (',' );
                if(rates.Length > 0)
                {
                // Replaces the collection instead of clearing it, so afterwards it holds exactly
                // the deduplicated entries of the new string, e.g. "30,30,25" gives 30 and 25;
                // code still holding the earlier FrameRates object keeps the old entries.
                _frameRates = new ObservableCollection<string>();
               foreach (string ss in rates) 
               {
                   AddFrameRate (ss);
               }
                }
            }
        }
        private string _frameRate;
        public string FrameRate {
            get {
                return _frameRate;
            }
            set {
                // Resets to 25 before checking, so a rejected value leaves 25 rather than the
                // previous rate; Changed compares against the previous rate.
                string previousFrameRate = _frameRate;
                _frameRate = "25"; // default
               int n;
               // Whole numbers from 1 to 120 are kept as typed, e.g. "30"; "0", "-5" or "150" fall
               // through and leave 25.
               if(int.TryParse(value, out n))
               {
                   if(n > 0 && n <= 120)
                   {
                      if(previousFrameRate != value)
                      {
                          Changed = true;
                      }
                      _frameRate = value;
                   }
               }
               else
               {
                    // allow fractions up to 1/9 as framerate 
                    if (value.Length == 3 && value[0] == '1' && value[1] == '/' && value[2] >= '2' && value[2] <='9')
                    {
                        if(previousFrameRate != value)
                        {
                          Changed = true;
                        }
                        // Only the three-character forms 1/2 to 1/9 reach this point, e.g. "1/3"
                        // is kept, while "1/10", "2/3" or "1/1" leave 25.
                        _frameRate = value;                      
                    }
               }
                // Raised on every assignment, whether the value was accepted, rejected or
                // unchanged.
                RaisePropertyChanged("FrameRate");
            }
        }

        private string _datePattern = "yyyy-MM-dd";
        public string DatePattern {
            get {
                return _datePattern;
            }
            set {
                try {
                // Test-formats the current time with the new pattern in the culture named by
                // DateTimeCulture; if the culture name or the pattern throws, the exception is
                // swallowed and the previous pattern stays.
                DateTime t = DateTime.Now;
                CultureInfo ci = new CultureInfo(_dateTimeCulture); // "fr-FR: sv-SE"
                var s = t.ToString(value, ci);
                    _datePattern = value;
                }
                catch{}
            }
        }

        private string _datePatternDefault = "yyyy-MM-dd";
        public string DatePatternDefault {
            get {
                return _datePatternDefault;
            }
            set {
                // Same trial formatting as DatePattern; a pattern or culture that throws leaves
                // the previous default in place.
                try {
                DateTime t = DateTime.Now;
                CultureInfo ci = new CultureInfo(_dateTimeCulture); // "fr-FR: sv-SE"
                var s = t.ToString(value, ci);
                    _datePatternDefault = value;
                }
                catch{}
            }
        }


        private string _timePattern = "T";
        public string TimePattern {
            get {
                return _timePattern;
            }
            set {
                // Same trial formatting as DatePattern, so an invalid time pattern is silently
                // ignored.
                try {
                DateTime t = DateTime.Now;
                CultureInfo ci = new CultureInfo(_dateTimeCulture); 
                var s = t.ToString(value, ci);
                _timePattern = value;
                } catch{}
            }
        }

        private string _timePatternDefault = "T";
        public string TimePatternDefault {
            get {
                return _timePatternDefault;
            }
            set {
                // Same trial formatting as TimePattern; a failure keeps the previous default.
                try {
                DateTime t = DateTime.Now;
                CultureInfo ci = new CultureInfo(_dateTimeCulture); 
                var s = t.ToString(value, ci);
                _timePatternDefault = value;
                } catch{}
            }
        }

        private string _dateTimeCulture = ""; // empty means default, must conform to .NET CultureInfo class from .NET 4.6.1
        /// <summary>
        /// Read only when a date or time pattern is assigned, so changing the culture afterwards
        /// does not recheck patterns already stored.
        /// </summary>
        public string DateTimeCulture {
            get {
                return _dateTimeCulture;
            }
            set {
                _dateTimeCulture = value;
            }
        }

        private bool _useCustomDateFormat;
        public bool UseCustomDateFormat {
            get {
                return _useCustomDateFormat;
            }
            set {
                // Plain flag with no notification and no effect on Changed.
                _useCustomDateFormat = value;
            }
        }

        private bool _useCustomTimeFormat;
        public bool UseCustomTimeFormat {
            get {
                return _useCustomTimeFormat;
            }
            set {
                _useCustomTimeFormat = value;
            }
        }

        private int _defaultWidth;
        public int DefaultWidth {
            get {
                return _defaultWidth;
            }
            set {
                // Capped at 1920, e.g. 2560 becomes 1920, with no lower bound; Width falls back to
                // this value when Size does not parse.
                _defaultWidth = Math.Min (1920, value);
            }
        }

        private int _defaultHeight;
        public int DefaultHeight {
            get {
                return _defaultHeight;
            }
            set {
                // Stored without a cap; Height and AspectHeight return it, rounded down to even,
                // for an unrecognised aspect ratio.
                _defaultHeight = value;
            }
        }
        
        private int _numericSuffixLength;
        public int NumericSuffixLength {
            get {
                return _numericSuffixLength;
            }
            set {
                if(_numericSuffixLength != value) {
                _numericSuffixLength = value;
                RaisePropertyChanged("NumericSuffixLength");
                Changed = true;
                }
            }
        }

        private string _namedVideoFolder;
        public string NamedVideoFolder {
            get {
                return _namedVideoFolder;
            }
            set {
                if(_namedVideoFolder != value)
                {
                    Changed = true;
                    _namedVideoFolder = value;
                    RaisePropertyChanged("NamedVideoFolder");
                    // Also notifies listeners of VideoFilePathName, so anything bound to that name
                    // refreshes when the folder changes.
                    RaisePropertyChanged("VideoFilePathName");
                }
            }
        }
        
        private int _deflickerSmoothingFrames;
        public int DeflickerSmoothingFrames {
            get {
                return _deflickerSmoothingFrames;
            }
            set {
                if(_deflickerSmoothingFrames != value) {
                    _deflickerSmoothingFrames = value;
                    RaisePropertyChanged("DeflickerSmoothingFrames");
                    Changed = true;
                }
            }
        }
        
        private string _temporaryFolderSuffix;
        public string TemporaryFolderSuffix {
            get {
                return _temporaryFolderSuffix;
            }
            set {
                if(_temporaryFolderSuffix != value) {
                    _temporaryFolderSuffix = value;
                    RaisePropertyChanged("TemporaryFolderSuffix");
                    Changed = true;
                }
            }
        }
        /// <summary>
        /// The options offered for VideoFileSuffix, filled only through AddVideoFileSuffix.
        /// </summary>
        private ObservableCollection<string> _videoFileSuffixes = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> VideoFileSuffixes {
            get { return _videoFileSuffixes; }
        }

        private string _videoFileSuffixString;
        public string VideoFileSuffixString {
            get {return _videoFileSuffixString;}
            set {
                // Appends without clearing, so a deserialised string merges with the constructor's
                // .mov and .mp4, and case-insensitive duplicates are dropped.
                _videoFileSuffixString = value;
               foreach (string ss in _videoFileSuffixString.Split (',' )) 
               {
                    AddVideoFileSuffix (ss);
               }
            }
        }
        private string _videoFileSuffix;
        public string VideoFileSuffix {
            get {
                return _videoFileSuffix;
            }
            set {
                if(_videoFileSuffix != value) {
                _videoFileSuffix = value;
                RaisePropertyChanged("VideoFileSuffix");
                Changed = true;
                }
            }
        }

        private int _videoFileLocationInt;
        public int VideoFileLocationInt {
            get {
                return _videoFileLocationInt;
            }
            set {
                // Holds a VideoFileLocations value as an int; there is no range check, so a number
                // outside 0 to 2 is stored as given.
                if(_videoFileLocationInt != value) {
                    _videoFileLocationInt = value;
                    RaisePropertyChanged("VideoFileLocationInt");
                    Changed = true;
                }
            }
        }

        private int _temporaryFileLocationInt;
        public int TemporaryFileLocationInt {
            get {
                return _temporaryFileLocationInt;
            }
            set {
                // Holds a TemporaryFileLocations value as an int, stored without a range check.
                if(_temporaryFileLocationInt != value) {
                    _temporaryFileLocationInt = value;
                    RaisePropertyChanged("TemporaryFileLocationInt");
                    Changed = true;
                }
            }
        }
        
        private string _defaultNamedTemporaryFolderParent;
        public string DefaultNamedTemporaryFolderParent {
            get {
                return _defaultNamedTemporaryFolderParent;
            }
            set {
                // The constructor copies the initial NamedTemporaryFolderParent here; this setter
                // raises nothing and leaves Changed alone.
                _defaultNamedTemporaryFolderParent = value;
            }
        }
        
        private string _namedTemporaryFolderParent;
        public string NamedTemporaryFolderParent {
            get {
                return _namedTemporaryFolderParent;
            }
            set {
                if(_namedTemporaryFolderParent != value) {
                _namedTemporaryFolderParent = value;
                RaisePropertyChanged("NamedTemporaryFolderParent");
                Changed = true;
                }
            }
        }

        // Show current foldername
        private bool _showFoldername;
        public bool ShowFoldername {
            get {
                return _showFoldername;
            }
            set {
                if(_showFoldername != value) {
                    _showFoldername = value;
                    RaisePropertyChanged("ShowFoldername");
                    Changed = true;
                }
            }
        }

        // Show filename
        private bool _showFilename;
        public bool ShowFilename {
            get {
                return _showFilename;
            }
            set {
                if(_showFilename != value) {
                    _showFilename = value;
                    RaisePropertyChanged("ShowFilename");
                    Changed = true;
                }
            }
        }
        
        // Show last modified date
        private bool _showDate;
        public bool ShowDate {
            get {
                return _showDate;
            }
            set {
                if(_showDate != value) {
                    _showDate = value;
                    RaisePropertyChanged("ShowDate");
                    Changed = true;
                }
            }
        }
        
        // Show last modified date
        private bool _showDateWritten;
        public bool ShowDateWritten {
            get {
                return _showDateWritten;
            }
            set {
                if(_showDateWritten != value) {
                    _showDateWritten = value;
                    RaisePropertyChanged("ShowDateWritten");
                    Changed = true;
                }
            }
        }

        // Show time
        private bool _showTime;
        public bool ShowTime {
            get {
                return _showTime;
            }
            set {
                if(_showTime != value) {
                    _showTime = value;
                    RaisePropertyChanged("ShowTime");
                    Changed = true;
                }
            }
        }

        // Show watermark (kind of a graphic logo...)
       private bool _showWatermark = false;
        public bool ShowWatermark {
            get {
                return _showWatermark;
            }
            set {
                if(_showWatermark != value) {
                    _showWatermark = value;
                    RaisePropertyChanged("ShowWatermark");
                    Changed = true;
                }
            }
        }

        private string _watermark;
        public string Watermark {
            get {
                return _watermark;
            }
            set {
                if(_watermark != value) {
                    _watermark = value;
                    RaisePropertyChanged("Watermark");
                    Changed = true;
                }
            }
        }

        // Show filename, foldername, date, time, etc - legacy code for simplicity to avoid 'if's
        public bool ShowOverlay {
            get {
               // Read-only, so XML serialisation skips it, and it raises no PropertyChanged of its
               // own when one of the Show flags changes.
               return ShowFilename || ShowDate || ShowFoldername || ShowTime || ShowWatermark;
            }
        }

        private bool _showFreeTrial = false;
        public bool ShowFreeTrial { 
        get { return _showFreeTrial;}
            // Always raises PropertyChanged, even for an unchanged value, and never sets Changed;
            // the licence check assigns it at startup.
            set {_showFreeTrial = value;
            RaisePropertyChanged("ShowFreeTrial");
            }
        }

        private string _temporaryFileExtension;
        public string TemporaryFileExtension {
            get {
                return _temporaryFileExtension;
            }
            set {
                if(_temporaryFileExtension != value) {
                    _temporaryFileExtension = value;
                    RaisePropertyChanged("TemporaryFileExtension");
                    Changed = true;
                }
            }
        }

        public ImageFormat TemporaryFileImageFormat() {
            // Matches the exact lowercase extension only; anything else, including ".JPG" or
            // ".jpeg", falls back to Bmp.
            switch (_temporaryFileExtension)
            {
                case ".jpg": 
                    return ImageFormat.Jpeg;
                case ".png": 
                    return ImageFormat.Png;
                case ".bmp": 
                    return ImageFormat.Bmp;
                default: 
                    return ImageFormat.Bmp;
            };
        }
        
        
        /// <summary>
        /// The options offered for Size, rebuilt whenever SizesString is assigned.
        /// </summary>
        private ObservableCollection<string> _sizes = new ObservableCollection<string>();
        [XmlIgnore]
        public ObservableCollection<string> Sizes {
            get { return _sizes; }
        }
        private string _sizesString;
        public string SizesString {
            get {return _sizesString;}
            set {
                _sizesString = value;
                string [] sizes = _sizesString.Split (',' );
               
               if(sizes.Length > 0)
               {
                // Replaces the list as FrameRateString does, so deserialising SizesString swaps
                // out the constructor's defaults rather than adding to them.
                _sizes = new ObservableCollection<string>();
               foreach (string ss in sizes) 
               {
                   AddSize (ss);
               }
               }
            }
        }
        private string _size;
        public string Size {
            get {
                return _size;
            }
            set {
                int n;
               // Only strings that int.TryParse accepts are stored, e.g. "1920"; "abc" becomes
               // 1280. The value is not checked against Sizes, and zero or negative numbers pass.
               if(int.TryParse(value, out n))
               {
                   _size = value;
               } 
               else 
               {
                   _size = "1280"; // default
               }
               RaisePropertyChanged("Size");
            }
        }
        public int Width {
            get {
                int width;
                // Falls back to DefaultWidth when _size does not parse as an int.
                if(int.TryParse(_size, out width))
                {
                    return width;
                }
                else 
                {
                    return _defaultWidth;
                }
            }
        }
        public int Height {
            get {
               int width = Width;
               int height = 0;
               // Compared in lower case, so "16X9" also matches. Example: Size 1280 with 3x2 gives
               // 2560/3 = 853 before rounding.
               switch(_aspectRatio.ToLower())
               {
                   case "16x9": height = (width * 9)/16; break;
                   case "3x2": height = (width * 2)/3; break;
                   case "4x3": height = (width * 3)/4; break;
                   case "1x1": height = width; break;
                   default: height = _defaultHeight; break;            
               }
               // Halving then doubling with integer division rounds down to an even number, e.g.
               // 853 becomes 852, while 16x9 at 1280 stays 720.
               height = height/2;
               height = height * 2;
               return height;
            }
        }
        /// <summary>
        /// Same ratio table and even rounding as Height, but for any width, e.g. 1000 at 16x9 gives
        /// 9000/16 = 562; an unknown ratio returns DefaultHeight rounded to even, whatever w is.
        /// </summary>
        public int AspectHeight(int w)
        {
               int h = 0;
               switch(_aspectRatio.ToLower())
               {
                   case "16x9": h = (w * 9)/16; break;
                   case "3x2": h = (w * 2)/3; break;
                   case "4x3": h = (w * 3)/4; break;
                   case "1x1": h = w; break;
                   default: h = _defaultHeight; break;            
               }
               h = h/2;
               h = h*2;
               return h;            
        }
        /// <summary>
        /// Inverse of AspectHeight, e.g. 720 at 16x9 gives 1280, and 853 at 3x2 gives 1279, rounded
        /// down to 1278; an unknown ratio returns DefaultWidth rounded to even.
        /// </summary>
        public int AspectWidth(int h)
        {
               int w = 0;
               switch(_aspectRatio.ToLower())
               {
                   case "16x9": w = (h * 16)/9; break;
                   case "3x2": w = (h * 3)/2; break;
                   case "4x3": w = (h * 4)/3; break;
                   case "1x1": w = h; break;
                   default: w = _defaultWidth; break;            
               }
               return (w/2) * 2;
        }

        // Give a width and height of an image to be cropped, return
        // the size of the cropped area, e.g. to center-crop the
        // 10x10 image to a 4x3 aspect ratio we would return a Size
        // of 10x6 for the area that is kept.
        // Later call CroppedRect() to get the centered rectangle.
        public Size CroppedSize(int width, int height)
        {
                int w = width;
                // Tries the full width first and switches to the full height only when the aspect
                // height would not fit, e.g. 4000x2000 at 4x3: AspectHeight(4000) is 3000, more
                // than 2000, so the result is AspectWidth(2000) = 2666 by 2000.
                int h = AspectHeight(w);               
                if(h > height) {
                    h = height;
                    w = AspectWidth(h);
                }
                return new Size(w,h);
        }

        // Given a width and height of target (e.g. an actual output
        // video image size), tell how to crop it if the aspect ratio
        // doesn't match
        public Rectangle CroppedRect(int width, int height)
            {    
               // Center it
                int xo = 0;
                int yo = 0;
                // CroppedSize keeps either the full width or the full height, so at most one
                // offset ends up nonzero. Example: 4000x2000 at 4x3 gives 2666x2000, so x is
                // (4000-2666)/2 = 667 and the result is 667,0,2666,2000.
                Size s = CroppedSize(width, height);
                if (s.Height < height) {
                        xo = 0;
                        yo = (height-s.Height)/2;
                    }
                if (s.Width < width) {
                        yo = 0;
                        xo = (width-s.Width)/2;
                    }
                return new Rectangle(xo,yo,s.Width, s.Height);
            }
        public Rectangle FittedRect(int width, int height)
        {
               // We are given an actual-size margin-free image image (or part of higher-resolution image)
               // to 'fit' (to the aspect ratio height and width). Want to expand the size of the
               // video image vs. the aspect-ratio defined canvas size so that the image fits inside
                 
               Rectangle r = new Rectangle(0,0,Width, Height);
               // Given an actual width and height of image to fit relative to the aspect ratio,
               // determine how much to expand if any in order to fit it
               // Then center it into x,y coordinates so that it's centered
               
               // Compares the shape of the given image with the output canvas of Width by Height;
               // within 1% they count as equal and the whole canvas is returned.
               double imageratio = (double)width/(double)height;
               double aspectratio = (double)Width/(double)Height;

               // allow for some rounding error by using 1.01
               if(imageratio >= 1.01*aspectratio) {
                   // Image wider than the canvas: keep the canvas width, shrink the height and
                   // centre it vertically, e.g. a 3000x1000 image on a 1280x720 canvas gives
                   // height 426 at y 147.
                   r.Height = (int)(r.Width/imageratio);
                   r.Y = (Height - r.Height)/2;
               }
               else if(aspectratio > 1.01*imageratio) {
                   // Image taller than the canvas: keep the canvas height and centre horizontally,
                   // e.g. a 1000x1000 image on 1280x720 gives width 720 at x 280.
                   r.Width = (int)(r.Height*imageratio);
                   r.X = (Width - r.Width)/2;
               }
               return r;
        }
        public Rectangle FittedRectRelative(int width, int height)
        {
               // We have an actual-size margin-free image image (or part of higher-resolution image)
               // and we want to 'fit' it so that the aspect ratio used 
               // (max of width or height) is filled in. So if we have aspect 16:9 or 1.7778
               // and the image size is 10x10 or only slightly different then
               // 10x10 = 1, expressed as an aspect ratio
               // Since 16:9 = 1.777777, then 10x5.625 is a better fit, but not exact
               // meaning the second fill height should be 10.  This function expands the desired
               // rectangle to size 10 x 10 so that fitting a single picture means filling that we
               // have 10x10 = aspect of Aspect.Width x Aspect.Height
               
               // Given an actual width and height of image to fit relative to the aspect ratio,
               // determine how much to expand if any in order to maintain it as the margin-free 'full'
               // Then center it into x,y coordinates so that it's centered
               double imageratio = (double)width/(double)height;
               // Unlike FittedRect, which shrinks a rectangle inside the canvas, this grows the
               // image's own rectangle out to the aspect ratio, and X or Y is the image's offset
               // inside that larger area.
               double aspectratio = (double)Width/(double)Height;

               Rectangle imager = new Rectangle(0,0,width,height);

                // Allow for some rounding error by checking for a 1% variation
               // Have to widen the image
               if(aspectratio > 1.01*imageratio) {
                   // At 16x9, a 1000x1000 image widens to AspectWidth(1000) = 1776 with X =
                   // (1776-1000)/2 = 388, giving 388,0,1776,1000.
                   imager.Width = AspectWidth(height); 
                   imager.X = (imager.Width - width)/2;                 
               }
               else if(imageratio >= 1.01*aspectratio) { // have to increase height
                   // At 16x9, a 2000x500 image grows to AspectHeight(2000) = 1124 with Y =
                   // (1124-500)/2 = 312.
                   imager.Height = AspectHeight(width);
                   imager.Y = (imager.Height - height)/2;
               }
               return imager;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string prop){
            // Raises only when there is at least one subscriber; each notifying setter passes its
            // own property name.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
        public OutputOptions() {
           
           // The list-building string setters run first so that the collections hold their
           // defaults; the current choices are then written to backing fields, which skips
           // notifications and the frame-rate and size checks.
           AspectRatiosString = "16x9,3x2,4x3,1x1";
           _aspectRatio = "16x9";
           SizesString = "3840,1920,1280,640,480,320";
           _size = "1280";
           _cropImage = false;
           _defaultHeight = 1200;
           _defaultWidth = 1600;
           _showDate = false;
           _showTime = false;
           _showFoldername = false;
           _showFilename = false;
           _showWatermark = false;
           _watermark = "Sample Watermark";
           _temporaryFileLocationInt = (int)TemporaryFileLocations.Alongside;
           _temporaryFileExtension = ".bmp";
           _commonFileName = "FCT_";
           _numericSuffixLength = 6;
           _temporaryFolderSuffix = "-FCT_Temp";
           // The named folders default to the user's Pictures and Videos folders, and
           // DefaultNamedTemporaryFolderParent keeps a copy of the first.
           _namedTemporaryFolderParent = Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
           _namedVideoFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos); 
           _defaultNamedTemporaryFolderParent = _namedTemporaryFolderParent;
           _videoFileLocationInt = (int)VideoFileLocations.Alongside;
           FrameRateString = "30,25,24,20,15,10,5,1,1/2,1/3";
           _frameRate = "24";
           _deflicker = false;
           _autoPlay = true;
           _deleteTemporaryFolder = true;
                               VideoFileSuffixString = ".mov,.mp4";
            _videoFileSuffix = ".mov";
            // Cleared here so that a freshly built instance counts as unchanged.
            Changed = false;
            _deflickerSmoothingFrames = 30;
            // Goes through the setter so that ImageWriter.FontName is set to Tahoma as well.
            FontNameOverlay = "Tahoma";
           FontNameWatermark = "Tahoma";

            FontHeightPercentOverlay = 5;
            FontHeighPercentWatermark = 8;

            // D and T are the standard long-date and long-time patterns of the chosen culture;
            // assigning the fields directly skips the trial formatting done by the setters.
            _datePattern = "D";
            _timePattern = "T";
            _useCustomDateFormat = false;
            _useCustomTimeFormat = false;
            _dateTimeCulture = "";
        }
        /// <summary>
        /// Compares case-insensitively against every entry, so "16X9" is not added when "16x9"
        /// exists; new entries go at the end, keeping first-seen order.
        /// </summary>
        public void AddAspectRatio(string ss) {
            bool found = false;
            foreach (string s in AspectRatios) {
                if (String.Compare (s, ss, ignoreCase : true) == 0) {
                    found = true;
                }
            }
            if (!found) {
                AspectRatios.Add (ss);
            }
        }
        /// <summary>
        /// Same case-insensitive duplicate rule as AddAspectRatio, applied to Sizes.
        /// </summary>
        public void AddSize(string ss) {
            bool found = false;
            foreach (string s in Sizes) {
                if (String.Compare (s, ss, ignoreCase : true) == 0) {
                    found = true;
                }
            }
            if (!found) {
                Sizes.Add (ss);
            }
        }
        /// <summary>
        /// Same duplicate rule, applied to whichever FrameRates collection is current.
        /// </summary>
        public void AddFrameRate(string ss) {
            bool found = false;
            foreach (string s in FrameRates) {
                if (String.Compare (s, ss, ignoreCase : true) == 0) {
                    found = true;
                }
            }
            if (!found) {
                FrameRates.Add (ss);
            }
        }
        /// <summary>
        /// Same duplicate rule, so ".MOV" is not added when ".mov" is already listed.
        /// </summary>
        public void AddVideoFileSuffix(string ss) {
            bool found = false;
            foreach (string s in VideoFileSuffixes) {
                if (String.Compare (s, ss, ignoreCase : true) == 0) {
                    found = true;
                }
            }
            if (!found) {
                VideoFileSuffixes.Add (ss);
            }
        }
        #endregion
        
        
        public int FPS {
            get {
                return 25;
            }
        }
        public string DestinationFile {
            get {
               return @"d:\testfile.mp4";
            }
        }        
        public int BitRate {
            get {
               return 8000000;
            }
        }
        public object Clone() {
            // MemberwiseClone is shallow: the clone shares the four option collections with the
            // original and keeps the same PropertyChanged subscribers.
            return this.MemberwiseClone();
        }
    }
}
