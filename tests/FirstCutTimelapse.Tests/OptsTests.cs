/*
 * Tests of Opts, which combines the input, output and main options. They cover the paths derived
 * from the input folder, saving and loading settings, when temporary frame files can be skipped,
 * and how many worker threads are allowed. Tests that touch the settings folder hold an
 * AppDataGuard, so the saved XML is put back afterwards.
 */
using System.IO;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class OptsTests
    {
        [Fact]
        public void InputFolderDerivesTheTemporaryFolderAndVideoPath()
        {
            using (new AppDataGuard())
            {
                var opts = new Opts();
                opts.InputOpts.InputFolderPath = @"C:\Photos\Trip";

                // From C:\Photos\Trip, temporary frames go beside the folder in Trip-FCT_Temp. The
                // video is named Trip-FCT.mov and by default sits in the parent. Frame 7 is
                // written as FCT_000007.bmp, with a six-digit index whatever the source name.
                Assert.Equal(@"C:\Photos\Trip-FCT_Temp", opts.TemporaryFolder);
                Assert.Equal("Trip-FCT.mov", opts.VideoFileName);
                Assert.Equal(opts.InputOpts.InputFolderParent + @"\Trip-FCT.mov", opts.VideoFilePathName);
                Assert.Equal(@"C:\Photos\Trip-FCT_Temp" + Path.DirectorySeparatorChar + "FCT_000007.bmp", opts.OutputPathName("IMG_0042.jpg", 7));

                // A named temporary parent with AlwaysIn moves the temporary folder under
                // D:\Frames; Within puts the video inside the input folder with the chosen suffix.
                opts.OutputOpts.NamedTemporaryFolderParent = @"D:\Frames";
                opts.OutputOpts.TemporaryFileLocationInt = (int)OutputOptions.TemporaryFileLocations.AlwaysIn;
                opts.OutputOpts.VideoFileLocationInt = (int)OutputOptions.VideoFileLocations.Within;
                opts.OutputOpts.VideoFileSuffix = ".mp4";
                Assert.Equal(@"D:\Frames\Trip-FCT_Temp", opts.TemporaryFolder);
                Assert.Equal(@"C:\Photos\Trip\Trip-FCT.mp4", opts.VideoFilePathName);
            }
        }

        [Fact]
        public void SavedSettingsLoadBackUnchanged()
        {
            using (new AppDataGuard())
            using (var folder = new TestFolder())
            {
                var opts = Opts.OptsLoad();
                opts.InputOpts.InputFileOrder = "Date Written";
                opts.InputOpts.InputFolderPath = folder.Path;
                opts.OutputOpts.AspectRatio = "3x2";
                opts.OutputOpts.FrameRate = "1/2";
                opts.OutputOpts.Deflicker = true;
                opts.OutputOpts.Watermark = "Harbour";
                // Setting options marks Opts as changed, and a successful save returns true. The
                // freshly loaded copy starts unchanged with every value equal, and its temporary
                // folder is derived again from the loaded path.
                Assert.True(opts.Changed);
                Assert.True(opts.OptsSave());

                var loaded = Opts.OptsLoad();

                Assert.False(loaded.Changed);
                Assert.Equal("Date Written", loaded.InputOpts.InputFileOrder);
                Assert.Equal(folder.Path, loaded.InputOpts.InputFolderPath);
                Assert.Equal("3x2", loaded.OutputOpts.AspectRatio);
                Assert.Equal("1/2", loaded.OutputOpts.FrameRate);
                Assert.True(loaded.OutputOpts.Deflicker);
                Assert.Equal("Harbour", loaded.OutputOpts.Watermark);
                Assert.Equal(folder.Path + "-FCT_Temp", loaded.TemporaryFolder);
            }
        }

        [Fact]
        public void TemporaryFilesAreSkippedOnlyForWellOrderedUnprocessedNonRawInput()
        {
            using (new AppDataGuard())
            using (var folder = new TestFolder())
            {
                foreach (var n in new[] { "IMG_0001.jpg", "IMG_0002.jpg", "IMG_0003.jpg" })
                    folder.Write(n);
                // Two .cr2 files numbered 1 and 2 sit beside the three .jpg files, so switching
                // the type to .cr2 still gives a well-ordered run.
                foreach (var n in new[] { "IMG_0001.cr2", "IMG_0002.cr2" })
                    File.WriteAllText(Path.Combine(folder.Path, n), "");
                var opts = new Opts();
                opts.InputOpts.InputFileOrder = "Numerical";
                opts.InputOpts.InputFolderPath = folder.Path;
                // Skipping holds only in this plain case; deflicker, crop, a time overlay, a
                // non-numerical order and a raw type each turn it off.
                Assert.True(opts.SkipTemporaryFiles);

                opts.OutputOpts.Deflicker = true;
                Assert.False(opts.SkipTemporaryFiles);
                opts.OutputOpts.Deflicker = false;
                opts.OutputOpts.CropImage = true;
                Assert.False(opts.SkipTemporaryFiles);
                opts.OutputOpts.CropImage = false;
                opts.OutputOpts.ShowTime = true;
                Assert.False(opts.SkipTemporaryFiles);
                opts.OutputOpts.ShowTime = false;

                opts.InputOpts.InputFileOrder = "Alphabetical";
                Assert.False(opts.SkipTemporaryFiles);
                opts.InputOpts.InputFileOrder = "Numerical";
                opts.InputOpts.InputFileType = ".cr2";
                Assert.True(opts.InputOpts.WellOrdered);
                Assert.False(opts.SkipTemporaryFiles);
            }
        }

        [Fact]
        public void ThreadCountForCanonRawIsHalvedForLargeOutputAndLowMemory()
        {
            using (new AppDataGuard())
            {
                var opts = new Opts();
                opts.mainOpts.MaxNumberThreads = 8;
                opts.mainOpts.MaxNumberRAWThreads = 8;
                opts.mainOpts.NumberCanonRAWThreads = 6;
                opts.InputOpts.InputFileType = ".cr2";
                // A .cr2 input uses NumberCanonRAWThreads, here 6. An output size of 1920 halves
                // that to 3, and low memory brings it down to 1.
                Assert.Equal(6, opts.NumberThreads);

                opts.OutputOpts.Size = "1920";
                Assert.Equal(3, opts.NumberThreads);

                opts.LowMemory = true;
                Assert.Equal(1, opts.NumberThreads);
            }
        }

        [Fact]
        public void ThreadLimitSettersIgnoreValuesAboveTheirCap()
        {
            var main = new MainOptions();
            // 9 is above the cap and is ignored, leaving the default of 4. The raw limit of 6 is
            // ignored while the general limit is 4, and accepted once that is raised to 6.
            main.MaxNumberThreads = 9;
            Assert.Equal(4, main.MaxNumberThreads);
            main.MaxNumberRAWThreads = 6;
            Assert.Equal(4, main.MaxNumberRAWThreads);
            main.MaxNumberThreads = 6;
            main.MaxNumberRAWThreads = 6;
            Assert.Equal(6, main.MaxNumberRAWThreads);
        }
    }
}
