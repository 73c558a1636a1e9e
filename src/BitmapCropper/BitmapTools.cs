/*
 * Crops an image to the bounding box of pixels whose color lies outside a tolerance band around a
 * background color, then optionally pads the result with a background-colored margin. cropBitmap
 * copies the pixels once into a 24-bit byte array and scans it in four passes: left, bottom,
 * right, top. Each pass uses the bounds found by the passes before it to skip pixels already known
 * to lie inside the box. When verboseLevel is above 1, Progress and ClearLine rewrite a single
 * console line to show the pixel count and percent done.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace BitmapCropper
{
    internal class BitmapTools
    {
        /// <summary>
        /// Per-channel bounds of the background band; these are ints so that sums above 255 can be
        /// held before clamping.
        /// </summary>
        private struct RGBColor
        {
            public int red;
            public int green;
            public int blue;
        }

        /// <summary>
        /// Returns a new image, and the caller's image is not changed. If every pixel is
        /// background, the left pass finds nothing and the other passes skip their loops, so the
        /// result is the single bottom-right pixel.
        /// </summary>
        public Image cropBitmap(Image im, Color backgroundColor, int backgroundColorTolerance, int margin, int verboseLevel)
        {
            int maxY = im.Height - 1;
            int minY = maxY;

            int maxX = im.Width - 1;
            int minX = maxX;

            // Width of the progress text that ClearLine blanks out, sized to the digit count of
            // the pixel total. For example, 1000x1000 has 7 digits, giving 33.
            int lineLength = 26 + (im.Height * im.Width).ToString().Length;
            double visitedPixels = 0;

            Bitmap source = new Bitmap(im);
            bool exitLoop;
            // Percent of the image represented by one visited pixel. For example, a 100x50 image
            // gives 0.02 per pixel.
            double scale = (100.0 / ((double)im.Height * im.Width));

            RGBColor backgroundColorMax;
            RGBColor backgroundColorMin;

            // Inclusive band per channel. For example, R=250 with tolerance 10 gives a max of 255
            // after clamping and a min of 240.
            if ((backgroundColor.R + backgroundColorTolerance) > 255) backgroundColorMax.red = 255; else backgroundColorMax.red = backgroundColor.R + backgroundColorTolerance;
            if ((backgroundColor.R - backgroundColorTolerance) > 255) backgroundColorMin.red = 0; else backgroundColorMin.red = backgroundColor.R - backgroundColorTolerance;

            if ((backgroundColor.G + backgroundColorTolerance) > 255) backgroundColorMax.green = 255; else backgroundColorMax.green = backgroundColor.G + backgroundColorTolerance;
            if ((backgroundColor.G - backgroundColorTolerance) > 255) backgroundColorMin.green = 0; else backgroundColorMin.green = backgroundColor.G - backgroundColorTolerance;

            if ((backgroundColor.B + backgroundColorTolerance) > 255) backgroundColorMax.blue = 255; else backgroundColorMax.blue = backgroundColor.B + backgroundColorTolerance;
            if ((backgroundColor.B - backgroundColorTolerance) > 255) backgroundColorMin.blue = 0; else backgroundColorMin.blue = backgroundColor.B - backgroundColorTolerance;

            //LockBits to get the pixeldata
            int index;
            // Forcing 24bpp gives 3 bytes per pixel in blue, green, red order, which the index
            // arithmetic and the channel checks below depend on.
            PixelFormat format = PixelFormat.Format24bppRgb;
            Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
            BitmapData data = source.LockBits(rect, ImageLockMode.ReadWrite, format);
            // Rows may be padded, so offsets use the stride rather than width*3. Its sign is
            // checked again after the scans.
            int stride = Math.Abs(data.Stride);
            int total_bytes = stride * source.Height;
            int lineOffset;
            byte[] bitmap_bytes = new byte[total_bytes];

            // The scans read only this copy, so the bits can be unlocked right away.
            Marshal.Copy(data.Scan0, bitmap_bytes, 0, total_bytes);
            source.UnlockBits(data);

            if (verboseLevel > 1)
            {
                ClearLine(lineLength);
            }

            exitLoop = false;

            //Left
            for (int horiz = 0; horiz < im.Width; horiz++)
            {
                lineOffset = (3 * horiz);
                for (int vert = 0; vert < im.Height; vert++)
                {
                    visitedPixels++;
                    index = (vert * stride) + lineOffset;

                    if (bitmap_bytes[index] < backgroundColorMin.blue || bitmap_bytes[index] > backgroundColorMax.blue ||
                        bitmap_bytes[index + 1] < backgroundColorMin.green || bitmap_bytes[index + 1] > backgroundColorMax.green ||
                        bitmap_bytes[index + 2] < backgroundColorMin.red || bitmap_bytes[index + 2] > backgroundColorMax.red)
                    {
                        minX = horiz;
                        maxX = horiz;

                        minY = vert;
                        maxY = vert;

                        exitLoop = true;
                        break;
                    }

                }

                if (verboseLevel > 1)
                {
                    Progress(visitedPixels, visitedPixels * scale, "(left)");
                }

                if (exitLoop)
                {
                    break;
                }
            }

            if (verboseLevel > 1)
            {
                ClearLine(lineLength);
            }

            exitLoop = false;

            //Bottom
            for (int vert = im.Height - 1; vert > minY; vert--)
            {
                lineOffset = (vert * stride);
                for (int horiz = minX; horiz < im.Width; horiz++)
                {
                    visitedPixels++;

                    index = lineOffset + (3 * horiz);

                    if (bitmap_bytes[index] < backgroundColorMin.blue || bitmap_bytes[index] > backgroundColorMax.blue ||
                        bitmap_bytes[index + 1] < backgroundColorMin.green || bitmap_bytes[index + 1] > backgroundColorMax.green ||
                        bitmap_bytes[index + 2] < backgroundColorMin.red || bitmap_bytes[index + 2] > backgroundColorMax.red)
                    {
                        maxX = horiz;
                        maxY = vert;

                        exitLoop = true;
                        break;
                    }

                }

                if (verboseLevel > 1)
                {
                    Progress(visitedPixels, visitedPixels * scale, "(bottom)");
                }

                if (exitLoop)
                {
                    break;
                }
            }



            if (verboseLevel > 1)
            {
                ClearLine(lineLength);
            }

            //Right
            exitLoop = false;
            // Rescales the percentage against the area outside the box found so far.
            scale = (100.0 / (((double)im.Height * im.Width) - (maxX - minX) * (maxY - minY)));

            // Scans columns leftward from the right edge, stopping before maxX. Rows start at maxY
            // because rows below it were cleared by the bottom pass.
            for (int horiz = im.Width - 1; horiz > maxX; horiz--)
            {
                lineOffset = (3 * horiz);
                for (int vert = maxY; vert >= 0; vert--)
                {
                    visitedPixels++;

                    index = (vert * stride) + lineOffset;

                    if (bitmap_bytes[index] < backgroundColorMin.blue || bitmap_bytes[index] > backgroundColorMax.blue ||
                        bitmap_bytes[index + 1] < backgroundColorMin.green || bitmap_bytes[index + 1] > backgroundColorMax.green ||
                        bitmap_bytes[index + 2] < backgroundColorMin.red || bitmap_bytes[index + 2] > backgroundColorMax.red)
                    {
                        maxX = horiz;

                        exitLoop = true;
                        break;
                    }

                }

                if (verboseLevel > 1)
                {
                    Progress(visitedPixels, visitedPixels * scale, "(right)");
                }

                if (exitLoop)
                {
                    break;
                }
            }

            if (verboseLevel > 1)
            {
                ClearLine(lineLength);
            }

            //Top
            exitLoop = false;
            scale = (100.0 / (((double)im.Height * im.Width) - (maxX - minX) * (maxY - minY)));

            // Scans rows downward from the top, stopping before minY. Columns run from maxX down
            // toward minX. The first hit lowers minY.
            for (int vert = 0; vert < minY; vert++)
            {
                lineOffset = (vert * stride);
                for (int horiz = maxX; horiz > minX; horiz--)
                {
                    visitedPixels++;

                    index = lineOffset + (3 * horiz);

                    if (bitmap_bytes[index] < backgroundColorMin.blue || bitmap_bytes[index] > backgroundColorMax.blue ||
                        bitmap_bytes[index + 1] < backgroundColorMin.green || bitmap_bytes[index + 1] > backgroundColorMax.green ||
                        bitmap_bytes[index + 2] < backgroundColorMin.red || bitmap_bytes[index + 2] > backgroundColorMax.red)
                    {
                        minY = vert;

                        exitLoop = true;
                        break;
                    }

                }
                if (verboseLevel > 1)
                {
                    Progress(visitedPixels, visitedPixels * scale, "(top)");
                }

                if (exitLoop)
                {
                    break;
                }
            }

            // With a negative stride, the rows in memory run bottom-up, so the y bounds are
            // mirrored. For example, with height 10, minY 2 and maxY 5 become 4 and 7.
            if (data.Stride < 0)
            {
                int bottomUpMinY = source.Height - maxY - 1;
                maxY = source.Height - minY - 1;
                minY = bottomUpMinY;
            }

            if (verboseLevel > 1)
            {
                ClearLine(lineLength);
                Console.SetCursorPosition(0, Console.CursorTop);
                Console.WriteLine(" x1: {0}, y1: {1}, x2: {2}, y2: {3}", minX, minY, maxX, maxY);
            }

            // The bounds are inclusive, so 1 is added to each span.
            Rectangle section = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
            Bitmap cropped = source.Clone(section, source.PixelFormat);
            source.Dispose();
            if (margin == 0)
            {
                return cropped;
            }

            // Each side gains margin pixels. For example, a 100x40 crop with margin 5 gives
            // 110x50, and the crop is drawn at (5,5) over a background-filled canvas.
            var marImage = new Bitmap(maxX - minX + 1 + (margin * 2), maxY - minY + 1 + (margin * 2));

            Graphics g = Graphics.FromImage(marImage);
            g.Clear(backgroundColor);
            g.DrawImage(cropped, margin, margin);
            g.Dispose();
            cropped.Dispose();

            return marImage;
        }

        /// <summary>
        /// Writes from column 1 of the current console line, so each call overwrites the previous
        /// progress text in place.
        /// </summary>
        private void Progress(double pixels, double percent, string comment)
        {
            Console.SetCursorPosition(1, Console.CursorTop);
            Console.Write("Pixels: {0} [{1:N2}%] {2}", pixels, percent, comment);
        }

        /// <summary>
        /// Overwrites len characters from column 1 with spaces so that shorter progress text leaves
        /// no leftover characters.
        /// </summary>
        private void ClearLine(int len)
        {
            StringBuilder bld = new StringBuilder(len);

            for (int i = 0; i < len; i++)
            {
                bld.Append(" ");
            }

            Console.SetCursorPosition(1, Console.CursorTop);
            Console.Write(bld.ToString());
        }
    }
}
