/*
 * Measures luminance and per-channel statistics of a 24-bit bitmap, and remaps its brightness so
 * the frame's mean luminance moves to a target. Static per-channel weight tables, built once, turn
 * each pixel into a 0–255 luminance index. CalculateImageHistogram fills the count arrays and sets
 * meanLuminance. DeflickerBitmap pairs that value with desiredLuminance, which this class only
 * reads, to build a 256-entry lookup table applied to every channel. The bitmap constructors first
 * shrink the image to at most 640 pixels wide, so the statistics describe a reduced copy.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;


namespace FirstCutTimelapse.Models
{
    public class Histogram
    {
        /// <summary>
        /// Index 0 always stays zero, because black pixels are not counted here.
        /// </summary>
        public ulong[] luminanceCount;
        public ulong[] redCount;
        public ulong[] greenCount;
        public ulong[] blueCount;
        /// <summary>
        /// Maps each 0–255 channel value to its output value; DeflickerBitmap applies the same
        /// table to red, green and blue.
        /// </summary>
        public ulong[] lut;

        /// <summary>
        /// Average luminance of the non-black pixels, or the weighted average when one is
        /// requested.
        /// </summary>
        public double meanLuminance;
        /// <summary>
        /// Not set anywhere in this class, and InitHistogramData does not reset it, so a
        /// recalculation keeps the target.
        /// </summary>
        public double desiredLuminance;
        public double maxValue;
        public double maxRed;
        public double maxBlue;
        public double maxGreen;
        public double maxLum;
        /// <summary>
        /// Holds the average absolute distance of non-black luminance values from the mean.
        /// </summary>
        public double stdDev;
        public RectangleF subRect;
        public bool useWeightedAverage;
        /// <summary>
        /// Counts every scanned pixel, black ones included, unlike luminanceCount.
        /// </summary>
        public ulong pixelCount;
        public ulong pixelRedClip;
        public ulong pixelGreenClip;
        public ulong pixelBlueClip;
        public float gamma = 1.0f;
        public ulong peakLuminance = 1; // Used to scale plot
        public ulong peakColorCount = 1; // Used to scale color plot

        /// <summary>
        /// Shared by all instances; the first constructor to run builds the static weight tables.
        /// </summary>
        public static bool initialized = false;

        /// <summary>
        /// Precomputes each channel's weighted contribution, so a pixel's luminance is three
        /// lookups and two additions. With 0.30/0.59/0.11, pixel (200,100,50) gives 60 + 59 + 5.5 =
        /// 124.5, plus 0.5 is 125.
        /// </summary>
        public static void BuildHistogramLookupTables()
        {
            {
                int i;
                double d;

                for (i = 0; i < 256; i++)
                {
                    d = i;
                    if (equalChannelWeights)
                    {
                        lumRed[i] = d * 0.3333;
                        lumGreen[i] = d * 0.3333;
                        lumBlue[i] = d * 0.3333;
                    }
                    else
                    {
                        lumRed[i] = d * 0.30;
                        lumGreen[i] = d * 0.59;
                        lumBlue[i] = d * 0.11;
                    }
                }
            }
            initialized = true;
        }

        public Histogram()
        {
            if (!initialized)
            {
                BuildHistogramLookupTables();
            }

            InitHistogramData();
        }

        /// <summary>
        /// Measures a downscaled copy; the caller keeps ownership of bm.
        /// </summary>
        public Histogram(ImageInfo fr, Bitmap bm)
        {
            if (!initialized)
            {
                BuildHistogramLookupTables();
            }

            InitHistogramData();
            Size newSize = new Size(bm.Width, bm.Height);
            // Halves both sides until the width is 640 or less. 4000×3000 becomes 2000×1500, then
            // 1000×750, then 500×375.
            while (newSize.Width > 640)
            {
                newSize.Width /= 2;
                newSize.Height /= 2;
            }
            using (Bitmap bmSmall = new Bitmap(bm, newSize))
            {
                CalculateImageHistogram(bmSmall, new RectangleF(0, 0, 1, 1), false);
            }
        }

        public Histogram(ImageInfo fr, Bitmap bm, Rectangle subRect)
        {
            if (!initialized)
            {
                BuildHistogramLookupTables();
            }

            InitHistogramData();
            Size newSize = new Size(bm.Width, bm.Height);
            // Builds a fractional rectangle from the pixel rectangle as shares of the bitmap. On an
            // 800×400 bitmap, X=100, Width=400, Y=50, Height=200 give (0.125, 0.125, 0.5, 0.5).
            RectangleF rect2 = new RectangleF((float)subRect.X / (float)bm.Width, 
                                              (float)subRect.Y/(float)bm.Height, 
                                              (float)subRect.Width / (float)bm.Width, 
                                              (float)subRect.Height / (float)bm.Height);
            while (newSize.Width > 640)
            {
                newSize.Width /= 2;
                newSize.Height /= 2;
            }
            using (Bitmap bmSmall = new Bitmap(bm, newSize))
            {
                CalculateImageHistogram(bmSmall, rect2, false);
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the count arrays and lut with the
        /// original until InitHistogramData gives one of them new arrays.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #region Histogram Calculation and Deflickering

        /// <summary>
        /// Allocates new arrays instead of clearing the old ones, so any clone made earlier keeps
        /// its own data.
        /// </summary>
        public void InitHistogramData()
        {
            luminanceCount = new ulong[256]; // Array for 0..255
            redCount = new ulong[256]; // Array for 0..255
            greenCount = new ulong[256]; // Array for 0..255
            blueCount = new ulong[256]; // Array for 0..255
            meanLuminance = 0;
            peakColorCount = 1;
            peakLuminance = 1;
            maxValue = 0;
            maxRed = 0;
            maxGreen = 0;
            maxBlue = 0;
            maxLum = 0;
            stdDev = 0;
            subRect = new Rectangle();
            useWeightedAverage = false;
            lut = new ulong[256];
            gamma = 1.0f;
        }

        /// <summary>
        /// Turns a fractional rectangle into pixels. A null bitmap gives an empty rectangle. An
        /// empty rectangle, or one with any coordinate above 1, gives the whole bitmap. Otherwise
        /// each fraction is scaled by the bitmap size and truncated.
        /// </summary>
        public static Rectangle PixelRect(Bitmap bm, RectangleF subRectF)
        {
            Rectangle returnRect;

            if (bm == null)
            {
                returnRect = new Rectangle(0, 0, 0, 0);
            }
            else
            {
                if (subRectF.IsEmpty)
                {
                    returnRect = new Rectangle(0, 0, bm.Width, bm.Height);
                }
                else
                {
                    if (subRectF.Width>1 || subRectF.Height>1 || subRectF.Top > 1 || subRectF.Bottom > 1 || 
                        subRectF.Left >1 || subRectF.Right > 1)
                    {
                        returnRect = new Rectangle(0, 0, bm.Width, bm.Height);
                    }
                    else
                    {
                        float rectWidth = (float)bm.Width * subRectF.Width;
                        float rectHeight = (float)bm.Height * subRectF.Height;
                        float rectX = (float)bm.Width * subRectF.Left;
                        float rectY = (float)bm.Height * subRectF.Top;
                        // For a 1000×800 bitmap and (0.25, 0.5, 0.5, 0.5) the result is X=250,
                        // Y=400, width 500, height 400.
                        returnRect = new Rectangle((int)rectX, (int)rectY, (int)rectWidth, (int)rectHeight);
                    }
                }
            }

            return returnRect;
        }

        /// <summary>
        /// Fills all counts and maxima for the pixels inside subRectF, then derives the mean and
        /// the deviation. Each call starts from fresh arrays, so the results never add up across
        /// calls.
        /// </summary>
        public unsafe void CalculateImageHistogram(Bitmap bm, RectangleF subRectF, Boolean useWeightedAverage)
        {
            Rectangle PixelRectangle = PixelRect(bm, subRectF);

            maxValue = 0;
            maxRed = 0;
            maxGreen = 0;
            maxBlue = 0;
            maxLum = 0;

            if (bm != null)
            {
                // Lock the bitmap in memory to use the unsafe pointer technique
                Rectangle rect = new Rectangle(0, 0, bm.Width, bm.Height);
                // Requesting Format24bppRgb gives 3 bytes per pixel whatever the source format.
                // The whole bitmap is locked, but only PixelRectangle is scanned.
                BitmapData bmData = bm.LockBits(rect, ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);

                ulong pixelValue;
                ulong sRed, sGreen, sBlue;
                int i;
                double weightedTotal, weightTotal, weightedValue;
                ulong totalCount = 0;
                ulong totalLumWeight = 0;

                InitHistogramData();

                totalLumWeight = 0;
                totalCount = 0;
                for (i = 0; i < 256; i++)
                {
                    redCount[i] = 0;
                    greenCount[i] = 0;
                    blueCount[i] = 0;
                    luminanceCount[i] = 0;
                }
                peakLuminance = 1;
                peakColorCount = 1;
                weightedTotal = 0;
                weightTotal = 0;
                weightedValue = 0;


                pixelCount = 0;
                pixelRedClip = 0;
                pixelGreenClip = 0;
                pixelBlueClip = 0;
                // Get the address of the first line.
                byte* lineStart = (byte*)bmData.Scan0.ToPointer();
                for (int y = PixelRectangle.Top; y < PixelRectangle.Bottom; y++)
                {
                    // Stride is the row length in bytes including padding, so a pixel's offset is
                    // y×Stride + x×3. The 64-bit arithmetic keeps this from overflowing on very
                    // large images.
                    pixelValue = (ulong)(y) * (ulong)bmData.Stride; // Need the 64bit bit shift for large images like flickr NASA
                    pixelValue += (ulong)(PixelRectangle.Left) * (ulong)(3);

                    for (int x = PixelRectangle.Left; x < PixelRectangle.Right; x++)
                    {
                        // In memory, 24bpp pixels are stored blue, green, red.
                        sBlue = (ulong)lineStart[pixelValue++] & 255;
                        sGreen = (ulong)lineStart[pixelValue++] & 255;
                        sRed = (ulong)lineStart[pixelValue++] & 255;

                        double dp;
                        {
                            if (initialized)
                            {
                                // The tables are used once built; otherwise the same weights are
                                // computed inline. The added 0.5 makes the later cast round rather
                                // than truncate.
                                dp = (lumRed[sRed] + lumGreen[sGreen] + lumBlue[sBlue]) + 0.5;
                            }
                            else
                            {
                                dp = sRed * 0.30 + sGreen * 0.59 + sBlue * 0.11 + 0.5;
                            }
                        }
                        // Running maxima are clamped to 255, the largest byte value.
                        maxValue = Math.Min( Math.Max(maxValue, Math.Max(sRed, Math.Max(sGreen, sBlue))), 255.0);
                        maxRed = Math.Min(Math.Max(maxRed, sRed), 255.0);
                        maxGreen = Math.Min(Math.Max(maxGreen, sGreen), 255.0);
                        maxBlue = Math.Min(Math.Max(maxBlue, sBlue), 255.0);
                        maxLum = Math.Min(Math.Max(maxLum, dp), 255.0);
                        i = (int)(dp);
                        i &= 255;

                        if (i > 255)
                            i = 255;
                        if (i < 0)
                            i = 0;
                        // Black is left out of luminanceCount and totalCount. It still adds 0 to
                        // totalLumWeight, so the mean covers only non-black pixels: luminances
                        // 100, 200 and 0 give 300 / 2 = 150.
                        if (i != 0)
                        {
                            luminanceCount[i]++;
                            totalCount++;
                        }
                        if (luminanceCount[i] > peakLuminance)
                        {
                            peakLuminance = luminanceCount[i];
                        }
                        totalLumWeight += (uint)i;
                        // Zero channel values are not counted in the colour histograms, which
                        // matches the luminance handling of black.
                        if (sRed > 0)
                        {
                            redCount[sRed]++;
                        }
                        if (sGreen > 0)
                        {
                            greenCount[sGreen]++;
                        }
                        if (sBlue > 0)
                        {
                            blueCount[sBlue]++;
                        }
                        if (redCount[sRed] > peakColorCount)
                        {
                            peakColorCount = redCount[sRed];
                        }
                        if (greenCount[sGreen] > peakColorCount)
                        {
                            peakColorCount = greenCount[sGreen];
                        }
                        if (blueCount[sBlue] > peakColorCount)
                        {
                            peakColorCount = blueCount[sBlue];
                        }
                        // A weighted mean, Σi² / Σi, that favours bright pixels. Luminances 100
                        // and 200 give 50000 / 300 ≈ 166.7 instead of 150.
                        if (useWeightedAverage)
                        {
                            weightedTotal += i * i;
                            weightTotal += i;
                        }

                        pixelCount++;
                        // Counts channels at full scale, that is, clipped highlights.
                        if (sRed == 255)
                        {
                            pixelRedClip++;
                        }
                        if (sGreen == 255)
                        {
                            pixelGreenClip++;
                        }
                        if (sBlue == 255)
                        {
                            pixelBlueClip++;
                        }
                    }
                }
                bm.UnlockBits(bmData);

                // The weighted mean is used only when it was requested and some pixel had nonzero
                // luminance. Otherwise the plain non-black average is used, and an all-black area
                // gives 0.
                if (useWeightedAverage && weightTotal > 0)
                {
                    weightedValue = weightedTotal / weightTotal;
                    meanLuminance = weightedValue;
                }
                else
                {
                    if (totalCount > 0)
                    {
                        meanLuminance = (double)totalLumWeight / (double)totalCount;
                    }
                    else
                    {
                        meanLuminance = 0;
                    }
                }

                // stdDeviation
                stdDev = 0;
                double tempStdDev;
                // Sums count × |i − mean| over all bins and divides by the non-black count. Values
                // 100 and 200 with mean 150 give (50 + 50) / 2 = 50.
                if (totalCount > 0)
                {
                    for (i = 0; i < 256; i++)
                    {
                        tempStdDev = luminanceCount[i] * Math.Abs(i - meanLuminance);
                        stdDev += tempStdDev;
                    }
                    stdDev /= totalCount;
                }
            }
        }

        /// <summary>
        /// Builds a linear table that scales every channel value by Desired/Input, rounded and
        /// clamped to 0–255. It returns false, leaving lut as it was, when the input mean is not
        /// positive or already equals the target.
        /// </summary>
        private bool BuildLookupTable(double InputLuminance, double DesiredLuminance)
        {
            double ratio = 1;
            gamma = 1;
            float fratio = 1;
            bool flgpastThresh = false;
            int threshUse = (int)(ratio * 255.0 / 100.0);
            double lastValue = 0;
            double d = 0;

            if (InputLuminance > 0 && DesiredLuminance != InputLuminance)
            {
                fratio = (float)DesiredLuminance / (float)InputLuminance;

                for (int i = 0; i <= 255; i++)
                {
                    if (!flgpastThresh || i <= threshUse)
                    {
                        d = i * fratio;
                        lastValue = d;
                    }
                    else
                    {
                        d = lastValue + (i - threshUse) * (255.5 - lastValue) / (255 - threshUse);
                    }
                    // Rounds and clamps each entry. With mean 100 and target 120 the ratio is 1.2:
                    // value 200 maps to 240, and value 220 gives 264, clamped to 255.
                    int j = (int)(d + 0.5);
                    if (j < 0)
                    {
                        j = 0;
                    }
                    else
                    {
                        if (j > 255)
                        {
                            j = 255;
                        }
                    }
                    lut[i] = (uint)(j);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a power curve instead of a straight scale. gamma is chosen so that the input mean
        /// maps exactly to the target: (in/255)^(1/gamma) = des/255. It has the same false return
        /// as the linear version.
        /// </summary>
        public bool BuildLookupTableGamma(double InputLuminance, double DesiredLuminance)
        {
            double ratio = 1;
            gamma = 1;
            float fratio = 1;
            int lutValue;
            int threshUse = (int)(ratio * 255.0 / 100.0);

            if (InputLuminance > 0 && DesiredLuminance != InputLuminance)
            {
                fratio = (float)DesiredLuminance / (float)InputLuminance;

                float actualInputLuminance = (float)InputLuminance;
                float desiredOutputLuminance = (float)DesiredLuminance;

                // Both logs are negative for luminances below 255. For input 64 and target 128
                // they are about −1.99 and −0.99, which gives gamma ≈ 2.0.
                float inputLog = (float)Math.Log(actualInputLuminance / 255f, 2.0);
                float desiredLog = (float)Math.Log(desiredOutputLuminance / 255f, 2.0);

                gamma = inputLog / desiredLog;
                float inverseGamma = 1f / gamma;

                for (int i = 0; i <= 255; i++)
                {
                    try
                    {
                        // With gamma ≈ 2.0, value 64 maps to (64/255)^0.5 × 255 ≈ 128, so the mean
                        // lands on the target.
                        lutValue = (int)(Math.Pow((double)i / 255.0, inverseGamma) * 255.0 + 0.5);
                        if (lutValue < 0)
                        {
                            lutValue = 0;
                        }
                        else
                        {
                            if (lutValue > 255)
                            {
                                lutValue = 255;
                            }
                        }
                        lut[i] = (ulong)lutValue;
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read only when BuildHistogramLookupTables runs, so changing it afterwards affects
        /// nothing until the tables are rebuilt.
        /// </summary>
        public static bool equalChannelWeights = false;
        public static double[]  lumRed = new double[256];
        public static double[]  lumGreen = new double[256];
        public static double[]  lumBlue = new double[256];

        /// <summary>
        /// Builds a lookup table from this histogram's meanLuminance and desiredLuminance, then
        /// rewrites every pixel of bm in place. The caller keeps ownership of bm and saves it
        /// afterwards.
        /// </summary>
        public unsafe void DeflickerBitmap(Bitmap bm, RectangleF sRectF, Boolean useWeightedAverage)
        {
            ulong lx;
            bool aborted = false;
            bool testFunction = true;
            Rectangle PixelRectangle = PixelRect(bm, sRectF);

            if (bm != null)
            {

                // Lock the bitmap in memory to use the unsafe pointer technique
                Rectangle rect = new Rectangle(0, 0, bm.Width, bm.Height);

                BitmapData bmData = bm.LockBits(
                    new Rectangle(0, 0, bm.Width, bm.Height),
                    ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

                ulong sRed, sGreen, sBlue;
                double tempDouble = 0;
                bool goodLut;
                // With aborted false as set above, the linear table from BuildLookupTable is the
                // one built.
                if (aborted)
                {
                    goodLut = BuildLookupTableGamma(meanLuminance, desiredLuminance);
                }
                else
                {
                    goodLut = BuildLookupTable(meanLuminance, desiredLuminance);
                }

                // Get the address of the first line.
                byte* lineStart = (byte*)bmData.Scan0.ToPointer();
                // Loops over the full bitmap, so every pixel is rewritten.
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    lx = (ulong)(y) * (ulong)bmData.Stride; // Need the 64bit bit shift for large images like flickr NASA
                    lx += (ulong)(rect.Left) * (ulong)(3);
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        ulong oldLX = lx;
                        sBlue = (ulong)lineStart[lx++] & 255;
                        sGreen = (ulong)lineStart[lx++] & 255;
                        sRed = (ulong)lineStart[lx++] & 255;

                        // When no table was built, because the mean is zero or already at target,
                        // each pixel is written back unchanged.
                        if (goodLut)
                        {
                            // The same table is applied to each channel, so with ratio 1.2 the
                            // pixel (100, 150, 200) becomes (120, 180, 240).
                            if (testFunction)
                            {
                                // Apply the lookup table
                                sBlue = lut[sBlue] & 255;
                                sGreen = lut[sGreen] & 255;
                                sRed = lut[sRed] & 255;
                            }
                            else
                            {
                                tempDouble = desiredLuminance / meanLuminance; // calculated for the file at hand

                                float fR = (float)sRed, fG = (float)sGreen, fB = (float)sBlue;
                                if (gamma >= 0.01)
                                {
                                    double tgrgamma = 1.0 / gamma;
                                    double fXb, fXg, fXr;
                                    fXr = (double)sRed / 255.0;
                                    fXg = (double)sGreen / 255.0;
                                    fXb = (double)sBlue / 255.0;

                                    fR = (float)(Math.Pow(fXr, tgrgamma) * 255.0);
                                    fG = (float)(Math.Pow(fXg, tgrgamma) * 255.0);
                                    fB = (float)(Math.Pow(fXb, tgrgamma) * 255.0);
                                }
                                else
                                {
                                    fR = (float)tempDouble * fR;
                                    fG = (float)tempDouble * fG;
                                    fB = (float)tempDouble * fB;
                                }
                                if (fR > 255.0)
                                {
                                    fR = 255.0F;
                                }
                                if (fG > 255.0)
                                {
                                    fG = 255f;
                                }
                                if (fB > 255.0)
                                {
                                    fB = 255.0F;
                                }
                                sRed = ((ulong)(fR + 0.0)) & 255;
                                sGreen = ((ulong)(fG + 0.0)) & 255;
                                sBlue = ((ulong)(fB + 0.0)) & 255;
                            }
                        }
                        // Rewinds to the start of the pixel so the new values overwrite the ones
                        // just read.
                        lx = oldLX;
                        lineStart[lx++] = (byte)(sBlue & 255);
                        lineStart[lx++] = (byte)(sGreen & 255);
                        lineStart[lx++] = (byte)(sRed & 255);
                    }
                }
                // Unlocking copies the changed pixels back into the bitmap.
                bm.UnlockBits(bmData);
            }
        }
        #endregion
    }
}
