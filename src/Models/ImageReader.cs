/*
 * Loads image files into System.Drawing bitmaps while guarding against decodes that fail under low
 * memory. Common formats open directly at full size. Other formats decode through WPF at a reduced
 * width, are retried after forced collections when the result comes back empty, and then become a
 * Bitmap by way of an in-memory BMP. MakeBitmapImage converts the other way, for display.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;

using System.Drawing;
using System.Drawing.Imaging;
using System.Media;
using System.Windows.Controls;
using System.Windows.Media;

using System.Threading;

namespace FirstCutTimelapse.Models
{
	public class ImageReader
	{
		// for testing, show sounds when files cannot be read
		public static bool MemoryAlertSound = false;

		/// <summary>
		/// Count the reads in ReadBitmapWIC that needed a first, second or third retry; only
		/// ResetLowMemoryCounts clears them.
		/// </summary>
		public static int LowMemory1 = 0;
		public static int LowMemory2 = 0;
		public static int LowMemory3 = 0;

		public static void ResetLowMemoryCounts()
		{
			LowMemory1 = 0;
			LowMemory2 = 0;
			LowMemory3 = 0;
		}
		public static BitmapImage MakeBitmapImage(Bitmap bitmap)
		{
			// https://social.msdn.microsoft.com/Forums/vstudio/en-US/b2f79db0-251b-4cc8-8776-8424650997ed/convert-system-drawingbitmap-to-system-windowsmediaimagingbitmap?forum=wpf
			// https://stackoverflow.com/questions/11701957/converting-from-bitmap-to-bitmapimage
			var bitmapImage = new BitmapImage();
			using (new Bitmap(bitmap))
			{
				try
				{
					using (var memory = new MemoryStream())
					{
							bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
						// Rewinding is needed because BitmapImage reads from the stream's current
						// position, and OnLoad decodes everything during EndInit so the stream can
						// be disposed afterwards. Any failure is swallowed, and the BitmapImage is
						// returned as it stands.
						memory.Position = 0;

						bitmapImage.BeginInit();
						bitmapImage.StreamSource = memory;
						bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
						bitmapImage.EndInit();
						bitmapImage.Freeze();
					}
				}
				catch (Exception)
				{
				}
			}
			return bitmapImage;
		}
		public static BitmapImage ReadBitmapImageFromStream(string fileName, int width)
		{
			var bitmap = new BitmapImage();
			using (Stream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				long fsLength = fs.Length;
				// Estimated unmanaged cost is the file size plus a 32-bit square of the target
				// width; for example, width 1920 adds 1920*1920*4 = 14,745,600 bytes. Removing it
				// in finally keeps the pressure balanced even when decoding fails.
				long tentativeLength = fsLength + (width * width * 4);
				GC.AddMemoryPressure(tentativeLength);
				try
				{
					bitmap.BeginInit();
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.StreamSource = fs;
					// The height follows the aspect ratio, so a large photo is never held at full
					// size.
					bitmap.DecodePixelWidth = width;
					bitmap.EndInit();
				}
				catch
				{
				}
				finally
				{
					GC.RemoveMemoryPressure(tentativeLength);
				}
			}
			return bitmap.Clone();
		}
		public static Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
		{
			// https://code.msdn.microsoft.com/How-to-use-and-convert-582f1ecd
			using (var outStream = new MemoryStream())
			{
				try
				{
					// A first failure forces a full collection and tries once more; a second
					// failure is rethrown. GDI+ reads a stream-built bitmap lazily, so a copy that
					// owns its pixels is returned before the stream is disposed.
					BitmapEncoder enc = new BmpBitmapEncoder();
					enc.Frames.Add(BitmapFrame.Create(bitmapImage));
					enc.Save(outStream);
					using (Bitmap fromStream = new Bitmap(outStream))
						return new Bitmap(fromStream);
				}
				catch (Exception)
				{
					try
					{
						if (MemoryAlertSound)
							SystemSounds.Beep.Play();
						System.GC.Collect();
						System.GC.WaitForPendingFinalizers();

						// The retry starts from an empty stream, not after the first attempt's bytes.
						outStream.SetLength(0);
						BitmapEncoder enc = new BmpBitmapEncoder();
						enc.Frames.Add(BitmapFrame.Create(bitmapImage));
						enc.Save(outStream);
						using (Bitmap fromStream = new Bitmap(outStream))
							return new Bitmap(fromStream);
					}
					catch(Exception)
					{
						throw;
					}
				}

			}

		}
		public static Bitmap ReadBitmapWIC(string fileName, int width)
		{
			// https://stackoverflow.com/questions/2142320/size-of-bitmapimage-is-huge

			string suffix = fileName.ToLower();

			// For these extensions the width is ignored and the whole image loads at native size.
			if(suffix.EndsWith(".jpg") || suffix.EndsWith(".jpeg") || suffix.EndsWith(".bmp") ||
				suffix.EndsWith(".gif") || suffix.EndsWith(".png") || suffix.EndsWith(".tif") )
			{
				// load with the drawing library
				return new Bitmap(fileName);
			}

			try
			{
				BitmapImage bitmapImage;

				try
				{
					bitmapImage = ReadBitmapImageFromStream(fileName, width);

					// A width or height of 1 or less counts as a failed read. Each retry forces a
					// collection, waits for finalizers and pauses 50 ms, for at most four reads in
					// all, and the last result is used whatever it is.
					if ((bitmapImage.Width <= 1) || (bitmapImage.Height <= 1))
					{
						Interlocked.Increment(ref LowMemory1);
						if (MemoryAlertSound)
							SystemSounds.Asterisk.Play();
						System.GC.Collect();
						System.GC.WaitForPendingFinalizers();
						Thread.Sleep(50);
						bitmapImage = ReadBitmapImageFromStream(fileName, width);
						if ((bitmapImage.Width <= 1) || (bitmapImage.Height <= 1))
						{
							Interlocked.Increment(ref LowMemory2);
							if (MemoryAlertSound)
								SystemSounds.Asterisk.Play();
							System.GC.Collect();
							System.GC.WaitForPendingFinalizers();
							Thread.Sleep(50);
							bitmapImage = ReadBitmapImageFromStream(fileName, width);
							if ((bitmapImage.Width <= 1) || (bitmapImage.Height <= 1))
							{
								Interlocked.Increment(ref LowMemory3);
								if (MemoryAlertSound)
									SystemSounds.Exclamation.Play();
								System.GC.Collect();
								System.GC.WaitForPendingFinalizers();
								Thread.Sleep(50);
								bitmapImage = ReadBitmapImageFromStream(fileName, width);
							}
						}
					}
				}
				catch (Exception)
				{
					// An exception on the first read starts the same retry chain, and exceptions
					// raised during these retries reach the caller.
					Interlocked.Increment(ref LowMemory1);
					if (MemoryAlertSound)
						SystemSounds.Beep.Play();
					System.GC.Collect();
					System.GC.WaitForPendingFinalizers();
					bitmapImage = ReadBitmapImageFromStream(fileName, width);

					if ((bitmapImage.Width <= 1) || (bitmapImage.Height <= 1))
					{
						Interlocked.Increment(ref LowMemory2);
						if (MemoryAlertSound)
							SystemSounds.Asterisk.Play();
						System.GC.Collect();
						System.GC.WaitForPendingFinalizers();
						Thread.Sleep(50);
						bitmapImage = ReadBitmapImageFromStream(fileName, width);
						if ((bitmapImage.Width <= 1) || (bitmapImage.Height <= 1))
						{
							Interlocked.Increment(ref LowMemory3);
							if (MemoryAlertSound)
								SystemSounds.Exclamation.Play();
							System.GC.Collect();
							System.GC.WaitForPendingFinalizers();
							Thread.Sleep(50);
							bitmapImage = ReadBitmapImageFromStream(fileName, width);
						}
					}
				}

				bitmapImage.Freeze();

				return BitmapImage2Bitmap(bitmapImage);
			}
			catch (Exception)
			{
				throw;
			}

		}

		public static int NumRetries = 3;
	}
}
