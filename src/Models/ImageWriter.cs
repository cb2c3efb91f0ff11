/*
 * Stamps text overlays on a finished frame and marks the crop area. CalculateFontSize grows two
 * font sizes until a sample string fills a set share of the crop height, and stores them in static
 * fields that OverlayBitmap reads straight after calling it, so the two must run in that order.
 * OverlayBitmap draws the folder name, file name, date and time in the four corners of either the
 * crop rectangle or the whole bitmap. It adds a shadowed watermark near the bottom, a trial notice
 * in the centre when no valid licence is recorded, and a translucent mask over the cropped-away
 * margins.
 */
using System.Windows;
using System.Drawing;
using System.Globalization;

namespace FirstCutTimelapse.Models
{
	public class ImageWriter
	{
		// get and set from otheres
		private static string _fontName;
		/// <summary>
		/// These sizes are static state: each OverlayBitmap call overwrites them before drawing, so
		/// values set from elsewhere last only until the next frame.
		/// </summary>
		private static float _overlayFontSize = 10;
		public static float OverlayFontSize
		{
			get
			{
				return _overlayFontSize;
			}
			set
			{
				_overlayFontSize = value;
			}
		}
		private static float _watermarkFontSize = 20;
		public static float WatermarkFontSize
		{
			get
			{
				return _watermarkFontSize;
			}
			set
			{
				_watermarkFontSize = value;
			}
		}
		public static string FontName
		{
			get
			{
				return _fontName;
			}
			set
			{
				_fontName = value;
			}
		}
		public static void CalculateFontSize(FirstCutTimelapse.Options.OutputOptions opts, Rectangle croppedRect, Bitmap bm)
		{
			using (var graphicsHandle = Graphics.FromImage(bm))
			{
				Font f;
				SizeF retVal = new SizeF(0, 0);
				float fontSize = 10;

				string sampleText = "this is a test";

				// The size grows from 11 points, one point per pass, and stops at the first size
				// whose sample text is as wide as the crop or as tall as the given percentage of
				// the crop height. For example, a 1080-pixel crop at 3 percent gives a limit near
				// 32 pixels, so the loop ends at the first size whose text measures at least that
				// tall. The body always runs once, so 11 is the smallest result.
				do
				{
					fontSize = fontSize + 1;
					f = new Font(opts.FontNameOverlay, fontSize);
					retVal = graphicsHandle.MeasureString(sampleText, f);
					f.Dispose();
				} while (retVal.Width < croppedRect.Width && retVal.Height < croppedRect.Height * opts.FontHeightPercentOverlay / 100);
				OverlayFontSize = fontSize;
				// Watermark
				retVal = new SizeF(0, 0);
				fontSize = 10;
				do
				{
					fontSize = fontSize + 1;
					// The watermark is measured in bold, the style OverlayBitmap draws it in.
					Font f2 = new Font(opts.FontNameWatermark, fontSize, System.Drawing.FontStyle.Bold);
					retVal = graphicsHandle.MeasureString(sampleText, f2);
					f2.Dispose();

				} while (retVal.Width < croppedRect.Width && retVal.Height < croppedRect.Height * opts.FontHeighPercentWatermark / 100);
				WatermarkFontSize = fontSize;
				// Only the overlay font name is stored; OverlayBitmap takes the watermark font
				// name from the options.
				FontName = opts.FontNameOverlay;
			}
		}
		public static void OverlayBitmap(MainModel mainModel, ImageInfo imageInfo, Bitmap bm, int notUsed)
		{
			FirstCutTimelapse.Options.OutputOptions outputOptions = mainModel.Opts.OutputOpts;
			Rectangle croppedRect = outputOptions.CroppedRect(bm.Width, bm.Height);
			// Overlay after alignment
			bool doCrop = mainModel.Opts.OutputOpts.CropImage;
			// https://stackoverflow.com/questions/9661689/finding-the-string-size-being-printed-on-bitmap-with-graphics-drawstring

			using (var g = Graphics.FromImage(bm))
			{

				// Sizes are recomputed for every frame from this bitmap and crop, which sets the
				// static fields read on the next two lines.
				CalculateFontSize(outputOptions, croppedRect, bm);
				Font fontDrawStringOverlay = new Font(_fontName, _overlayFontSize);
				Font fontDrawStringWatermark = new Font(outputOptions.FontNameWatermark, _watermarkFontSize, System.Drawing.FontStyle.Bold);

				string strImage = ".";
				SizeF retVal = new SizeF(0, 0);

				Rectangle r;

				// When cropping is on, labels sit at the corners of the crop so they survive in
				// the cropped video; otherwise they sit at the bitmap's corners. r is rebuilt
				// before each block because the watermark and trial blocks shift it.
				if (doCrop)
				{
					r = croppedRect;
				}
				else
				{
					r = new Rectangle(0, 0, bm.Width, bm.Height);
				}
				// draw a small dot in the upper left corner (for testing)
				strImage = ".";
				retVal = g.MeasureString(strImage, fontDrawStringOverlay);
				g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(0, 10, 10, 10)), new Rectangle(r.X, r.Y, (int)retVal.Width, (int)retVal.Height));
				// https://www.dotnetperls.com/colors
				g.DrawString(strImage, fontDrawStringOverlay, new SolidBrush(System.Drawing.Color.FromArgb(0, 255, 255, 255)), r.X, r.Y);
				///////////////////////////////////////////////////
				// draw the Folder Name in the upper left corner //
				///////////////////////////////////////////////////
				if (outputOptions.ShowFoldername)
				{
					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}

					strImage = mainModel.Opts.InputOpts.InputFolderDisplayName;
					retVal = g.MeasureString(strImage, fontDrawStringOverlay);
					// Each label gets a half-transparent dark box, exactly the measured text size,
					// behind opaque white text so it stays readable on bright and dark frames.
					g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(128, 10, 10, 10)), new Rectangle(r.X, r.Y, (int)retVal.Width, (int)retVal.Height));
					// https://www.dotnetperls.com/colors
					g.DrawString(strImage, fontDrawStringOverlay, new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)), r.X, r.Y);
				}
				////////////////////////////////////////////////////
				// draw the File Name in the upper right corner   //
				////////////////////////////////////////////////////
				if (outputOptions.ShowFilename)
				{
					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}
					strImage = imageInfo.FileName;
					retVal = g.MeasureString(strImage, fontDrawStringOverlay);
					// The file name is right-aligned: for example, r.X 100, width 1720 and text
					// 300 wide give a left edge at 100 + 1720 - 300 = 1520.
					g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(128, 10, 10, 10)), new Rectangle(r.X + r.Width - (int)retVal.Width, r.Y, (int)retVal.Width, (int)retVal.Height));
					// https://www.dotnetperls.com/colors
					g.DrawString(strImage, fontDrawStringOverlay, new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)), r.X + r.Width - (int)retVal.Width, r.Y);
				}
				////////////////////////////////////////////////////
				// draw the File Date in the lower left corner    //
				////////////////////////////////////////////////////
				if (outputOptions.ShowDate)
				{

					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}

					// A custom pattern is formatted with the chosen culture, while the default
					// pattern uses the thread's current culture. ShowDateWritten picks the
					// last-written time over the creation time, and the time block below follows
					// the same rules.
					if (outputOptions.UseCustomDateFormat)
					{
						if (outputOptions.ShowDateWritten)
						{
							strImage = imageInfo.WrittenDateTime.ToString(outputOptions.DatePattern, new CultureInfo(outputOptions.DateTimeCulture));
						}
						else
						{
							strImage = imageInfo.CreatedDateTime.ToString(outputOptions.DatePattern, new CultureInfo(outputOptions.DateTimeCulture));
						}
					}
					else
					{
						if (outputOptions.ShowDateWritten)
						{
							strImage = imageInfo.WrittenDateTime.ToString(outputOptions.DatePatternDefault);
						}
						else
						{
							strImage = imageInfo.CreatedDateTime.ToString(outputOptions.DatePatternDefault);
						}
					}

					retVal = g.MeasureString(strImage, fontDrawStringOverlay);
					// The date is bottom-aligned by subtracting the measured height from the lower
					// edge of r.
					g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(128, 10, 10, 10)), new Rectangle(r.X, r.Y + r.Height - (int)retVal.Height, (int)retVal.Width, (int)retVal.Height));
					g.DrawString(strImage, fontDrawStringOverlay, new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)), r.X, r.Y + r.Height - (int)retVal.Height);
				}
				////////////////////////////////////////////////////
				// draw the File Time in the lower right corner   //
				////////////////////////////////////////////////////
				if (outputOptions.ShowTime)
				{
					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}

					if (outputOptions.UseCustomDateFormat)
					{
						if (outputOptions.ShowDateWritten)
						{
							strImage = imageInfo.WrittenDateTime.ToString(outputOptions.TimePattern, new CultureInfo(outputOptions.DateTimeCulture));
						}
						else
						{
							strImage = imageInfo.CreatedDateTime.ToString(outputOptions.TimePattern, new CultureInfo(outputOptions.DateTimeCulture));
						}
					}
					else
					{
						if (outputOptions.ShowDateWritten)
						{
							strImage = imageInfo.WrittenDateTime.ToString(outputOptions.TimePatternDefault);
						}
						else
						{
							strImage = imageInfo.CreatedDateTime.ToString(outputOptions.TimePatternDefault);
						}
					}

					retVal = g.MeasureString(strImage, fontDrawStringOverlay);
					g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(128, 10, 10, 10)), new Rectangle(r.X + r.Width - (int)retVal.Width, r.Y + r.Height - (int)retVal.Height, (int)retVal.Width, (int)retVal.Height));
					g.DrawString(strImage, fontDrawStringOverlay, new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)), r.X + r.Width - (int)retVal.Width, r.Y + r.Height - (int)retVal.Height);
				}
				/////////////////////////////////////////////////////////////
				// draw the watermark near the lower center of each image  //
				/////////////////////////////////////////////////////////////
				if (outputOptions.ShowWatermark)
				{
					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}
					strImage = outputOptions.Watermark;
					retVal = g.MeasureString(strImage, fontDrawStringWatermark);
					// The watermark is centred horizontally, with the top of the text 1.5 text
					// heights above the lower edge, which leaves half a text height of margin
					// below it.
					r.X = r.X + (r.Width - (int)retVal.Width) / 2;
					r.Y = r.Y + r.Height - (int)(1.5 * retVal.Height);
					// adjust for text size
					// outline +/- 1 text size is enough
					int diff = (int)retVal.Height / 16;
					// A dark copy is drawn offset down and right by one sixteenth of the text
					// height, then a light copy at the true position, which gives an outline
					// effect; text 48 pixels tall gives a 3-pixel offset. Both copies use alpha
					// 64.
					r.X += diff;
					r.Y += diff;
					g.DrawString(strImage, fontDrawStringWatermark, new SolidBrush(System.Drawing.Color.FromArgb(64, 0, 0, 0)), r.X, r.Y);
					r.X -= diff;
					r.Y -= diff;
					g.DrawString(strImage, fontDrawStringWatermark, new SolidBrush(System.Drawing.Color.FromArgb(64, 255, 255, 255)), r.X, r.Y);
				}
				//////////////////////////////////////////////////////////////////////
				// draw the "Free Trial" near the center of each image //
				//////////////////////////////////////////////////////////////////////
				if (!mainModel.PerfStats.ValidProductLicense)
				{
					if (doCrop)
					{
						r = croppedRect;
					}
					else
					{
						r = new Rectangle(0, 0, bm.Width, bm.Height);
					}
					// The trial notice is drawn whenever the stored stats do not report a valid
					// product licence. It is centred both ways and uses the same outline offset at
					// the fainter alpha 32.
					strImage = "FirstCutTimelapse Free Trial";
					retVal = g.MeasureString(strImage, fontDrawStringWatermark);
					r.X = r.X + (r.Width - (int)retVal.Width) / 2;
					r.Y = r.Y + (r.Height - (int)retVal.Height) / 2;
					// adjust for text size
					// outline +/- 1 text size is enough
					int diff = (int)retVal.Height / 16;
					r.X += diff;
					r.Y += diff;
					g.DrawString(strImage, fontDrawStringWatermark, new SolidBrush(System.Drawing.Color.FromArgb(32, 0, 0, 0)), r.X, r.Y);
					r.X -= diff;
					r.Y -= diff;
					g.DrawString(strImage, fontDrawStringWatermark, new SolidBrush(System.Drawing.Color.FromArgb(32, 255, 255, 255)), r.X, r.Y);

				}
				//////////////////////////////////////////////////////////////////////
				// draw the mask over the image, show cropping regions //
				//////////////////////////////////////////////////////////////////////
				if (doCrop)
				{
					Rectangle rectangle1;
					Rectangle rectangle2;
					SolidBrush solidBrush = new SolidBrush(Color.FromArgb(128, 200, 0, 200));
					// The bottom band starts at the crop's lower edge and uses croppedRect.Y as
					// its height, and the right band likewise uses croppedRect.X. The translucent
					// magenta therefore matches the removed margins exactly when the crop is
					// centred.
					if (bm.Height > croppedRect.Height)
					{
						rectangle1 = new Rectangle(0, 0, bm.Width, croppedRect.Y);
						rectangle2 = new Rectangle(0, croppedRect.Y + croppedRect.Height, bm.Width, croppedRect.Y);
						g.FillRectangle(solidBrush, rectangle1);
						g.FillRectangle(solidBrush, rectangle2);
					}
					if (bm.Width > croppedRect.Width)
					{
						rectangle1 = new Rectangle(0, 0, croppedRect.X, bm.Height);
						rectangle2 = new Rectangle(croppedRect.X + croppedRect.Width, 0, croppedRect.X, bm.Height);
						g.FillRectangle(solidBrush, rectangle1);
						g.FillRectangle(solidBrush, rectangle2);
					}
				}
				fontDrawStringOverlay.Dispose();
				fontDrawStringWatermark.Dispose();
			}

		}
	}
}
