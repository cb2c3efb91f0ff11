/*
 * Test helpers: a temporary folder that is removed after the test, with small frames written into
 * it, and a guard that puts back the program's settings folder (Opts and Stats XML) as it was.
 * The tests run one at a time, since Opts, Stats and OutputOptions share static state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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

    public sealed class AppDataGuard : IDisposable
    {
        readonly string folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FirstCutTimelapse");
        readonly bool existed;
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public AppDataGuard()
        {
            existed = Directory.Exists(folder);
            if (existed)
                foreach (string f in Directory.GetFiles(folder))
                    files[f] = File.ReadAllBytes(f);
        }

        public void Dispose()
        {
            if (!existed)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                return;
            }
            foreach (string f in Directory.GetFiles(folder))
                if (!files.ContainsKey(f))
                    File.Delete(f);
            foreach (var kv in files)
                File.WriteAllBytes(kv.Key, kv.Value);
        }
    }
}
