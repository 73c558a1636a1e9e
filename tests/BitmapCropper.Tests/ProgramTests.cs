/*
 * Runs the built BitmapCropper.exe as a separate process and checks its exit codes, printed text
 * and the pictures it leaves behind. Draw creates each input in a temporary folder, Run starts the
 * program with that folder as working directory so bare file names resolve there, and SizeOf reads
 * results back. Each test instance gets its own folder, created in the constructor and deleted
 * with everything in it by Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace BitmapCropper.Tests
{
    /// <summary>
    /// Runs the built BitmapCropper.exe on pictures drawn in a temporary folder. Each picture is
    /// 40x30 with a 10x20 box at (10, 5).
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private static readonly Color Box = Color.FromArgb(0, 0, 255);
        /// <summary>
        /// A new Guid per instance keeps each test's folder apart from every other.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "BitmapCropperTests-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The box spans columns 10..19 and rows 5..24, and the speck at (2, 2) lies outside it, so
        /// a speck that does not count as background pulls the crop out to (2, 2).
        /// </summary>
        private string Draw(string name, Color background, Color speck)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Bitmap bmp = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(background);
                    g.FillRectangle(new SolidBrush(Box), 10, 5, 10, 20);
                }
                bmp.SetPixel(2, 2, speck);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private string Draw(string name)
        {
            // A white speck on white is invisible, so the crop is just the box.
            return Draw(name, Color.White, Color.White);
        }

        /// <summary>
        /// Returns the exit code as the program returned it, so -1 rather than 255. Mono splits the
        /// arguments as a shell does, so a backslash in them is written twice.
        /// </summary>
        private int Run(string arguments, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BitmapCropper.exe"), arguments);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // stall the child while the test waits on it.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return unchecked((sbyte)p.ExitCode);
            }
        }

        private int Run(string arguments)
        {
            string output;
            return Run(arguments, out output);
        }

        private static Size SizeOf(string path)
        {
            // Disposing the image releases the file, which stays open while an image loaded from
            // it lives, so a later run can overwrite it.
            using (Image img = Image.FromFile(path))
                return img.Size;
        }

        [Fact]
        public void Help()
        {
            string output;
            // With no arguments the banner and switch list come with -1; asking for help
            // explicitly returns -2 instead.
            Assert.Equal(-1, Run("", out output));
            Assert.Contains("BitmapCropper 1.0.0.0", output);
            Assert.Contains("Copyright", output);
            Assert.Contains("Company: VELVOTEC", output);
            Assert.Contains(" /if     Input-filename", output);

            Assert.Equal(-2, Run("/help", out output));
            Assert.Contains(" /if     Input-filename", output);
            Assert.Equal(-2, Run("/?", out output));
            Assert.Contains(" /if     Input-filename", output);
        }

        [Fact]
        public void CropsOneImageInPlace()
        {
            string a = Draw("a.png");

            Assert.Equal(0, Run("/if a.png"));

            using (Bitmap result = new Bitmap(a))
            {
                Assert.Equal(new Size(10, 20), result.Size);
                Assert.Equal(Box.ToArgb(), result.GetPixel(0, 0).ToArgb());
                Assert.Equal(Box.ToArgb(), result.GetPixel(9, 19).ToArgb());
            }

            // The box cut at its left column leaves content in the picture's last column alone.
            using (Bitmap wide = new Bitmap(Draw("b.png")))
            using (Bitmap edge = wide.Clone(new Rectangle(0, 0, 11, 30), wide.PixelFormat))
                edge.Save(Path.Combine(dir, "edge.png"), ImageFormat.Png);

            // edge.png is 11 columns wide and holds only the box's left column at x = 10, so the
            // result is 1x20.
            Assert.Equal(0, Run("/if edge.png"));
            Assert.Equal(new Size(1, 20), SizeOf(Path.Combine(dir, "edge.png")));
        }

        [Fact]
        public void BackgroundColorAndTolerance()
        {
            Color magenta = Color.FromArgb(255, 0, 255);
            Draw("kept.png", magenta, Color.FromArgb(248, 0, 250));
            Draw("cropped.png", magenta, Color.FromArgb(248, 0, 250));

            // The speck differs from magenta by 7 in red and 5 in blue. With tolerance 0 it counts
            // as content, so columns 2..19 and rows 2..24 give 18x23; with 7 it counts as
            // background and only the 10x20 box remains.
            Assert.Equal(0, Run("/if kept.png /bc #FF00FF /bct 0"));
            Assert.Equal(0, Run("/if cropped.png /bc #FF00FF /bct 7"));

            Assert.Equal(new Size(18, 23), SizeOf(Path.Combine(dir, "kept.png")));
            Assert.Equal(new Size(10, 20), SizeOf(Path.Combine(dir, "cropped.png")));
        }

        [Fact]
        public void Margin()
        {
            string a = Draw("a.png");

            Assert.Equal(0, Run("/if a.png /m 5"));

            using (Bitmap result = new Bitmap(a))
            {
                // A 5-pixel margin on every side: 10 + 2*5 = 20 wide and 20 + 2*5 = 30 high, with
                // the box now at (5, 5); (4, 4) and (15, 25) are the margin pixels just outside
                // its corners.
                Assert.Equal(new Size(20, 30), result.Size);
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(4, 4).ToArgb());
                Assert.Equal(Box.ToArgb(), result.GetPixel(5, 5).ToArgb());
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(15, 25).ToArgb());
            }
        }

        [Fact]
        public void VerboseLevels()
        {
            Draw("a.png");
            Draw("b.png");
            string output;

            Assert.Equal(0, Run("/if a.png /v 2", out output));
            Assert.Contains(" Size: 40, 30", output);
            Assert.Contains("(left)", output);
            Assert.Contains("(bottom)", output);
            Assert.Contains("(right)", output);
            Assert.Contains("(top)", output);
            // The reported corners are inclusive: 10 + 10 - 1 = 19 and 5 + 20 - 1 = 24.
            Assert.Contains(" x1: 10, y1: 5, x2: 19, y2: 24", output);
            Assert.Contains(" Duration complete: ", output);

            Assert.Equal(0, Run("/if b.png /v 0", out output));
            Assert.DoesNotContain("Convert", output);
        }

        [Theory]
        [InlineData("/if a.png /x 1", "  - /x\n  - 1")]
        [InlineData("/if a.png /bc nocolor", "Wrong value for background color!")]
        [InlineData("/if a.png /bct 256", "BackgroundColorTolorance must be a value greater equal 0 and lower equal 255!")]
        [InlineData("/if a.png /m -1", "Margin must be a value greater equal 0!")]
        [InlineData("/if a.png /v 3", "Verbose level must be 0, 1 or 2!")]
        [InlineData("/m 2", "No input filename!")]
        [InlineData(@"/if pictures\\", "A pathname for the input filename is not allowed!")]
        [InlineData("/if nothere.png", "Can't find a file for \"nothere.png\"!")]
        public void RejectsWrongCommandLines(string arguments, string message)
        {
            // The verbatim \\ reaches the program as one backslash, as Run explains. Every
            // rejected command line must leave a.png at its drawn 40x30 size, and dropping
            // carriage returns lets the expected text use \n alone.
            string a = Draw("a.png");
            string output;

            Assert.Equal(-2, Run(arguments, out output));
            Assert.Contains(message, output.Replace("\r", ""));
            Assert.Equal(new Size(40, 30), SizeOf(a));
        }

        [Fact]
        public void RejectsUnsupportedFormatsAndABatchToAFile()
        {
            Draw("a.png");
            Draw("b.png");
            File.WriteAllText(Path.Combine(dir, "c.txt"), "text");
            string output;

            // c.txt alone fails with -3 for its output format, while the batch *.*, which also
            // picks up c.txt, fails with -4 for the input format.
            Assert.Equal(-3, Run("/if c.txt", out output));
            Assert.Contains("Unsupported output fileformat \"c.txt\"!", output);

            // With wildcards, an output name that is not a folder is a usage error, -2.
            Assert.Equal(-2, Run("/if *.png /of x.png", out output));
            Assert.Contains("If you use wildcards for the input filename the output filename can only be a path!", output);

            Assert.Equal(-4, Run("/if *.*", out output));
            Assert.Contains("Unsupported input fileformat", output);
        }

        [Fact]
        public void WritesOneFileIntoAFolder()
        {
            string a = Draw("a.png");

            // The doubled backslash arrives as out\, a trailing backslash that makes the output a
            // folder; the cropped copy goes there under the input's name while a.png stays 40x30.
            Assert.Equal(0, Run(@"/if a.png /of out\\"));

            Assert.Equal(new Size(10, 20), SizeOf(Path.Combine(dir, @"out\", "a.png")));
            Assert.Equal(new Size(40, 30), SizeOf(a));
        }

        [Fact]
        public void WritesOneFileToAnotherFileAndFormat()
        {
            string a = Draw("a.png");

            // The folder d does not exist yet and gets created, and the .bmp extension picks the
            // saved format, checked through RawFormat.
            Assert.Equal(0, Run("/if a.png /of d/e.bmp"));

            using (Image result = Image.FromFile(Path.Combine(dir, "d", "e.bmp")))
            {
                Assert.Equal(ImageFormat.Bmp, result.RawFormat);
                Assert.Equal(new Size(10, 20), result.Size);
            }
            Assert.Equal(new Size(40, 30), SizeOf(a));
        }

        [Fact]
        public void WritesABatchIntoAFolder()
        {
            string a = Draw("a.png");
            Draw("b.png");

            Assert.Equal(0, Run(@"/if *.png /of out\\"));

            Assert.Equal(new Size(10, 20), SizeOf(Path.Combine(dir, @"out\", "a.png")));
            Assert.Equal(new Size(10, 20), SizeOf(Path.Combine(dir, @"out\", "b.png")));
            Assert.Equal(new Size(40, 30), SizeOf(a));
        }

        [Fact]
        public void CropsABatchInPlace()
        {
            string[] names = { "a.png", "b.png", "sub/c.png", "sub/d.png" };
            foreach (string name in names)
                Draw(name);

            // The top folder and sub are cropped by separate runs, after which all four files must
            // be 10x20.
            Assert.Equal(0, Run("/if *.png"));
            Assert.Equal(0, Run("/if sub/*.png"));

            foreach (string name in names)
                Assert.Equal(new Size(10, 20), SizeOf(Path.Combine(dir, name)));
        }
    }
}
