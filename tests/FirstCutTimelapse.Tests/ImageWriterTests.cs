/*
 * Tests that ImageWriter.CalculateFontSize sizes the overlay and watermark fonts from the crop
 * height and stores them in static properties. A 10-pixel crop gives the floor of 11 for both
 * fonts; from 600 to 1200 pixels the overlay font grows, and the watermark font stays larger than
 * the overlay font.
 */
using System.Drawing;
using FirstCutTimelapse.Models;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class ImageWriterTests
    {
        [Fact]
        public void TallerCropGivesALargerOverlayFontNeverBelow11()
        {
            var output = new OutputOptions();
            using (var bm = new Bitmap(2000, 2000))
            {
                ImageWriter.CalculateFontSize(output, new Rectangle(0, 0, 2000, 10), bm);
                Assert.Equal(11, ImageWriter.OverlayFontSize);
                Assert.Equal(11, ImageWriter.WatermarkFontSize);

                ImageWriter.CalculateFontSize(output, new Rectangle(0, 0, 2000, 600), bm);
                float small = ImageWriter.OverlayFontSize;
                ImageWriter.CalculateFontSize(output, new Rectangle(0, 0, 2000, 1200), bm);
                Assert.True(small > 11);
                Assert.True(ImageWriter.OverlayFontSize > small);
                Assert.True(ImageWriter.WatermarkFontSize > ImageWriter.OverlayFontSize);
            }
        }
    }
}
