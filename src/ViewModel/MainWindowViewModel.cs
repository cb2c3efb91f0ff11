/*
 * Drives the main window: it owns the MainModel and its option objects and wires their change
 * events so that a new image set or a changed output setting redraws the preview of the first
 * frame. It also exposes the folder-browse commands and the make-video command. The first image is
 * loaded on a BackgroundWorker, overlaid and padded off the UI thread, frozen, then handed back as
 * CurrentPreview when the worker completes. Setting CurrentPreview also triggers unattended runs:
 * when command-line arguments were given, the first preview assignment starts MakeVideo once,
 * guarded by autoRunStarted. Progress is reported through the ProgressDialogViewModel that
 * Initialize creates.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Drawing;
using FirstCutTimelapse.Models;
using FirstCutTimelapse.Dialogs;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using FirstCutTimelapse.Operations;
using FirstCutTimelapse.Operations.Commands;
using FirstCutTimelapse.Options;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace FirstCutTimelapse.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Full command line as returned by Environment.GetCommandLineArgs, so index 0 is the
        /// program itself and folder arguments start at index 1.
        /// </summary>
        public string[] args;
        /// <summary>
        /// Set to 1 only when at least one argument follows the program name, so it points at the
        /// first folder argument.
        /// </summary>
        public int argIndex;

        public MainWindowViewModel()
        {
            // Runs before anything else so that MakeVideo and ProgressDialogViewModel exist before
            // any preview assignment can reach the CurrentPreview setter, which may call
            // MakeVideo.Execute.
            Initialize();

            // For example, "app.exe C:\Photos" gives a length of 2.
            args = System.Environment.GetCommandLineArgs();
            _mainModel = new MainModel();


            BrowseCommand = new RelayCommand(BrowseInputFolder);

            ChooseTemporaryFolderCommand = new RelayCommand(ChooseTemporaryFolder);
            ChooseVideoFolderCommand = new RelayCommand(ChooseVideoFolder);


            // OptionsChanged forwards only TemporaryFolder changes to the view.
            Options = _mainModel.Opts;
            Options.PropertyChanged += OptionsChanged;

            InputOptions = this._mainModel.Opts.InputOpts;

            OutputOptions = this._mainModel.Opts.OutputOpts;

            // A change to Images reloads the preview of the first frame.
            _mainModel.PropertyChanged += MainModelChanged;

            // Crop, size and overlay settings redraw the preview from the cached first image
            // without reading the file again.
            OutputOptions.PropertyChanged += outputOptionsChanged;
            // Both flags are read by the CurrentPreview setter, so they must be cleared before any
            // preview can be assigned.
            RunningFromCommandLine = false;
            autoRunStarted = false;
            FCTLicense.InitialLicenseCheck(_mainModel, null);
            // One folder argument gives a command-line run; two or more (for example "app.exe A
            // B") also set MultipleFolders.
            if (args.Length > 1)
            {
                if (args.Length > 2)
                {
                    _mainModel.MultipleFolders = true;
                }
                argIndex = 1; //so the first one is at index 1
                RunningFromCommandLine = true;
            }
            else
            {
                // An interactive start shows a preview at once; a command-line start waits for
                // SelectFilesForCLIFolder, which loads the preview after it has set the folder.
                UpdateCurrentPreview();
            }
        }
        #region Methods
        /// <summary>
        /// Points the input options at a folder. When no files of the current type are found and
        /// the type is not fixed, the most common type in the folder is chosen before the path is
        /// assigned. Any exception is swallowed, so a failing folder keeps whatever state was set
        /// before the failure.
        /// </summary>
        public void SelectFilesForCLIFolder(string folder, bool fromCLI)
        {
            try
            {
                if (_mainModel.Opts.InputOpts.CountFiles(folder) <= 0 && !_mainModel.Opts.InputOpts.OnlyFileType)
                {
                    _mainModel.Opts.InputOpts.SetMostPrevalentFileType(folder, fromCLI);
                }
                _mainModel.Opts.InputOpts.InputFolderPath = folder;
                // Only the command-line path loads a preview here, because that preview assignment
                // is what starts the unattended video.
                if (fromCLI)
                {
                    RunningFromCommandLine = true;
                    UpdateCurrentPreview();
                }
                
            }
            catch
            {
                // ignore exception
            }

        }
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Thread.Sleep(5000);
            autoRunStarted = true;
            MakeVideo.Execute(_mainModel);
        }
        public bool CanMakeVideo()
        {
            return true;
        }
        /// <summary>
        /// When true, the first CurrentPreview assignment starts the video, and Close leaves the
        /// model open.
        /// </summary>
        public bool RunningFromCommandLine;
        /// <summary>
        /// Ensures an unattended run starts at most once per instance.
        /// </summary>
        public bool autoRunStarted;

        #endregion
        #region Properties
        private MainModel _mainModel;
        /// <summary>
        /// Holds an unmodified copy of the first image, taken before any overlay is drawn, so each
        /// redraw starts from clean pixels and overlays never pile up.
        /// </summary>
        public Bitmap CurrentBitmap { get { return _currentBitmap; } set { _currentBitmap = value; } }
        private Bitmap _currentBitmap;

        private bool _currentPreviewValid = false;
        /// <summary>
        /// The setter runs for every assignment, including the empty BitmapImage used when there
        /// are no frames, so a command-line run starts even when no image was found.
        /// </summary>
        public BitmapImage CurrentPreview
        {
            get { return this._currentPreview; }
            set
            {
                this._currentPreview = value;
                // Records whether the image just assigned came from a completed load.
                this._currentPreviewValid = (_mainModel.Opts.InputOpts.PreviewLoaded);
                base.RaisePropertyChangedEvent("CurrentPreview");
                if (RunningFromCommandLine && !autoRunStarted)
                {
                    // Set before Execute so that a preview assigned during the run cannot start a
                    // second one.
                    autoRunStarted = true;
                    MakeVideo.Execute(_mainModel);
                }
            }
        }

        public MainModel MainModel
        {
            get { return this._mainModel; }
            set { this._mainModel = value; }
        }

        public InputOptions InputOptions
        {
            get; set;
        }

        public OutputOptions OutputOptions
        {
            get; set;
        }
        
        public FirstCutTimelapse.Options.Opts Options
        {
            get; set;
        }
        #endregion // Properties


        #region Methods
        /// <summary>
        /// Event Listener for changes to the model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MainModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
       {
            // Comparison ignores case, so "images" matches as well.
            if (String.Compare("Images", e.PropertyName, true) == 0)
            {
                this.UpdateCurrentPreview();
            }
            
        }
        public void OptionsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (String.Compare("TemporaryFolder", e.PropertyName, true) == 0)
            {
                base.RaisePropertyChangedEvent("TemporaryFolder");
            }


        }

        /// <summary>
        /// Each listed output setting changes what the preview shows, so it triggers a synchronous
        /// redraw from the cached image; any other property is ignored. Names are compared ignoring
        /// case.
        /// </summary>
        public void outputOptionsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (String.Compare("AspectRatio", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("CropImage", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("Size", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowFoldername", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowFilename", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowDate", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowDateWritten", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowTime", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowWatermark", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("Watermark", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            if (String.Compare("ShowFreeTrial", e.PropertyName, true) == 0)
            {
                OverlayFirstImage();
                return;
            }
            
        }
        
        public enum TemporaryFileLocations
        {
            AlwaysIn = 0, Alongside = 1
        }
        /// <summary>
        /// In a command-line run the model is left open on close.
        /// </summary>
        public void Close()
        {
            if (!RunningFromCommandLine)
            {
                this._mainModel.Close();
            }
        }


        #endregion

            #region Private Functions


        
        private void Initialize()
        {
            // Both objects keep a reference to this view model.
            MakeVideo = new MakeVideoCommand(this);
            ProgressDialogViewModel = new ProgressDialogViewModel(this);
        }
        
 

        #endregion // Private Functions

        #region Commands
        /// <summary>
        /// Returns the command that, when invoked, browses for an input folder.
        /// </summary>
        public RelayCommand BrowseCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// Browse for  an input folder
        /// </summary>
        /// <param name="message"></param>


        public void BrowseInputFolder(object message)
        {
            // The dialog opens at the current input folder. A choice is applied only when the user
            // confirms and the directory exists.
            System.Windows.Forms.FolderBrowserDialog fBrowser = new System.Windows.Forms.FolderBrowserDialog();
            fBrowser.SelectedPath = _mainModel.Opts.InputOpts.InputFolderPath;
            if (fBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(fBrowser.SelectedPath);
                if (di.Exists)
                {
                      // Here the path is assigned first and the file type is checked afterwards
                      // against the new path.
                      _mainModel.Opts.InputOpts.InputFolderPath = fBrowser.SelectedPath;
                    if ((_mainModel.Opts.InputOpts.CountFiles(_mainModel.Opts.InputOpts.InputFolderPath) <= 0) && !_mainModel.Opts.InputOpts.OnlyFileType)
                    {
                        _mainModel.Opts.InputOpts.SetMostPrevalentFileType(_mainModel.Opts.InputOpts.InputFolderPath, false);
                    }
                }
            }
        }

        public RelayCommand ChooseTemporaryFolderCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Browse for  a temporary folder
        /// </summary>
        /// <param name="message"></param>

        public void ChooseTemporaryFolder(object message)
        {
            System.Windows.Forms.FolderBrowserDialog fBrowser = new System.Windows.Forms.FolderBrowserDialog();
            // Opens at the current temporary-folder parent and replaces it only with an existing
            // directory.
            fBrowser.SelectedPath = _mainModel.Opts.OutputOpts.NamedTemporaryFolderParent;
            if (fBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
		        System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(fBrowser.SelectedPath);
		        if (di.Exists)
                {
			         _mainModel.Opts.OutputOpts.NamedTemporaryFolderParent = (fBrowser.SelectedPath);
                }
            }
        }
        public RelayCommand ChooseVideoFolderCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Browse for  an video output folder
        /// </summary>
        /// <param name="message"></param>

        public void ChooseVideoFolder(object message)
        {
            System.Windows.Forms.FolderBrowserDialog fBrowser = new System.Windows.Forms.FolderBrowserDialog();
            // Opens at the current video folder and replaces it only with an existing directory.
            fBrowser.SelectedPath = _mainModel.Opts.OutputOpts.NamedVideoFolder;
            if (fBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(fBrowser.SelectedPath);
                if (di.Exists)
                {
                    _mainModel.Opts.OutputOpts.NamedVideoFolder = (fBrowser.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Builds the first frame's path from the input folder, the platform separator and the
        /// frame's file name (for example "C:\Photos" + "\" + "img001.jpg"), then loads it
        /// asynchronously. With no frames, or a null first frame, an empty image is assigned at
        /// once.
        /// </summary>
        void UpdateCurrentPreview()
        {
            if (_mainModel.Images.Frames.Count > 0)
            {
                if (_mainModel.Images.Frames[0] != null) {
                    string fn = _mainModel.Opts.InputOpts.InputFolderPath + System.IO.Path.DirectorySeparatorChar + ((ImageInfo)_mainModel.Images.Frames[0]).FileName;
                    ReadFirstImage(fn);
                    return;
                }
            }
            this.CurrentPreview = new BitmapImage();

        }
        private BitmapImage _currentPreview;
        private BitmapImage _currentBitmapImage;

        /// <summary>
        /// Derives the overlay height from the bitmap's width through AspectHeight and passes it to
        /// ImageWriter.OverlayBitmap together with the first frame.
        /// </summary>
        public void OverlayBitmap(MainModel mainModel, Bitmap bm, bool showCrop, bool showWatermark) 
        {
            int BitmapHeight = this._mainModel.Opts.OutputOpts.AspectHeight(bm.Width);
            ImageWriter.OverlayBitmap(_mainModel, (ImageInfo)_mainModel.Images.Frames[0], bm, BitmapHeight);
 
        }

        /// <summary>
        /// Redraws the preview on the calling thread from the cached first image. It does nothing
        /// until a first image has been loaded.
        /// </summary>
        public void OverlayFirstImage()
        {
            if (_currentBitmap == null)
                return;
            // Works on a copy so the cached original stays free of overlays.
            Bitmap bm = new Bitmap(_currentBitmap);
            System.Drawing.Rectangle r = _mainModel.Opts.OutputOpts.CroppedRect(bm.Width, bm.Height);
            // Font size is computed from the cropped area, so text stays proportional to what is
            // shown.
            ImageWriter.CalculateFontSize(_mainModel.Opts.OutputOpts, r, bm);
            OverlayBitmap(this._mainModel, bm, true, true);
            // Without cropping, the image is drawn unscaled at (fr.X, fr.Y) on a black canvas of
            // fr's size, so any part of fr that the image does not cover stays black.
            if (!_mainModel.Opts.OutputOpts.CropImage)
            {
                System.Drawing.Rectangle fr = _mainModel.Opts.OutputOpts.FittedRectRelative(bm.Width, bm.Height);
                using (Bitmap newBitmap = new Bitmap(fr.Width, fr.Height))
                {
                    try
                    {
                        using (Graphics gNew = System.Drawing.Graphics.FromImage(newBitmap))
                        {
                            gNew.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;										// no point in antialiasing as we're scaling down
                            gNew.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
                            gNew.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;                                       
                            gNew.FillRectangle(System.Drawing.Brushes.Black, 0, 0, newBitmap.Width, newBitmap.Height);
                            gNew.DrawImage(bm, fr.X, fr.Y, bm.Width, bm.Height);
                        }
                    }
                    catch (Exception exc)
                    {
                        throw;
                    }
                    _currentBitmapImage = ImageReader.MakeBitmapImage(newBitmap);
                }
            }
            else
            {
                _currentBitmapImage = ImageReader.MakeBitmapImage(bm);
            }
            // The BitmapImage holds its own copy of the pixels, so the working copy is released.
            bm.Dispose();
            // A frozen BitmapImage is read-only and can be shared across threads, which is what
            // the CurrentPreview binding receives.
            _currentBitmapImage.Freeze();
            this.CurrentPreview = _currentBitmapImage;
        }

        /// <summary>
        /// Passes the path to worker_DoWork, which reads it on the worker thread.
        /// </summary>
        private String _firstFileName = "";

        /// <summary>
        /// Clears PreviewLoaded before starting, so the setter can tell a preview that finished
        /// loading from one that did not. The worker reads the shared _firstFileName field, so a
        /// second call before the first worker finishes changes the file it reports.
        /// </summary>
        private void ReadFirstImage(String fileName)
        {
            
            this._mainModel.Opts.InputOpts.PreviewLoaded = false;
            _firstFileName = fileName;

            BackgroundWorker worker = new BackgroundWorker();


            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;

            // Kick off the asynchronous operation. When it is complete the
            // RunWorkerCompletedEventHandler that is attached to the worker 
            // will get called.
            worker.RunWorkerAsync(10000);
        }

        /// <summary>
        /// Runs on a worker thread. It reads the image, stores its pixel size in InputOpts, caches
        /// a clean copy for later redraws, then overlays and pads the image the same way
        /// OverlayFirstImage does.
        /// </summary>
        void worker_DoWork(Object sender, DoWorkEventArgs e)
        {
            try
            {
                BitmapImage bmi = ImageReader.ReadBitmapImageFromStream(_firstFileName, 1920);

                    _mainModel.Opts.InputOpts.ImageHeight = bmi.PixelHeight;
                    _mainModel.Opts.InputOpts.ImageWidth = bmi.PixelWidth;
                    Bitmap bm = ImageReader.BitmapImage2Bitmap(bmi);
                    // Copied before the overlay is drawn on bm, so the cache holds the unmarked
                    // image.
                    _currentBitmap = new Bitmap(bm);
       
                        OverlayBitmap(this._mainModel, bm, true, true);
                        if (!_mainModel.Opts.OutputOpts.CropImage)
                        {
                            System.Drawing.Rectangle fr = _mainModel.Opts.OutputOpts.FittedRectRelative(bm.Width, bm.Height);
                            
                            using (Bitmap newBitmap = new Bitmap(fr.Width, fr.Height))
                            {
                                try
                                {
                                    using (Graphics gNew = System.Drawing.Graphics.FromImage(newBitmap))
                                    {
                                        gNew.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;										// no point in antialiasing as we're scaling down
                                        gNew.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
                                        gNew.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;                                      
                                        gNew.FillRectangle(System.Drawing.Brushes.Black, 0, 0, newBitmap.Width, newBitmap.Height);
                                        gNew.DrawImage(bm, fr.X, fr.Y, bm.Width, bm.Height);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    throw;
                                }
                                _currentBitmapImage = ImageReader.MakeBitmapImage(newBitmap);
                            }
                        }
                        else
                        {
                            _currentBitmapImage = ImageReader.MakeBitmapImage(bm);
                        }
                        // Freezing is required here because the image is created on the worker
                        // thread; an unfrozen WPF Freezable cannot be used from the UI thread.
                        _currentBitmapImage.Freeze();
                        bm.Dispose();
                        this._mainModel.Opts.InputOpts.PreviewLoaded = true;
            }
            catch (Exception exc)
            {
                // We can't let the catch block in RunWorkerAsync handle the exception since it's on the wrong thread,
                // so we'll catch it here and marshall it back over to the correct thread.
                System.Windows.Application.Current.Dispatcher
                    .Invoke(DispatcherPriority.Normal,
                    new Action<Exception>(ex =>
                     { throw new Exception(String.Format("'{0}' in ReadBitmapImage\nfile named '{1}'", exc.Message, _firstFileName), exc); }
                    ), exc);
            }
        }
       /// <summary>
       /// Raised on the thread that started the worker, normally the UI thread. It also runs after
       /// a failed load, when _currentBitmapImage still holds the previous preview or null. The
       /// setter sees the PreviewLoaded value left by DoWork, before it is set true below.
       /// </summary>
       void worker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
       {
            this.CurrentPreview = _currentBitmapImage;
            this._mainModel.Opts.InputOpts.PreviewLoaded = true;
       }
        #endregion
        #region Events
        /// <summary>
        /// Raised through the internal Raise methods below; having no handlers is allowed, since
        /// both methods check for null.
        /// </summary>
        public event EventHandler WorkStarted;
        public event EventHandler WorkEnded;
        #endregion

        #region Properties 
        /// <summary>
        /// Created once in Initialize and shared with the progress dialog.
        /// </summary>
        public ProgressDialogViewModel ProgressDialogViewModel { get; set; }
        public ICommand DoDemoWork { get; set; }
        public ICommand MakeVideo { get; set; }
        #endregion
        #region Event Methods
        internal void RaiseWorkStartedEvent()
        {
            if (WorkStarted != null)
                WorkStarted(this, new EventArgs());
        }

        internal void RaiseWorkEndedEvent()
        {
            if (WorkEnded != null)
                WorkEnded(this, new EventArgs());
        }
        #endregion

    }
}
