/*
 * Prepares the frames for a timelapse video. It reads every source image listed in the model, fits
 * or crops it to the configured output size, and saves it as a numbered file in a cleared
 * temporary folder. DoWork resets state and rebuilds the folder, then starts one STA thread per
 * configured worker and blocks on a shared CountdownEvent until every worker has signalled. Each
 * worker takes every n-th frame and runs either the plain resize or, when deflicker is on, the
 * resize plus a histogram measurement, retrying twice after a forced garbage collection when a
 * frame fails. The static fields hold the run's settings, the cancellation token, the retry
 * counters and the one-error flag, and all workers and every run in the process share them.
 */
using FirstCutTimelapse.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FirstCutTimelapse.ViewModel;
using Size = System.Drawing.Size;

namespace FirstCutTimelapse.Operations.Services
{
    public static class ServiceOne
    {
        #region /*      PROPERTIES       */

        /// <summary>
        /// Output frame size in pixels, taken from the output options at the start of DoWork and
        /// read by every worker.
        /// </summary>
        static Size size;
        /// <summary>
        /// Model of the current run; workers read frames and options from it and set its
        /// MakeVideoCanceled flag.
        /// </summary>
        static MainModel _mainModel;
        static string tempFolder;
        static ImageFormat _imageFormat;
        /// <summary>
        /// Uses parallel programing to create the intermediate files needed to create a timelapse video.
        /// Must use THREADS for WPF and not TASK because Task must run on a separate thread pool which
        /// does not like being STA.
        /// </summary>
        static ParallelOptions loopOptions = new ParallelOptions();
        /// <summary>
        /// Set by the first worker whose error is raised, so that later failures in other workers
        /// raise nothing further; DoWork clears it for each run.
        /// </summary>
        static bool _exceptionThrown = false;
        /// <summary>
        /// Worker count; also the stride between the frames one worker handles, and the initial
        /// count of countdownEvent.
        /// </summary>
        static int numThreads;
        /// <summary>
        /// Counts down once per worker from a finally block; DoWork waits on it before reading any
        /// results.
        /// </summary>
        static CountdownEvent countdownEvent;
        /// <summary>
        /// When true, a system beep sounds each time a frame is retried after a failure.
        /// </summary>
        public static bool MemoryAlertSound = false;
        #endregion
        #region /*      METHODS      */
        /// <summary>
        /// Clears this class's retry counters so the totals added to PerfStats at the end of DoWork
        /// cover only the current run.
        /// </summary>
        public static void ResetLowMemoryCounts()
        {
            LowMemory1 = 0; LowMemory2 = 0; LowMemory3 = 0;
        }
        public static void DoWork(int[] workList, ProgressDialogViewModel viewModel, MainModel mainModel)
        {
            // create a temporary folder in which to place the resized and renumbered images that are the
            // inputs to ffmpeg to assemble the final video
            _mainModel = mainModel;
            // Cleared at the start so a cancel from an earlier run does not stop
            // ServiceThree.DoWork, which checks this flag before building the video.
            _mainModel.MakeVideoCanceled = false;
            _exceptionThrown = false;

            int width = mainModel.Opts.OutputOpts.Width, height = mainModel.Opts.OutputOpts.Height;
            size = new Size(width, height);

            tempFolder = mainModel.Opts.TemporaryFolder;
            _imageFormat = _mainModel.Opts.OutputOpts.TemporaryFileImageFormat();
            mainModel.Images.TemporaryFolder = string.Copy(tempFolder);

            // Without temporary files ffmpeg reads the originals straight from the input folder,
            // so no folder is prepared and no frame is processed.
            if (mainModel.Opts.SkipTemporaryFiles)
            {
                return;
            }

            if (Directory.Exists(tempFolder))
            {
                #region clean temporary directory
                try
                {
                    // After the delete, the loop polls in 200 ms steps, for at most 10000 ms or 50
                    // checks, until the folder is gone, so the create below does not meet a folder
                    // that is still being removed.
                    Directory.Delete(tempFolder, true);
                    int maxMilliseconds = 10000;
                    int totalMilliseconds = 0;
                    int dwell = 200;
                    while (Directory.Exists(tempFolder) && totalMilliseconds < maxMilliseconds)
                    {
                        Thread.Sleep(dwell);
                        totalMilliseconds += dwell;
                    }
                }
                catch (Exception)
                {
                    // A failed delete is ignored; the folder then still exists, creation is
                    // skipped and the files already in it stay.
                }
                #endregion
            }

            if (!Directory.Exists(tempFolder))
            {
                #region build temp directory

                try
                {
                    Directory.CreateDirectory(tempFolder);
                }
                catch (Exception ex)
                {
                    // The failure is rethrown inside a delegate on the UI dispatcher, with the
                    // folder name in the message and the original exception as the inner
                    // exception.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action<Exception>((exc) =>
                           {
                               throw new Exception(String.Format("'{0}' \nCreating temporary folder '{1}'",
                                   ex.Message, tempFolder),
                                   exc);
                           }),
                                   ex);
                }

                #endregion
            }

            // A fresh options object per run carries the progress dialog's token; workers poll it
            // after each frame.
            loopOptions = new ParallelOptions();
            loopOptions.CancellationToken = viewModel.TokenSource.Token;

            // time possibly long operation
            DateTime startTime = DateTime.Now;

            // Both sets of low-memory counters are zeroed before the workers start, because their
            // values are added to PerfStats after the wait.
            Models.ImageReader.ResetLowMemoryCounts();
            ResetLowMemoryCounts();
            try
            {
                Action<string> dlgt1 = viewModel.ResetProgressCounter;
                // Progress is reset on the UI thread with a format string whose {0} receives the
                // percentage.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt1, "Creating temporary files {0}% complete");

                numThreads = mainModel.Opts.NumberThreads;

                // used to signal when all threads have completed execution
                countdownEvent = new CountdownEvent(numThreads);

                // Workers are started from the highest index down; each gets its own start index
                // and numThreads as its stride, and worker 0 always runs. Each thread is STA, as
                // the comment on loopOptions requires.
                if (numThreads >= 8)
                {
                    Thread t7 = new Thread(() => ProcessOriginals(7, numThreads, mainModel.Images, viewModel));
                    t7.SetApartmentState(ApartmentState.STA);
                    t7.Start();
                }
                if (numThreads >= 7)
                {
                    Thread t6 = new Thread(() => ProcessOriginals(6, numThreads, mainModel.Images, viewModel));
                    t6.SetApartmentState(ApartmentState.STA);
                    t6.Start();
                }
                if (numThreads >= 6)
                {
                    Thread t5 = new Thread(() => ProcessOriginals(5, numThreads, mainModel.Images, viewModel));
                    t5.SetApartmentState(ApartmentState.STA);
                    t5.Start();
                }

                if (numThreads >= 5)
                {
                    Thread t4 = new Thread(() => ProcessOriginals(4, numThreads, mainModel.Images, viewModel));
                    t4.SetApartmentState(ApartmentState.STA);
                    t4.Start();
                }
                if (numThreads >= 4)
                {
                    Thread t3 = new Thread(() => ProcessOriginals(3, numThreads, mainModel.Images, viewModel));
                    t3.SetApartmentState(ApartmentState.STA);
                    t3.Start();
                }
                if (numThreads >= 3)
                {
                    Thread t2 = new Thread(() => ProcessOriginals(2, numThreads, mainModel.Images, viewModel));
                    t2.SetApartmentState(ApartmentState.STA);
                    t2.Start();
                }
                if (numThreads >= 2)
                {
                    Thread t1 = new Thread(() => ProcessOriginals(1, numThreads, mainModel.Images, viewModel));
                    t1.SetApartmentState(ApartmentState.STA);
                    t1.Start();
                }

                Thread t0 = new Thread(() => ProcessOriginals(0, numThreads, mainModel.Images, viewModel));
                t0.SetApartmentState(ApartmentState.STA);
                t0.Start();

                // Blocks this thread until every worker has called Signal, whether it finished,
                // was cancelled or failed.
                countdownEvent.Wait();
                System.Console.WriteLine("Finished.");
                // A worker that saw the cancel has marked the model; the catch below reports it.
                if (_mainModel.MakeVideoCanceled)
                    throw new OperationCanceledException("Cancelled");


                // all images processed, proceed
                ImageInfo fr = (ImageInfo)_mainModel.Images.Frames[0];

                // capture elapsed time and
                DateTime endTime = DateTime.Now;
                // Elapsed wall-clock milliseconds for the whole temporary-file phase go to the
                // performance statistics, together with the input type and file count.
                mainModel.PerfStats.UpdateTemporaryStats(mainModel.Opts.InputOpts.InputFileType,
                    mainModel.Opts.InputOpts.NumberOfFiles, (endTime - startTime).TotalMilliseconds, fr.Width, fr.Height);

                // Counts are added to the stored totals rather than replacing them, so PerfStats
                // accumulates over runs.
                mainModel.PerfStats.LowMemoryReading.LowMemory1 = mainModel.PerfStats.LowMemoryReading.LowMemory1 + Models.ImageReader.LowMemory1;
                mainModel.PerfStats.LowMemoryReading.LowMemory2 = mainModel.PerfStats.LowMemoryReading.LowMemory2 + Models.ImageReader.LowMemory2;
                mainModel.PerfStats.LowMemoryReading.LowMemory3 = mainModel.PerfStats.LowMemoryReading.LowMemory3 + Models.ImageReader.LowMemory3;

                mainModel.PerfStats.LowMemoryProcessing.LowMemory1 = mainModel.PerfStats.LowMemoryProcessing.LowMemory1 + LowMemory1;
                mainModel.PerfStats.LowMemoryProcessing.LowMemory2 = mainModel.PerfStats.LowMemoryProcessing.LowMemory2 + LowMemory2;
                mainModel.PerfStats.LowMemoryProcessing.LowMemory3 = mainModel.PerfStats.LowMemoryProcessing.LowMemory3 + LowMemory3;

            }
            catch (OperationCanceledException)
            {
                // Cancellation marks the model so ServiceThree skips the video, and the dialog
                // shows its cancellation message on the UI thread.
                _mainModel.MakeVideoCanceled = true;
                var dlgt2 = new Action(viewModel.ShowCancellationMessage);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt2);

            }
        }
        /// <summary>
        /// Retry counters incremented by the workers: LowMemory1 on a first failure of a frame,
        /// LowMemory2 on a second.
        /// </summary>
        public static int LowMemory1 = 0;
        public static int LowMemory2 = 0;
        public static int LowMemory3 = 0;
        /// <summary>
        /// Worker body: handles frames startIndex, startIndex+increment and so on, and always
        /// signals countdownEvent once on exit. With increment 3 and ten frames, worker 0 takes 0,
        /// 3, 6, 9, worker 1 takes 1, 4, 7 and worker 2 takes 2, 5, 8.
        /// </summary>
        private static void ProcessOriginals(int startIndex, int increment, Models.SourceImages sourceImages, ProgressDialogViewModel viewModel)
        {
            string fileName = ""; // for reporting in case of exception
            // Read once, so every frame of this worker goes through the same path.
            bool deflicker = _mainModel.Opts.OutputOpts.Deflicker;
            try
            {
                for (int i = startIndex; i < sourceImages.Frames.Count; i += increment)
                {
                    var fr = (ImageInfo)_mainModel.Images.Frames[i];
                    fileName = fr.FileName;

                        // Up to three attempts per frame: the first two failures are caught,
                        // counted and followed by a forced collection; a third failure is not
                        // caught here.
                        try
                        {
                            if (deflicker)
                            {
                                AnalyzeOriginalImage(fr, viewModel);
                            }
                            else
                            {
                                ProcessOriginalImage(fr, viewModel);
                            }
                        }
                        catch
                        {
                            Interlocked.Increment(ref LowMemory1);

                            // Sound out a warning
                            if (MemoryAlertSound)
                            {
                                System.Media.SystemSounds.Beep.Play();
                          }
                          // Collecting and waiting for finalizers releases memory still held by
                          // bitmaps from earlier frames before the same frame is tried again.
                          GC.Collect();
                          GC.WaitForPendingFinalizers();
                          try
                          {
                              if (deflicker)
                              {
                                  AnalyzeOriginalImage(fr, viewModel);
                              }
                              else
                              {
                                  ProcessOriginalImage(fr, viewModel);
                              }
                          }
                          catch (Exception ex2)
                          {
                              Interlocked.Increment(ref LowMemory2);
                              // Sound out a warning
                              if (MemoryAlertSound)
                              {
                                  System.Media.SystemSounds.Beep.Play();
                              }
                              GC.Collect();
                              GC.WaitForPendingFinalizers();
                              // Last attempt: an exception here ends this worker's loop through
                              // the outer catch, so its remaining frames are not processed.
                              if (deflicker)
                              {
                                  AnalyzeOriginalImage(fr, viewModel);
                              }
                              else
                              {
                                  ProcessOriginalImage(fr, viewModel);
                              }

                          }
                      }

                    // Checked after each frame, so cancellation takes effect once the current
                    // frame has been written.
                    if (loopOptions.CancellationToken.IsCancellationRequested)
                    {
                        _mainModel.MakeVideoCanceled = true;
                        throw new OperationCanceledException("Cancelled");
                    }
                }
            }

            catch (OperationCanceledException ocex)
            {
                // Cancellation ends only this worker; the others stop at their own next check.
                _mainModel.MakeVideoCanceled = true;
            }
            catch (Exception ex)
            {
                // Only the first failing worker raises its error, with the file name, on the UI
                // dispatcher; other failures end their worker without a message.
                if (!_exceptionThrown)
                {
                    _exceptionThrown = true;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action<Exception>((exc) =>
                        {
                            throw new Exception(String.Format("'{0}' \nProcessing file '{1}'",
                                ex.Message, fileName),
                                exc);
                        }),
                                ex);

                }
            }
            finally
            {
                // Runs on every exit path, so DoWork's Wait is released by each worker exactly
                // once.
                countdownEvent.Signal();
            }
        }

        /// <summary>
        /// Resizes one frame: decodes the source, applies the overlay, then crops or fits it into
        /// an output-sized bitmap, saves it under the frame's output path and advances the progress
        /// bar by one.
        /// </summary>
        private static void ProcessOriginalImage(ImageInfo fr, ProgressDialogViewModel viewModel)
        {
            string ifn;
            ifn = _mainModel.Images.Folder + Path.DirectorySeparatorChar + fr.FileName;
            fr.TemporaryFileName = String.Copy(ifn);

            // Output path built by the options from the source file name and the frame index.
            var ofn = _mainModel.Opts.OutputPathName(fr.FileName, fr.Index);

            try
            {
                using (var source = ImageReader.ReadBitmapWIC(ifn, size.Width)) // 10% speedup for OD-50 camera
                {
                    // Width and Height now hold the decoded source size; TempWidth and TempHeight
                    // below hold the size of the area used for the temporary file.
                    fr.Width = source.Width; fr.Height = source.Height; // until now, Width and Height is in terms of temp file 

                    try
                    {
                        // The overlay is drawn onto the decoded source before cropping or fitting,
                        // so it is scaled together with the image; the frame is looked up in the
                        // shared list by its Index.
                        ImageWriter.OverlayBitmap(_mainModel,
                            (ImageInfo)_mainModel.Images.Frames[fr.Index],
                            source,
                            source.Height
                            );
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                    if (_mainModel.Opts.OutputOpts.CropImage)
                    {
                        // Crop mode: CroppedRect picks a region of the source, which is stretched
                        // to fill the whole output bitmap.
                        Rectangle rectSrc = _mainModel.Opts.OutputOpts.CroppedRect(source.Width, source.Height);
                        fr.TempHeight = rectSrc.Height; fr.TempWidth = rectSrc.Width; // until now, Width and Height is in terms of temp file
                        // Pressure hint of 4 bytes per output pixel for the unmanaged bitmap; for
                        // 1920 by 1080 that is 8294400 bytes. The finally block removes the same
                        // amount.
                        long memory1 = 4 * size.Width * size.Height;
                        GC.AddMemoryPressure(memory1);
                        try
                        {
                            using (var target = new Bitmap(size.Width, size.Height))  // Was having heap overload
                            {
                                try
                                {
                                    using (Graphics g = Graphics.FromImage(target))
                                    {

                                        g.SmoothingMode = SmoothingMode.HighSpeed; // none of this speeds it up
                                        g.InterpolationMode = InterpolationMode.Low; // none of this speeds it up
                                        g.CompositingQuality = CompositingQuality.HighSpeed;
                                        // Copies the source region rectSrc, measured in pixels,
                                        // onto the full output rectangle, scaling it as needed.
                                        g.DrawImage(source,
                                            new Rectangle(0, 0, size.Width, size.Height),
                                            rectSrc.X, rectSrc.Y, rectSrc.Width, rectSrc.Height,
                                            GraphicsUnit.Pixel);
                                    }

                                }
                                catch (Exception ex1)
                                {
                                    throw;
                                }

                                try
                                {
                                    target.Save(ofn, _imageFormat);
                                }
                                catch (Exception ex2)
                                {
                                    throw;
                                }
                            }
                        }
                        catch (Exception ex3)
                        {
                            throw;
                        }
                        finally { GC.RemoveMemoryPressure(memory1); }
                    }
                    else
                    {
                        // Fit mode: the temporary file always has the full output size.
                        fr.TempHeight = size.Height; fr.TempWidth = size.Width; // until now, Width and Height is in terms of temp file
                        // FittedRect gives where the whole source is drawn inside the output
                        // bitmap; pixels outside that rectangle are not drawn on.
                        Rectangle frRect = _mainModel.Opts.OutputOpts.FittedRect(source.Width, source.Height);
                        long memory2 = 4 * size.Width * size.Height;
                        GC.AddMemoryPressure(memory2);
                        try
                        {
                            using (var target = new Bitmap(size.Width, size.Height))
                            {
                                try
                                {
                                    using (Graphics g = Graphics.FromImage(target))
                                    {
                                        g.SmoothingMode = SmoothingMode.HighSpeed; // none of this speeds it up
                                        g.InterpolationMode = InterpolationMode.Low; // none of this speeds it up
                                        g.CompositingQuality = CompositingQuality.HighSpeed;
                                        g.DrawImage(source, frRect.X, frRect.Y, frRect.Width, frRect.Height);
                                    }
                                    target.Save(ofn, _imageFormat);
                                }
                                catch (Exception ex1)
                                {
                                    throw;
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            throw;
                        }
                        finally { GC.RemoveMemoryPressure(memory2); }
                    }

                    // Invoke waits for the UI thread, so the count rises by exactly one per saved
                    // frame.
                    Action<int> dlgt = viewModel.IncrementProgressCounter;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt, 1);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Deflicker variant of ProcessOriginalImage: the same crop or fit and save, plus a
        /// histogram of the resized bitmap for the frame. No overlay is applied here, and Width,
        /// Height, TempWidth and TempHeight are not set.
        /// </summary>
        private static void AnalyzeOriginalImage(ImageInfo fr, ProgressDialogViewModel viewModel)
        {
            string ifn;
            ifn = _mainModel.Images.Folder + Path.DirectorySeparatorChar + fr.FileName;
            fr.TemporaryFileName = String.Copy(ifn);

            var ofn = _mainModel.Opts.OutputPathName(fr.FileName, fr.Index);
            using (var source = ImageReader.ReadBitmapWIC(ifn, size.Width)) // 10% speedup for OD-50 camera
            {
                if (_mainModel.Opts.OutputOpts.CropImage)
                {
                    Rectangle rectSrc = _mainModel.Opts.OutputOpts.CroppedRect(source.Width, source.Height);

                    long memory1 = 4 * size.Width * size.Height;
                    GC.AddMemoryPressure(memory1);
                    try
                    {
                        using (var target = new Bitmap(size.Width, size.Height))
                        {
                            using (Graphics g = Graphics.FromImage(target))
                            {
                                g.SmoothingMode = SmoothingMode.HighSpeed; // none of this speeds it up
                                g.InterpolationMode = InterpolationMode.Low; // none of this speeds it up
                                g.CompositingQuality = CompositingQuality.HighSpeed;
                                g.DrawImage(source,
                                    new Rectangle(0, 0, size.Width, size.Height),
                                    rectSrc.X, rectSrc.Y, rectSrc.Width, rectSrc.Height,
                                    GraphicsUnit.Pixel);
                            }
                            // Measured from the in-memory bitmap before it is saved.
                            fr.Histogram = new Histogram(fr, target);
                            target.Save(ofn, _imageFormat);
                        }
                    }
                    catch (Exception ex3)
                    {
                        throw;
                    }
                    finally { GC.RemoveMemoryPressure(memory1); }
                }
                else
                {
                    long memory2 = 4 * size.Width * size.Height;
                    GC.AddMemoryPressure(memory2); // The BEST!!!! PUT a hint in about the SIZE of the object
                    try
                    {
                        using (var target = new Bitmap(size.Width, size.Height))
                        {
                            Rectangle frRect = _mainModel.Opts.OutputOpts.FittedRect(source.Width, source.Height);
                            using (Graphics g = Graphics.FromImage(target))
                            {
                                g.SmoothingMode = SmoothingMode.HighSpeed; // none of this speeds it up
                                g.InterpolationMode = InterpolationMode.Low; // none of this speeds it up
                                g.CompositingQuality = CompositingQuality.HighSpeed;
                                g.DrawImage(source, frRect.X, frRect.Y, frRect.Width, frRect.Height);
                            }
                            // In fit mode the fitted rectangle is passed along with the frame and
                            // the bitmap.
                            fr.Histogram = new Histogram(fr, target, frRect);
                            target.Save(ofn, _imageFormat);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally { GC.RemoveMemoryPressure(memory2); }
                }

                Action<int> dlgt = viewModel.IncrementProgressCounter;
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, dlgt, 1);
            }
        }

        #endregion
    }
}
