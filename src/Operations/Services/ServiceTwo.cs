/*
 * Runs the deflicker pass of video creation: each frame's already-written output image is
 * reloaded, its brightness is remapped toward a target luminance, graphics are overlaid and the
 * file is overwritten. DoWork copies options into static fields shared by all workers, then starts
 * up to eight STA threads that split the frames by stride. It waits on a CountdownEvent until each
 * worker has signalled. Workers poll three cancellation flags after each frame and report progress
 * through the UI dispatcher. Once all workers finish uncancelled, timing and low-memory counters
 * are added to the model's performance statistics.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FirstCutTimelapse.Models;
using FirstCutTimelapse.ViewModel;


namespace FirstCutTimelapse.Operations.Services
{
    /// <summary>
    /// All state lives in static fields; DoWork overwrites them on each call, and the worker
    /// threads read them while they run.
    /// </summary>
    public static class ServiceTwo
    {
        /// <summary>
        /// Output frame dimensions; here they are only passed to the performance statistics.
        /// </summary>
        static System.Drawing.Size size;
        private static MainModel _mainModel;
        private static string tempFolder;
        private static ImageFormat _imageFormat;
        /// <summary>
        /// Serves both as the number of workers and as the stride each worker uses to step through
        /// the frames.
        /// </summary>
        static int numThreads;
        /// <summary>
        /// Created fresh for each run; every worker signals it exactly once from its finally block.
        /// </summary>
        static CountdownEvent countdownEvent;

        /// <summary>
        /// Zeroes the counters before a run, so the totals added at the end of DoWork cover only
        /// that run.
        /// </summary>
        public static void ResetLowMemoryCounts()
        {
            LowMemory1 = 0;
            LowMemory2 = 0;
            LowMemory3 = 0;
        }

        /// <summary>
        /// Runs on a task-pool thread after ServiceOne and blocks until every worker ends, so the
        /// following ServiceThree continuation starts only after deflickering is finished.
        /// </summary>
        public static void DoWork(int[] workList,
            ProgressDialogViewModel viewModel,
            MainModel mainModel)
        {
            _mainModel = mainModel;
            // Each run reports its own first worker error.
            _exceptionThrown = false;
            var w = mainModel.Opts.OutputOpts.Width;
            var h = mainModel.Opts.OutputOpts.Height;
            size = new System.Drawing.Size(w, h);

            tempFolder = mainModel.Opts.TemporaryFolder;
            _imageFormat = _mainModel.Opts.OutputOpts.TemporaryFileImageFormat();

            // DeflickerTemporaryImage reads the folder from Images, so it must be set here before
            // the workers start.
            mainModel.Images.TemporaryFolder = String.Copy(tempFolder);

            ParallelOptions loopOptions = new ParallelOptions();
            loopOptions.CancellationToken = viewModel.TokenSource.Token;
            DateTime OverallDeflickerStartTime = DateTime.Now;

            ResetLowMemoryCounts();

            #region temporaryFileDeltas

            // This return comes before the deflicker block, so no statistics are recorded for the
            // run.
            if (mainModel.Opts.SkipTemporaryFiles)
            {
                // We restart after a failure, use existing temporary files
                return;
            }

            #endregion

            // Also skipped when an earlier stage has already marked the job cancelled.
            if (mainModel.Opts.OutputOpts.Deflicker && !mainModel.MakeVideoCanceled)
            {
                try
                {
                    Action<string> resetProgressCounter =
                        new Action<string>(viewModel.ResetProgressCounter);
                    // Invoke blocks until the UI thread has reset the counter, so progress starts
                    // from zero before any worker increments it.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        resetProgressCounter, "Removing flicker {0}% complete");
                    numThreads = mainModel.Opts.NumberThreads;

                    // The count equals the number of workers. Each one signals in its finally
                    // block, even after a failure or a cancel, so Wait returns once all have
                    // ended.
                    countdownEvent = new CountdownEvent(numThreads);
                    // Worker k starts at frame k and steps by numThreads. With 3 threads, worker 0
                    // gets frames 0, 3, 6…, worker 1 gets 1, 4, 7… and worker 2 gets 2, 5, 8…
                    if (numThreads >= 8)
                    {
                        Thread thread7 = new Thread(() => { ProcessTemporaries(7, numThreads, mainModel.Images, viewModel); });
                        thread7.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread7.Start();
                    }
                    if (numThreads >= 7)
                    {
                        Thread thread6 = new Thread(() => { ProcessTemporaries(6, numThreads, mainModel.Images, viewModel); });
                        thread6.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread6.Start();
                    }
                    if (numThreads >= 6)
                    {
                        Thread thread5 = new Thread(() => { ProcessTemporaries(5, numThreads, mainModel.Images, viewModel); });
                        thread5.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread5.Start();
                    }
                    if (numThreads >= 5)
                    {
                        Thread thread4 = new Thread(() => { ProcessTemporaries(4, numThreads, mainModel.Images, viewModel); });
                        thread4.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread4.Start();
                    }
                    if (numThreads >= 4)
                    {
                        Thread thread3 = new Thread(() => { ProcessTemporaries(3, numThreads, mainModel.Images, viewModel); });
                        thread3.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread3.Start();
                    }
                    if (numThreads >= 3)
                    {
                        Thread thread2 = new Thread(() => { ProcessTemporaries(2, numThreads, mainModel.Images, viewModel); });
                        thread2.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread2.Start();
                    }
                    if (numThreads >= 2)
                    {
                        Thread thread1 = new Thread(() => { ProcessTemporaries(1, numThreads, mainModel.Images, viewModel); });
                        thread1.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                        thread1.Start();
                    }

                    // Worker 0 is always started, so with numThreads equal to 1 it handles every
                    // frame.
                    Thread thread0 = new Thread(() => { ProcessTemporaries(0, numThreads, mainModel.Images, viewModel); });
                    thread0.SetApartmentState(ApartmentState.STA);  // Need a STA thread, not an MTA thread
                    thread0.Start();

                    // Wait on the threads to complete their tasks
                    countdownEvent.Wait();

                    // All done processing
                    System.Console.WriteLine("Finished.");
                    // A worker that saw the cancel has marked the model; the catch below reports it.
                    if (_mainModel.MakeVideoCanceled)
                        throw new OperationCanceledException("Cancelled");

                    #region PerformanceStatistics

                    DateTime newTime = DateTime.Now;
                    // Elapsed time runs from before the threads start until after Wait, so it
                    // covers the whole parallel pass.
                    mainModel.PerfStats.UpdateDeflickerStats(mainModel.Opts.InputOpts.InputFileType,
                        mainModel.Opts.InputOpts.NumberOfFiles,
                        (newTime - OverallDeflickerStartTime).TotalMilliseconds, 
                        size.Width, size.Height);
                    // Adds this run's counters to the cumulative totals kept in the model.
                    mainModel.PerfStats.LowMemoryDeflickering.LowMemory1
                        = mainModel.PerfStats.LowMemoryDeflickering.LowMemory1 + LowMemory1;
                    mainModel.PerfStats.LowMemoryDeflickering.LowMemory2
                        = mainModel.PerfStats.LowMemoryDeflickering.LowMemory2 + LowMemory2;
                    mainModel.PerfStats.LowMemoryDeflickering.LowMemory3
                        = mainModel.PerfStats.LowMemoryDeflickering.LowMemory3 + LowMemory3;

                    #endregion

                }
                catch (OperationCanceledException)
                {
                    // Marks the job cancelled so the later stage can see it, then shows the
                    // message synchronously on the UI thread.
                    _mainModel.MakeVideoCanceled = true;
                    Action showCancellationMessage = new Action(viewModel.ShowCancellationMessage);
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        showCancellationMessage);
                }
            }
        }

        private static ParallelOptions loopOptions= new ParallelOptions();
        private static Boolean _exceptionThrown = false;

        public static int LowMemory1 = 0;
        public static int LowMemory2 = 0;
        public static int LowMemory3 = 0;

        /// <summary>
        /// The frame count comes from sourceImages, while the frames themselves are read from
        /// _mainModel.Images. Worker startIndex processes every increment-th frame.
        /// </summary>
        static void ProcessTemporaries(int startIndex, int increment, 
            SourceImages sourceImages, ProgressDialogViewModel viewModel)
        {
            string fileName = "";
            try
            {
                // Every worker makes this call before its first frame, so it runs once per thread.
                _mainModel.Images.CalculateDesiredLuminance(
                    _mainModel.Opts.OutputOpts.DeflickerSmoothingFrames);

                for (int index = startIndex; index < sourceImages.Frames.Count; index += increment)
                {
                    var fr = (ImageInfo)_mainModel.Images.Frames[index];
                    fileName = fr.TemporaryFileName;

                    // On any failure the frame is retried once after a full garbage collection and
                    // finalizer pass, which frees GDI+ bitmaps still awaiting finalization. A
                    // second failure reaches the outer catch.
                    try
                    {
                        DeflickerTemporaryImage(fr, viewModel);
                    }
                    catch
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        DeflickerTemporaryImage(fr, viewModel);
                    }

                    // Checked after each frame, so a cancel takes effect only once the frame in
                    // progress has been written.
                    if (loopOptions.CancellationToken.IsCancellationRequested || 
                        viewModel.TokenSource.IsCancellationRequested ||
                        viewModel.IsCancelled)
                    {
                        _mainModel.MakeVideoCanceled = true;
                        // Caught just below; the worker returns, and the finally block still
                        // signals the countdown.
                        throw new OperationCanceledException("Cancelled");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _mainModel.MakeVideoCanceled = true;
                return;
            }
            catch (Exception e)
            {
                // The flag is static and shared by all workers, so only the first failing worker
                // raises the error. It is thrown inside a delegate on the UI thread, with the file
                // name added to the message. Later failures just end their worker.
                if (!_exceptionThrown)
                {
                    _exceptionThrown = true;

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new System.Action<Exception>((exc) =>
                        {
                            throw new Exception(String.Format("'{0}' \nProcessing file '{1}'", e.Message, fileName), exc);

                        }), e);
                    return;
                }
            }
            finally
            {
                // Must run on every exit path, or DoWork's Wait never returns.
                countdownEvent.Signal();
            }
        }

        /// <summary>
        /// Deflickers the output image of a frame, overlays its graphics,
        /// writes it back and advances the progress counter.
        /// </summary>
        /// <param name="fr"></param>
        /// <param name="viewModel"></param>
        static void DeflickerTemporaryImage(ImageInfo fr, ProgressDialogViewModel viewModel)
        {
            // Both the image that is read and the one that is written are the final output file,
            // not the temporary file.
            string OutFileName = _mainModel.Opts.OutputPathName(fr.FileName, fr.Index);
            Bitmap bm = new Bitmap(OutFileName);
            // Copying into a new Bitmap and disposing the one loaded from disk releases GDI+'s
            // hold on the file, so Save can overwrite the same path.
            Bitmap b = new Bitmap(bm);
            bm.Dispose();

            // The rectangle (0,0,1,1) selects the whole image. The frame's stored mean and desired
            // luminance decide the remapping.
            fr.Histogram.DeflickerBitmap(b, new RectangleF(0, 0, 1, 1), false);

            // The overlay is drawn after deflickering, so the overlay graphics are not
            // brightness-adjusted.
            ImageWriter.OverlayBitmap(_mainModel, (ImageInfo)_mainModel.Images.Frames[fr.Index], b, b.Height);

            // Write the bitmap back to the output file name
            b.Save(OutFileName, _imageFormat);
            b.Dispose();

            Action<int> incrementProgress = new Action<int>(viewModel.IncrementProgressCounter);
            // Adds one tick per finished frame, synchronously on the UI thread.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, incrementProgress, 1);
        }

    }
}
