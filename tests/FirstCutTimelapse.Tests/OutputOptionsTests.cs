/*
 * Tests of OutputOptions: how size and aspect ratio give the video width and height, which frame
 * rates are kept, and how the temporary file format follows its extension. They also check the
 * rectangles used to crop a source frame or fit it into the output frame.
 */
using System.Drawing;
using System.Drawing.Imaging;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class OutputOptionsTests
    {
        [Fact]
        public void SizeAspectAndFrameRateGiveTheVideoFormat()
        {
            var output = new OutputOptions();
            output.Size = "1920";
            output.AspectRatio = "4x3";
            output.FrameRate = "30";

            Assert.Equal(1920, output.Width);
            // 1920 wide at 4x3 gives 1920 * 3 / 4 = 1440; an unreadable rate falls back to 25.
            Assert.Equal(1440, output.Height);
            Assert.Equal("30", output.FrameRate);
            Assert.True(output.Changed);

            output.FrameRate = "fast";
            Assert.Equal("25", output.FrameRate);
        }

        [Fact]
        public void FrameRateIsChangedOnlyByADifferentRate()
        {
            var output = new OutputOptions();
            // 24 matches the starting rate, so setting it does not mark the options as changed.
            output.FrameRate = "24";
            Assert.False(output.Changed);
            output.FrameRate = "25";
            Assert.True(output.Changed);
        }

        [Fact]
        public void WatermarkFontIsKeptApartFromTheOverlayFont()
        {
            var output = new OutputOptions();
            output.FontNameOverlay = "Arial";
            output.FontNameWatermark = "Verdana";
            Assert.Equal("Arial", output.FontNameOverlay);
            Assert.Equal("Verdana", output.FontNameWatermark);
        }

        [Theory]
        [InlineData("120", "120")]
        [InlineData("121", "25")]
        [InlineData("0", "25")]
        [InlineData("1/9", "1/9")]
        [InlineData("1/10", "25")]
        [InlineData("2/3", "25")]
        public void FrameRateKeepsWholeNumbersUpTo120AndFractionsHalfToNinth(string given, string kept)
        {
            var output = new OutputOptions();
            output.FrameRate = given;
            Assert.Equal(kept, output.FrameRate);
        }

        [Fact]
        public void HeightRoundsDownToEvenAndAnUnknownAspectFallsBackToTheDefaultSize()
        {
            var output = new OutputOptions();
            output.Size = "1280";
            output.AspectRatio = "3x2";
            // 1280 * 2 / 3 = 853.3, rounded down to the even 852. 5x4 is not a known ratio, so the
            // height and the aspect helpers give 1600x1200 whatever size is asked.
            Assert.Equal(852, output.Height);

            output.AspectRatio = "5x4";
            Assert.Equal(1200, output.Height);
            Assert.Equal(1200, output.AspectHeight(500));
            Assert.Equal(1600, output.AspectWidth(500));
        }

        [Fact]
        public void TemporaryFileFormatFollowsTheExtensionAndFallsBackToBmp()
        {
            var output = new OutputOptions();
            output.TemporaryFileExtension = ".jpg";
            Assert.Equal(ImageFormat.Jpeg, output.TemporaryFileImageFormat());
            output.TemporaryFileExtension = ".png";
            Assert.Equal(ImageFormat.Png, output.TemporaryFileImageFormat());
            output.TemporaryFileExtension = ".JPG";
            // The extension match is case-sensitive: .JPG is not recognised and gives BMP.
            Assert.Equal(ImageFormat.Bmp, output.TemporaryFileImageFormat());
        }

        // How ServiceOne crops a source frame or fits it into the output frame.
        [Fact]
        public void FrameIsCroppedOrFittedToTheAspectRatio()
        {
            var output = new OutputOptions();
            output.AspectRatio = "4x3";
            // 4000x2000 at 4x3 keeps the full height, with width 2000 * 4 / 3 = 2666 centred at
            // (4000 - 2666) / 2 = 667. 100x1000 keeps the full width, with height 75 rounded to
            // the even 74 at (1000 - 74) / 2 = 463.
            Assert.Equal(new Rectangle(667, 0, 2666, 2000), output.CroppedRect(4000, 2000));
            Assert.Equal(new Rectangle(0, 463, 100, 74), output.CroppedRect(100, 1000));

            output.AspectRatio = "16x9";
            output.Size = "1280";
            // Fitted into 1280x720, 3000x1000 scales to 1280x426 at y (720 - 426) / 2 = 147, a
            // square becomes 720x720 at x 280, and 1920x1080 fills the frame.
            Assert.Equal(new Rectangle(0, 147, 1280, 426), output.FittedRect(3000, 1000));
            Assert.Equal(new Rectangle(280, 0, 720, 720), output.FittedRect(1000, 1000));
            Assert.Equal(new Rectangle(0, 0, 1280, 720), output.FittedRect(1920, 1080));
        }
    }
}
