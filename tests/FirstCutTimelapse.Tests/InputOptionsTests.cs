/*
 * Tests of how InputOptions scans a folder when InputFolderPath is set: which files count for the
 * chosen type, and how frames are ordered by the number in the name, by write time or across a
 * counter rollover. They also check whether the names form an unbroken numbered run that ffmpeg
 * can read as a pattern with a start number. StringLogicalComparer is checked on its own.
 */
using System;
using System.IO;
using System.Linq;
using FirstCutTimelapse.Models;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class InputOptionsTests
    {
        static string[] Names(InputOptions input)
        {
            return input.SourceImages.Frames.Cast<ImageInfo>().Select(f => f.FileName).ToArray();
        }

        [Fact]
        public void ChoosingAFolderCountsOrdersAndDetectsTheFfmpegPattern()
        {
            using (var folder = new TestFolder())
            {
                foreach (var n in new[] { "IMG_0010.jpg", "IMG_0008.jpg", "IMG_0012.jpg", "IMG_0009.jpg", "IMG_0011.jpg" })
                    folder.Write(n);
                // notes.png is left out; the count and FolderContents name only the .jpg files.
                folder.Write("notes.png");
                var input = new InputOptions();
                input.InputFileOrder = "Numerical";

                input.InputFolderPath = folder.Path;

                Assert.Equal(5, input.NumberOfFiles);
                Assert.Equal("Contains 5 .jpg files", input.FolderContents);
                Assert.Equal(new[] { "IMG_0008.jpg", "IMG_0009.jpg", "IMG_0010.jpg", "IMG_0011.jpg", "IMG_0012.jpg" }, Names(input));
                // Numbers 8 to 12 with no gap make the run well ordered; the pattern keeps the
                // four-digit padding as %04d and starts at the lowest number, 8.
                Assert.True(input.WellOrdered);
                Assert.Equal("IMG_%04d.jpg", input.Pattern);
                Assert.Equal(8, input.StartNumber);

                // An empty file with a ._ prefix is added and the folder is rescanned. The test
                // expects it to be left out, so the count, the order and the zero-based indexes
                // stay the same, with the fifth frame at Index 4.
                File.WriteAllText(Path.Combine(folder.Path, "._IMG_0013.jpg"), "");
                input.ScanForFiles();
                Assert.Equal(5, input.NumberOfFiles);
                Assert.Equal(new[] { "IMG_0008.jpg", "IMG_0009.jpg", "IMG_0010.jpg", "IMG_0011.jpg", "IMG_0012.jpg" }, Names(input));
                Assert.Equal(4, ((ImageInfo)input.SourceImages.Frames[4]).Index);
            }
        }

        static InputOptions Scan(TestFolder folder, string order = "Numerical")
        {
            var input = new InputOptions();
            input.InputFileOrder = order;
            input.InputFolderPath = folder.Path;
            return input;
        }

        [Fact]
        public void MissingFolderCountsNoFiles()
        {
            var input = new InputOptions();
            // A random name under the temp path that does not exist counts 0 files and leaves
            // Frames empty.
            Assert.Equal(0, input.CountFiles(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
            Assert.Empty(input.SourceImages.Frames);
        }

        [Fact]
        public void GapInTheNumbersIsNotFfmpegOrdered()
        {
            using (var folder = new TestFolder())
            {
                // Number 3 is missing, so the run is broken and WellOrdered is false.
                foreach (var n in new[] { "IMG_0001.jpg", "IMG_0002.jpg", "IMG_0004.jpg" })
                    folder.Write(n);
                Assert.False(Scan(folder).WellOrdered);
            }
        }

        [Fact]
        public void TimestampNamesTooLongForAnIntAreCountedButNotFfmpegOrdered()
        {
            using (var folder = new TestFolder())
            {
                // Fourteen-digit numbers are past the int maximum of 2147483647, yet both files
                // are counted and sorted by their numbers, while WellOrdered is false.
                foreach (var n in new[] { "cam_20240501120500.jpg", "cam_20240501120000.jpg" })
                    folder.Write(n);
                var input = Scan(folder);
                Assert.Equal(2, input.NumberOfFiles);
                Assert.Equal(new[] { "cam_20240501120000.jpg", "cam_20240501120500.jpg" }, Names(input));
                Assert.False(input.WellOrdered);
            }
        }

        [Fact]
        public void RootFolderIsItsOwnParent()
        {
            var input = new InputOptions();
            input.InputFolderPath = "/";
            // The parent of the root is given as the root itself, not as an empty string.
            Assert.Equal("/", input.InputFolderParent);
        }

        [Fact]
        public void RolloverOfTheCounterIsResorted()
        {
            using (var folder = new TestFolder())
            {
                foreach (var n in new[] { "DSC000.jpg", "DSC001.jpg", "DSC998.jpg", "DSC999.jpg" })
                    folder.Write(n);
                // With both 998/999 and 000/001 present, the expected order treats the counter as
                // having wrapped past 999, so 998 and 999 come first.
                Assert.Equal(new[] { "DSC998.jpg", "DSC999.jpg", "DSC000.jpg", "DSC001.jpg" }, Names(Scan(folder)));
            }
        }

        [Fact]
        public void DateWrittenOrderFollowsTheWriteTimes()
        {
            using (var folder = new TestFolder())
            {
                var start = new DateTime(2020, 5, 1, 12, 0, 0);
                File.SetLastWriteTime(folder.Write("a.jpg"), start.AddMinutes(2));
                File.SetLastWriteTime(folder.Write("b.jpg"), start);
                File.SetLastWriteTime(folder.Write("c.jpg"), start.AddMinutes(1));
                // Write times of 12:02, 12:00 and 12:01 put b first and a last, whatever the
                // names.
                Assert.Equal(new[] { "b.jpg", "c.jpg", "a.jpg" }, Names(Scan(folder, "Date Written")));
            }
        }

        [Fact]
        public void MostPrevalentTypeIsChosenWhenTheCurrentTypeMatchesNothing()
        {
            using (var folder = new TestFolder())
            {
                // Only extensions matter here: three .webp, two .png and one .txt, all empty
                // files, and the starting type matches none of them.
                foreach (var n in new[] { "a.webp", "b.webp", "c.webp", "d.png", "e.png", "f.txt" })
                    File.WriteAllText(Path.Combine(folder.Path, n), "");
                var input = Scan(folder);
                Assert.Equal(0, input.NumberOfFiles);

                // The most common image extension wins and becomes the input type; .txt is not
                // offered as a type.
                Assert.Equal(".webp", input.SetMostPrevalentFileType(folder.Path, false));
                Assert.Equal(".webp", input.InputFileType);
                Assert.Contains(".webp", input.FileTypes);
                Assert.DoesNotContain(".txt", input.FileTypes);
                Assert.Equal(3, input.NumberOfFiles);
            }
        }

        [Fact]
        public void LogicalComparerOrdersNumbersByValueThenLeadingZerosFirst()
        {
            // Numbers compare by value, so 2 comes before 10. Equal values put more leading zeros
            // first. Letters compare without case, so IMG3 comes after img2.
            Assert.True(StringLogicalComparer.Compare("img2", "img10") < 0);
            Assert.True(StringLogicalComparer.Compare("007", "7") < 0);
            Assert.True(StringLogicalComparer.Compare("IMG3", "img2") > 0);
        }
    }
}
