/*
 * Tests of the brightness evening: what a Histogram measures from a bitmap or part of one, how
 * SourceImages.CalculateDesiredLuminance smooths the per-frame means into targets, and how
 * DeflickerBitmap scales pixels toward a target. Images are drawn in memory or written as .bmp
 * frames, so grey levels read back exactly.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using FirstCutTimelapse.Models;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class DeflickerTests
    {
        /// <summary>
        /// Counts all of each 10x10 bitmap, as the 50 pixels found at grey 100 in
        /// BlackPixelsAreLeftOutOfTheMean show, so it is read as fractions of the bitmap rather
        /// than pixels.
        /// </summary>
        static readonly RectangleF Whole = new RectangleF(0, 0, 1, 1);

        /// <summary>
        /// Columns 0 to 4 get grey left and columns 5 to 9 grey right, 50 pixels each.
        /// </summary>
        static Bitmap TwoTone(int left, int right)
        {
            var bm = new Bitmap(10, 10);
            using (var g = Graphics.FromImage(bm))
            {
                g.Clear(Color.FromArgb(left, left, left));
                g.FillRectangle(new SolidBrush(Color.FromArgb(right, right, right)), 5, 0, 5, 10);
            }
            return bm;
        }

        static Histogram Measure(Bitmap bm)
        {
            var h = new Histogram();
            h.CalculateImageHistogram(bm, Whole, false);
            return h;
        }

        // As ServiceOne measures each frame and ServiceTwo evens out its brightness.
        [Fact]
        public void FramesMoveTowardTheSmoothedBrightness()
        {
            using (var folder = new TestFolder())
            {
                // Alternating greys make flicker. The expected targets move a quarter of the way
                // from the previous target to each frame's mean with a window of 4: 100, then 100
                // + (160 - 100) / 4 = 115, then 115 + (100 - 115) / 4 = 111.25, then 111.25 + (160
                // - 111.25) / 4 = 123.4375.
                int[] greys = { 100, 160, 100, 160 };
                for (int i = 0; i < greys.Length; i++)
                    folder.Write("IMG_" + i.ToString("0000") + ".bmp", greys[i]);
                var input = new InputOptions();
                input.InputFileType = ".bmp";
                input.InputFileOrder = "Numerical";
                input.InputFolderPath = folder.Path;
                var frames = input.SourceImages.Frames.Cast<ImageInfo>().ToList();
                var bitmaps = new List<Bitmap>();
                foreach (var fr in frames)
                {
                    var bm = new Bitmap(input.SourceImages.Folder + Path.DirectorySeparatorChar + fr.FileName);
                    fr.Histogram = new Histogram(fr, bm);
                    bitmaps.Add(bm);
                }

                input.SourceImages.CalculateDesiredLuminance(4);

                Assert.Equal(new[] { 100, 115, 111.25, 123.4375 }, frames.Select(f => f.Histogram.desiredLuminance));
                for (int i = 0; i < frames.Count; i++)
                {
                    frames[i].Histogram.DeflickerBitmap(bitmaps[i], Whole, false);
                    // A fresh measurement of the changed bitmap must land within one grey level of
                    // that frame's target.
                    Assert.InRange(new Histogram(frames[i], bitmaps[i]).meanLuminance,
                        frames[i].Histogram.desiredLuminance - 1, frames[i].Histogram.desiredLuminance + 1);
                    bitmaps[i].Dispose();
                }
            }
        }

        [Fact]
        public void BlackPixelsAreLeftOutOfTheMean()
        {
            using (var bm = TwoTone(0, 100))
            {
                var h = Measure(bm);
                // Black pixels are not counted, so the mean is 100 rather than 50 and the zero bin
                // stays empty.
                Assert.Equal(100, h.meanLuminance);
                Assert.Equal(0UL, h.luminanceCount[0]);
                Assert.Equal(50UL, h.luminanceCount[100]);
            }
        }

        // As ServiceOne measures a fitted frame: only the fitted rectangle of the canvas counts.
        [Fact]
        public void PixelSubrectangleIsMeasuredAsAShareOfTheWholeBitmap()
        {
            using (var bm = new Bitmap(40, 10))
            {
                using (var g = Graphics.FromImage(bm))
                {
                    g.Clear(Color.FromArgb(60, 60, 60));
                    g.FillRectangle(new SolidBrush(Color.FromArgb(100, 100, 100)), 10, 0, 20, 10);
                    g.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), 30, 0, 10, 10);
                }
                // The 20x10 rectangle at x 10 covers exactly the grey-100 band, so the 60 and 200
                // bands on either side must not pull the mean away from 100.
                Assert.Equal(100, new Histogram(new ImageInfo(), bm, new Rectangle(10, 0, 20, 10)).meanLuminance);
            }
        }

        [Fact]
        public void DeflickerKeepsPixelsAtTheTargetAndClampsAt255()
        {
            using (var bm = TwoTone(100, 250))
            {
                var h = Measure(bm);
                Assert.Equal(175, h.meanLuminance);

                // With the target equal to the mean the pixels stay as they were. At 210 the scale
                // is 210 / 175 = 1.2, so 100 becomes 120, and 250 would become 300 but is clamped
                // to 255.
                h.desiredLuminance = 175;
                h.DeflickerBitmap(bm, Whole, false);
                Assert.Equal(100, bm.GetPixel(0, 0).R);
                Assert.Equal(250, bm.GetPixel(9, 9).G);

                h.desiredLuminance = 210;
                h.DeflickerBitmap(bm, Whole, false);
                Assert.Equal(120, bm.GetPixel(0, 0).B);
                Assert.Equal(255, bm.GetPixel(9, 9).R);
            }
        }

        [Fact]
        public void SmoothingOverOneFrameKeepsEachFramesOwnMean()
        {
            // With a window of 1 each target equals that frame's own mean, so smoothing changes
            // nothing.
            var images = new SourceImages("frames");
            foreach (var mean in new[] { 90.0, 150.0, 60.0 })
                images.Frames.Add(new ImageInfo { Histogram = new Histogram { meanLuminance = mean } });

            images.CalculateDesiredLuminance(1);

            Assert.Equal(new[] { 90.0, 150.0, 60.0 }, images.Frames.Cast<ImageInfo>().Select(f => f.Histogram.desiredLuminance));
        }
    }
}
