/*
 * Holds the data for one source photo in the sequence: file name, position, timestamps,
 * dimensions, temporary-file name and the Histogram used for deflickering.
 */
using System;
using System.IO;


namespace FirstCutTimelapse.Models
{
    public class ImageInfo
    {
        #region Instance properties

        private string _fileName;
        private int _index;
        private DateTime _createdDateTime;
        private DateTime _writtenDateTime;
        private int _height;
        private Histogram _histogram;
        private string _temporaryFileName;
        private int _width;
        private int _tempWidth;
        private int _tempHeight;
        private int _suffixValue;

        public string FileName { get { return _fileName; } set { _fileName = value; } }
        public int Index { get { return _index; } set { _index = value; } }
        public DateTime CreatedDateTime { get { return _createdDateTime; } set { _createdDateTime = value; } }
        public DateTime WrittenDateTime { get { return _writtenDateTime; } set { _writtenDateTime = value; } }
        public int Height { get { return _height; } set { _height = value; } }
        public Histogram Histogram { get { return _histogram; } set { _histogram = value; } }
        public string TemporaryFileName { get { return _temporaryFileName; } set { _temporaryFileName = value; } }
        public int Width { get { return _width; } set { _width = value; } }
        public int TempWidth { get { return _tempWidth; } set { _tempWidth = value; } }
        public int TempHeight { get { return _tempHeight; } set { _tempHeight = value; } }
        public int SuffixValue { get { return _suffixValue; } set { _suffixValue = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves Histogram and TemporaryFileName null, so they must be assigned before the frame
        /// goes through deflickering.
        /// </summary>
        public ImageInfo()
        {
            _fileName = "";
            _index = 0;

        }

        /// <summary>
        /// Also leaves Histogram null and Index at 0.
        /// </summary>
        public ImageInfo(string fileName)
        {
            _fileName = String.Copy(fileName);
            _index = 0;

        }

        /// <summary>
        /// Stores only the file's name, without its directory. Index and SuffixValue both start at
        /// index. The new Histogram has all counts zero and meanLuminance 0, so until it is
        /// measured, BuildLookupTable returns false and deflickering leaves the frame's pixels
        /// unchanged.
        /// </summary>
        public ImageInfo(FileInfo fi, int index)
        {
            _fileName = String.Copy(fi.Name);
            _createdDateTime = fi.CreationTime;
            _writtenDateTime = fi.LastWriteTime;
            _index = index;
            _suffixValue = index;
            _temporaryFileName = "";
            _histogram = new Histogram();
        }

        #endregion


    }
}
