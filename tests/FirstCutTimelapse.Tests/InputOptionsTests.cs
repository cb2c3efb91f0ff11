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
                folder.Write("notes.png");
                var input = new InputOptions();
                input.InputFileOrder = "Numerical";

                input.InputFolderPath = folder.Path;

                Assert.Equal(5, input.NumberOfFiles);
                Assert.Equal("Contains 5 .jpg files", input.FolderContents);
                Assert.Equal(new[] { "IMG_0008.jpg", "IMG_0009.jpg", "IMG_0010.jpg", "IMG_0011.jpg", "IMG_0012.jpg" }, Names(input));
                Assert.True(input.WellOrdered);
                Assert.Equal("IMG_%04d.jpg", input.Pattern);
                Assert.Equal(8, input.StartNumber);
            }
        }
    }
}
