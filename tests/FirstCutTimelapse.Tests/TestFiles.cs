/*
 * Test helper: a temporary folder that is removed after the test, with small frames written into
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace FirstCutTimelapse.Tests
{
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; }

        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fct_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        /// <summary>Writes a uniform grey frame; .bmp is lossless, anything else is saved as JPEG.</summary>
        public string Write(string name, int grey = 128, int width = 16, int height = 12)
        {
            string file = System.IO.Path.Combine(Path, name);
            using (var bm = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bm))
                    g.Clear(Color.FromArgb(grey, grey, grey));
                bm.Save(file, name.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Jpeg);
            }
            return file;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
