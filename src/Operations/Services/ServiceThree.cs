/*
 * Builds the video from the prepared frames by running the ffmpeg executable that sits beside the
 * application, showing estimated progress while it works. DoWork first calls PrepareToMakeVideo,
 * which fills the shared ProcessStartInfo and the output names. It then starts MonitorVideoMaker
 * on an STA thread and waits on a one-count CountdownEvent until the monitor signals. The monitor
 * launches ffmpeg, places its window relative to the main window, and advances the progress bar on
 * a timed schedule until the process exits and videoCompleted is set. Afterwards DoWork may open
 * the video with its default program and delete the temporary folder, both only when the video
 * completed.
 */
using FirstCutTimelapse.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FirstCutTimelapse.ViewModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Size = System.Drawing.Size;

namespace FirstCutTimelapse.Operations.Services
{
    public static class ServiceThree
    {
        #region /*      PROPERTIES       */

        static Size size;
        static MainModel _mainModel;

        static string tempFolder;
        static ImageFormat _imageFormat;
        /// <summary>
        /// Uses parallel programing to create the intermediate files needed to create a timelapse video.
        /// Must use THREADS for WPF and not TASK because Task must run on a separate thread pool which
        /// does not like being STA.
        /// </summary>
        static ParallelOptions loopOptions = new ParallelOptions();
        static bool _exceptionThrown = false;
        static CountdownEvent countdownEvent;

        /// <summary>
        /// Copied from the model in PrepareToMakeVideo; when true the finished video is not played
        /// automatically.
        /// </summary>
        static bool multipleFolders = false;
        /// <summary>
        /// Filled by PrepareToMakeVideo and started by MonitorVideoMaker, so preparation must come
        /// first.
        /// </summary>
        static ProcessStartInfo videoMakerProcessStartInfo;
        static bool videoMakerAutoPlay = true;
        /// <summary>
        /// Cleared by DoWork for each run, set true by the monitor when ffmpeg exits with code 0 and
        /// false when the monitor fails; autoplay and folder deletion depend on it.
        /// </summary>
        static bool videoCompleted = false;
        static bool deleteTemporaryFolder;
        /// <summary>
        /// Full path of the output video; passed to ffmpeg as its output and opened for autoplay.
        /// </summary>
        static string videoPathName;
        static string videoFileName;
        #endregion
        #region /*      METHODS      */
        /// <summary>
        /// Win32 call used to move and resize the ffmpeg window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        public static void DoWork(int[] workList, ProgressDialogViewModel viewModel, MainModel mainModel)
        {
            // create a temporary folder in which to place the resized and renumbered images that are the
            // inputs to ffmpeg to assemble the final video
            _mainModel = mainModel;
            // Each run starts with no video made and no error reported.
            videoCompleted = false;
            _exceptionThrown = false;
            int width = mainModel.Opts.OutputOpts.Width, height = mainModel.Opts.OutputOpts.Height;
            size = new Size(width, height);

            tempFolder = mainModel.Opts.TemporaryFolder;
            _imageFormat = _mainModel.Opts.OutputOpts.TemporaryFileImageFormat();
            mainModel.Images.TemporaryFolder = string.Copy(tempFolder);

            // Nothing is encoded when the temporary-file phase was cancelled or the dialog has
            // been cancelled.
            if (!mainModel.MakeVideoCanceled && !viewModel.IsCancelled)
            {

                Action<string> dlgt1 = viewModel.ResetProgressCounter;
                // The progress bar is restarted with the text for the encoding phase.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt1, "Building video file {0}% complete");

                // Must run before the monitor thread starts, since it sets the start info, the
                // output path and multipleFolders.
                PrepareToMakeVideo(mainModel); // makes the master video
                // Preparation marks the run cancelled when ffmpeg.exe is missing; nothing is started.
                if (mainModel.MakeVideoCanceled)
                    return;

                videoMakerAutoPlay = mainModel.Opts.OutputOpts.AutoPlay;
                deleteTemporaryFolder = mainModel.Opts.OutputOpts.DeleteTemporaryFolder;

                tempFolder = mainModel.Opts.TemporaryFolder;

                // time possibly long operation
                DateTime startTime = DateTime.Now;

                try
                {
                    // used to signal when video has been compiled
                    countdownEvent = new CountdownEvent(1);

                    Thread t1 = new Thread(() => MonitorVideoMaker(mainModel.Images, viewModel));
                    t1.SetApartmentState(ApartmentState.STA);
                    t1.Start();

                    // Blocks until MonitorVideoMaker signals, that is until ffmpeg has exited or
                    // the monitor failed.
                    countdownEvent.Wait();

                    // capture elapsed time and
                    DateTime endTime = DateTime.Now;
                    // These statistics use the output size, not the source size used for the
                    // temporary-file phase.
                    mainModel.PerfStats.UpdateVideoStats(mainModel.Opts.InputOpts.InputFileType,
                        mainModel.Opts.InputOpts.NumberOfFiles, (endTime - startTime).TotalMilliseconds, size.Width, size.Height);
                }
                catch (OperationCanceledException ocex)
                {
                    mainModel.MakeVideoCanceled = true;
                    var dlgt2 = new Action(viewModel.ShowCancellationMessage);
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt2);

                }

            }

            try
            {
                // Autoplay needs a completed video, the option turned on, a single folder and no
                // cancellation.
                if (videoCompleted &&
                    videoMakerAutoPlay &&
                    !multipleFolders &&
                    !mainModel.MakeVideoCanceled &&
                    !viewModel.IsCancelled)
                {
                    try
                    {
                        // Opens the video file with the program associated with its type; a
                        // failure is shown in a message box titled with the path.
                        Process.Start(videoPathName);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, videoPathName);
                    }
                }
                // The temporary frames are removed only after a completed video; a failed delete
                // is ignored.
                if (videoCompleted && deleteTemporaryFolder && Directory.Exists(tempFolder))
                {
                    try
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    catch
                    {

                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                var dlgt3 = new Action(viewModel.ShowCancellationMessage);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt3);
            }
        }

        /// <summary>
        /// Starts ffmpeg with the prepared start info. Since ffmpeg reports no progress to this
        /// code, the method advances the progress bar on a timed schedule until the process exits,
        /// then signals countdownEvent.
        /// </summary>
        private static void MonitorVideoMaker(SourceImages sourceImages, ProgressDialogViewModel viewModel)
        {
            int frameCount = 0;
            // With a single frame the divisor below is zero; float division then gives NaN or
            // infinity instead of throwing, and the bar is never advanced.
            int totalFrames = _mainModel.Images.Frames.Count;
            using (Process videoMakerProcess = new Process())
            {
                try
                {
                    // Started inside the try, so a failed start is reported and releases the wait.
                    videoMakerProcess.StartInfo = videoMakerProcessStartInfo;
                    videoMakerProcess.Start();
                    // Short wait so the process can create its window before MainWindowHandle is
                    // read; a process that has already exited has no window to read.
                    Thread.Sleep(200);
                    IntPtr handle = videoMakerProcess.HasExited ? IntPtr.Zero : videoMakerProcess.MainWindowHandle;

                    // With the window option off, the window shrinks to 320 by 240 at an offset of
                    // 660, 240 from the main window's top-left; otherwise it is 1000 by 500 at
                    // 100, 50.
                    if (!_mainModel.Opts.ShowFFMPEGWindow)
                    {
                        MoveWindow(handle, 
                            (int)_mainModel.leftTop.X + 660, 
                            (int)_mainModel.leftTop.Y + 240, 320, 240, true);
                    }
                    else
                    {
                        MoveWindow(handle,
                            (int)_mainModel.leftTop.X + 100,
                            (int)_mainModel.leftTop.Y + 50, 1000, 500, true);
                    }

                    try
                    {

                        int dwell = 30;
                        int pctIncrement = 1;

                        int skipCount = 0;
                        int skipTarget = 0;

                        // Polls until ffmpeg exits; each pass adds one blind step to the bar and
                        // sleeps for dwell milliseconds.
                        while (!videoMakerProcess.HasExited)
                        {
                            // Estimated percentage of frames encoded. As it rises past 50, 60, 70,
                            // 80 and 90, the sleep grows and frameCount advances less often, so
                            // the bar slows near the end. With 201 frames the divisor is 200, and
                            // frameCount 130 gives 65, so dwell is 100 ms and frameCount grows on
                            // every fifth pass.
                            float pct = frameCount * 100.0f / (totalFrames - 1.0f);
                            if (pct > 90.0f)
                            {
                                dwell = 1000;
                                skipTarget = 10;
                            }
                            else if (pct > 80.0f)
                            {
                                dwell = 500;
                                skipTarget = 8;
                            }
                            else if (pct > 70.0f)
                            {
                                dwell = 250;
                                skipTarget = 6;
                            }
                            else if (pct > 60.0f)
                            {
                                dwell = 100;
                                skipTarget = 4;
                            }
                            else if (pct > 50.0f)
                            {
                                dwell = 50;
                                skipTarget = 2;
                            }
                            #region frames

                            // The bar advances only while the estimate is at most 99.999 percent;
                            // beyond that the loop just waits for ffmpeg to exit.
                            if (pct <= 99.999f)
                            {
                                Action<int> dlgt5 = viewModel.IncrementProgressCounterBlind;
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt5, pctIncrement);
                            }

                            #endregion

                            Thread.Sleep(dwell);
                            // frameCount grows by one, then skipTarget passes are skipped before
                            // it grows again.
                            if (skipCount <= 0)
                            {
                                frameCount += pctIncrement;
                                skipCount = skipTarget;
                            }
                            else
                            {
                                skipCount--;
                            }

                        }
                        // Reached only when the loop ends because ffmpeg exited; an exit code
                        // other than 0 is reported below and leaves the video incomplete.
                        if (videoMakerProcess.ExitCode != 0)
                            throw new Exception("ffmpeg exit code " + videoMakerProcess.ExitCode);
                        videoCompleted = true;
                    }
                    catch (OperationCanceledException)
                    {
                        // Ends the encoder process when cancellation surfaces as an
                        // OperationCanceledException.
                        videoMakerProcess.Kill();
                    }
                    catch (Exception ex)
                    {
                        // Only the first error is raised on the UI dispatcher, with the original
                        // exception as the inner exception.
                        if (!_exceptionThrown)
                        {
                            _exceptionThrown = true;
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                new Action<Exception>((exc) =>
                                {
                                    throw new Exception(String.Format("'{0}' \nError running ffmpeg",
                                        ex.Message),
                                                exc);
                                }),
                                ex);
                        }
                    }
                    finally
                    {
                        // Releases DoWork's wait whatever the outcome of the polling loop.
                        countdownEvent.Signal();
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures in starting ffmpeg and in the window handling before the
                    // polling try. The video is marked incomplete, the wait is released unless the
                    // finally above already did, and the run is treated as cancelled, so autoplay
                    // and deletion are skipped.
                    if (!_exceptionThrown)
                    {
                        _exceptionThrown = true;
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                            new Action<Exception>((exc) =>
                            {
                                throw new Exception(String.Format("'{0}' \nError running ffmpeg",
                                    ex.Message),
                                            exc);
                            }),
                            ex);
                    }
                    videoCompleted = false;
                    if (!countdownEvent.IsSet)
                        countdownEvent.Signal();
                    _mainModel.MakeVideoCanceled = true;
                }
            }
        }

        /// <summary>
        /// Fills videoMakerProcessStartInfo with the ffmpeg path and command line and records the
        /// output names. If ffmpeg.exe is missing beside the executable, a message is shown, no
        /// arguments are set and the run is marked cancelled.
        /// </summary>
        public static void PrepareToMakeVideo(Models.MainModel mainModel)
        {
            // prepares the process to invoke ffmpeg
            string ffmpegDirectory =
                Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            multipleFolders = mainModel.MultipleFolders;

            videoMakerProcessStartInfo = new ProcessStartInfo();
            // The name is kept without an extension; the check below appends .exe when looking for
            // the file.
            videoMakerProcessStartInfo.FileName = ffmpegDirectory + Path.DirectorySeparatorChar + "ffmpeg";

            FileInfo f = new FileInfo(videoMakerProcessStartInfo.FileName + ".exe");
            if (!f.Exists)
            {
                System.Windows.MessageBox.Show(videoMakerProcessStartInfo.FileName + ".exe",
                    "Video encoding program is missing");
                mainModel.MakeVideoCanceled = true;
                return;
            }

            // ffmpeg -start_number <count> -i %04d.png -c:v libx264 -vf "fps=25,format=yuv420p" out.mp4
            try
            {
                #region assemble components

                string temporaryFolder = mainModel.Opts.TemporaryFolder;

                // ffmpeg input pattern for the temporary files: with common name img, suffix
                // length 4 and extension .png it becomes img%04d.png, matching img0001.png and so
                // on.
                string nameMasterVideo = string.Format("{0}%0{1}d{2}",
                        mainModel.Opts.OutputOpts.CommonFileName,
                        mainModel.Opts.OutputOpts.NumericSuffixLength,
                        mainModel.Opts.OutputOpts.TemporaryFileExtension);

                string[] pathParts = temporaryFolder.Split('\\');
                if(pathParts.Length != 0)
                {
                    videoFileName = pathParts[pathParts.Length - 1];
                }
                else
                {
                    videoFileName = "GBDeflicker";
                }
                // Output name and path come from the options.
                videoFileName = mainModel.Opts.VideoFileName;
                videoPathName = mainModel.Opts.VideoFilePathName;

                // A rate containing a slash is a fraction such as 1/2 and is passed as -framerate;
                // any other value goes through -r.
                string ffmpegFrameRate = mainModel.Opts.OutputOpts.FrameRate;
                string ffmpegArguments;
                // Without temporary files, ffmpeg reads the originals from the input folder using
                // the input pattern and start number, and scales them to the output size itself.
                if (mainModel.Opts.SkipTemporaryFiles)
                {
                    if (ffmpegFrameRate.Contains("/"))
                    {
                        ffmpegArguments = string.Format(@"-framerate {0} -start_number {1} -i ""{2}"" -vf scale={3}:{4} -c:v libx264 -y -pix_fmt yuv420p ""{5}""",
                        ffmpegFrameRate,
                        mainModel.Opts.InputOpts.StartNumber,
                        mainModel.Opts.InputOpts.InputFolderPath + Path.DirectorySeparatorChar + mainModel.Opts.InputOpts.Pattern,
                        mainModel.Opts.OutputOpts.Width,
                        mainModel.Opts.OutputOpts.Height,
                        videoPathName);
                    }
                    else
                    {
                        // ffmpeg -r <frame-rate> -start_number <count> -i %04d.png -c:v libx264 -vf "fps=25,format=yuv420p" out.mp4
                        ffmpegArguments = string.Format(@"-r {0} -start_number {1} -i ""{2}"" -vf scale={3}:{4} -c:v libx264 -y -pix_fmt yuv420p ""{5}""",
                        ffmpegFrameRate,
                        mainModel.Opts.InputOpts.StartNumber,
                        mainModel.Opts.InputOpts.InputFolderPath + Path.DirectorySeparatorChar + mainModel.Opts.InputOpts.Pattern,
                        mainModel.Opts.OutputOpts.Width,
                        mainModel.Opts.OutputOpts.Height,
                        videoPathName);
                    }
                }
                else
                {
                    // With temporary files, ffmpeg reads the prepared frames from the temporary
                    // folder at their saved size. In every case -y overwrites an existing output
                    // and yuv420p is the pixel format for the H.264 stream.
                    if (ffmpegFrameRate.Contains("/"))
                    {
                        // ffmpeg -framerate 1/2 -r 30 ...
                        ffmpegArguments = string.Format(@"-framerate {0} -i ""{1}""  -c:v libx264 -y -pix_fmt yuv420p ""{2}""",
                            ffmpegFrameRate,
                        temporaryFolder + Path.DirectorySeparatorChar + nameMasterVideo,
                        videoPathName);
                    }
                    else
                    {
                        // ffmpeg -r frameRate -i fileName -y videoFileName
                        ffmpegArguments = string.Format(@"-r {0} -i ""{1}""  -c:v libx264 -y -pix_fmt yuv420p ""{2}""",
                            ffmpegFrameRate,
                        temporaryFolder + Path.DirectorySeparatorChar + nameMasterVideo,
                        videoPathName);
                    }
                }
                #endregion

                // The console window is created so that MonitorVideoMaker can find and move it.
                videoMakerProcessStartInfo.CreateNoWindow = false;
                videoMakerProcessStartInfo.UseShellExecute = false;
                videoMakerProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                videoMakerProcessStartInfo.Arguments = ffmpegArguments;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Make Video");
            }
        }


        #endregion
    }
}
