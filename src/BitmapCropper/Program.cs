/*
 * Crops one image, or every image matching a wildcard pattern, and writes each result to a file.
 * Main builds the application object and calls Run. Run first calls AnalyzeCommandline, which
 * fills the switch properties through the parser, checks their ranges, expands the input pattern
 * into the files array and settles outputPath and outputFilename. Run then loops over files, picks
 * an ImageFormat from a file extension, loads each image, hands it with the parsed background
 * color, tolerance and margin to cropBitmap, and saves the returned image. The exit code is 0 on
 * success and a distinct negative value for each kind of failure.
 */
namespace BitmapCropper
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using VELVOTEC.CommandLineHelper;

    internal class BitmapCropperApplication
    {
        private string[] args;
        private int backgroundColorTolerance;
        private int margin;
        /// <summary>
        /// Directory that every output file name is combined into; AnalyzeCommandline sets it
        /// before it returns true, and Run reads it.
        /// </summary>
        private string outputPath;
        private Color bc;
        /// <summary>
        /// Full paths matched by the input pattern, filled by AnalyzeCommandline; Run iterates
        /// them, so Run may only loop after that method has returned true.
        /// </summary>
        private string[] files;

        /// <summary>
        /// Each switch property carries a CommandLineSwitch attribute with a short and a long name,
        /// and this object is handed to the parser; a switch that is not given leaves the field
        /// initialiser's value in place.
        /// </summary>
        [CommandLineSwitch("IF", "InputFilename")]
        public string InputFilename
        {
            get { return inputFilename; }
            set { inputFilename = value; }
        }

        [CommandLineSwitch("OF", "OutputFilename")]
        public string OutputFilename
        {
            get { return outputFilename; }
            set { outputFilename = value; }
        }

        [CommandLineSwitch("BC", "BackgroundColor")]
        public string BackgroundColor
        {
            get { return backgroundColor; }
            set { backgroundColor = value; }
        }

        [CommandLineSwitch("BCT", "BackgroundColorTolerance")]
        public int BackgroundColorTolerance
        {
            get { return backgroundColorTolerance; }
            set { backgroundColorTolerance = value; }
        }

        [CommandLineSwitch("m", "Margin")]
        public int Margin
        {
            get { return margin; }
            set { margin = value; }
        }

        [CommandLineSwitch("v", "Verbose level")]
        public int VerboseLevel
        {
            get { return verboseLevel; }
            set { verboseLevel = value; }
        }

        private string inputFilename = "";
        private string outputFilename = "";
        /// <summary>
        /// The default white is stored as an HTML string, so it goes through the same FromHtml
        /// parsing in AnalyzeCommandline as a value the user supplies.
        /// </summary>
        private string backgroundColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.White);
        /// <summary>
        /// Level 1 prints the banner and one line per file, level 2 adds size and timing, and level
        /// 0 prints only errors.
        /// </summary>
        private int verboseLevel = 1;

        private BitmapTools bt = new BitmapTools();

        public BitmapCropperApplication(string[] args)
        {
            this.args = args;
        }

        private bool AnalyzeCommandline()
        {
            // The parser reads the whole process command line from Environment.CommandLine, not
            // the args array kept by the constructor.
            Parser p = new Parser(Environment.CommandLine, this);

            p.AddSwitch(new string[] { @"help", @"\?" }, "show help");

            p.Parse();

            // The banner is printed right after parsing, so level 0 suppresses it, but it still
            // appears before any validation message.
            if (verboseLevel > 0)
                Info();

            string[] names = p.UnhandledSwitches;

            // Unknown switches are rejected before help is checked, so a mistyped switch prints
            // the list of unhandled names instead of the syntax.
            if (names != null &&
                names.Length > 0)
            {
                Console.WriteLine("\nThe following switches were not handled.");

                foreach (string s in names)
                    Console.WriteLine("  - {0}", s);

                return false;
            }

            if (p.Switches != null)
                if (p["help"] != null)
                {
                    Syntax();
                    return false;
                }

            // Firstly handling  of backgroundcolor becaues in the same category as the syntax-errors.
            try
            {
                // FromHtml throws on a string it cannot read; the catch turns that into a false
                // return with a message.
                bc = System.Drawing.ColorTranslator.FromHtml(backgroundColor);
            }
            catch
            {
                Console.WriteLine("Wrong value for background color!");
                return false;
            }

            // The tolerance must fit the 0 to 255 range of one color channel.
            if (backgroundColorTolerance < 0 ||
                backgroundColorTolerance > 255)
            {
                Console.WriteLine("BackgroundColorTolorance must be a value greater equal 0 and lower equal 255!");
                return false;
            }

            if (margin < 0)
            {
                Console.WriteLine("Margin must be a value greater equal 0!");
                return false;
            }

            if (verboseLevel < 0 || verboseLevel > 2)
            {
                Console.WriteLine("Verbose level must be 0, 1 or 2!");
                return false;
            }

            if (inputFilename.Length == 0)
            {
                Console.WriteLine("No input filename!");
                return false;
            }

            // A name ending in a backslash is a directory, not a file or a pattern, so it is
            // refused; only the backslash separator is checked here.
            if (inputFilename.Substring(inputFilename.Length - 1) == @"\")
            {
                Console.WriteLine("A pathname for the input filename is not allowed!");
                return false;
            }

            try
            {
                // The input is split into a directory and a file-name pattern, e.g. C:\img\*.png
                // searches C:\img for *.png. An empty directory, as for *.bmp, searches the
                // current directory, and any exception from the listing is printed and stops
                // processing.
                string pathroot = Path.GetDirectoryName(inputFilename);
                if (pathroot.Length != 0)
                    files = Directory.GetFiles(pathroot, Path.GetFileName(inputFilename));
                else
                    files = Directory.GetFiles(Environment.CurrentDirectory, inputFilename);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                return false;
            }

            if (files.Length == 0)
            {
                Console.WriteLine("Can't find a file for \"{0}\"!", inputFilename);
                return false;
            }

            // With several matches the output can only be a directory. With no output given,
            // outputPath becomes the input's directory, so each file is overwritten in place. For
            // a relative pattern that directory is empty, and Path.Combine then yields the bare
            // name in the current directory.
            if (files.Length > 1)
            {
                if (outputFilename.Length == 0)
                {
                    outputPath = Path.GetDirectoryName(inputFilename);
                    return true;
                }

                // An output given for several inputs must end in a backslash to mark it as a
                // directory.
                if (outputFilename.Substring(outputFilename.Length - 1) != @"\")
                {
                    Console.WriteLine("You have used wildcards for the input filename and specified an output filename.\nIf you use wildcards for the input filename the output filename can only be a path!\nDefine a path with a backslash at the end if you want use a output path.");
                    return false;
                }

                if (!Directory.Exists(outputFilename))
                {
                    try
                    {
                        Directory.CreateDirectory(outputFilename);
                    }
                    catch
                    {
                        Console.WriteLine("Can't create the output path \"{0}\".", outputFilename);
                        return false;
                    }
                }

                // The value keeps its trailing backslash; Path.Combine accepts that.
                outputPath = OutputFilename;
            }
            else
            {
                // With exactly one match and no output name, the input name is reused, so the
                // result replaces the input file. That name may still contain wildcards, which Run
                // resolves.
                if (outputFilename.Length == 0)
                {
                    outputFilename = inputFilename;
                    if (outputPath == null)
                        outputPath = Path.GetDirectoryName(InputFilename);
                }
                else
                {
                    // An output ending in a backslash is a directory: it is created if missing,
                    // and the input's file-name part is kept as the output name.
                    if (this.OutputFilename.Substring(OutputFilename.Length - 1) == @"\")
                    {
                        if (!Directory.Exists(OutputFilename))
                        {
                            // Ausgabe Verzeichnis erstellen
                            try
                            {
                                Directory.CreateDirectory(OutputFilename);
                            }
                            catch
                            {
                                Console.WriteLine("Can't create the output path \"{0}\".", OutputFilename);
                                return false;
                            }
                        }
                        outputPath = OutputFilename;
                        outputFilename = Path.GetFileName(InputFilename);
                    }
                    else
                    {
                        // A full output file name is split into an absolute directory, created if
                        // needed, and a bare name. For example, out\a.png with current directory
                        // C:\w gives outputPath C:\w\out and outputFilename a.png.
                        outputPath = Path.GetDirectoryName(Path.GetFullPath(OutputFilename));
                        if (!Directory.Exists(outputPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(outputPath);
                            }
                            catch
                            {
                                Console.WriteLine("Can't create the output path \"{0}\".", outputPath);
                                return false;
                            }
                        }

                        outputFilename = Path.GetFileName(OutputFilename);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Return codes: -1 with no arguments, -2 when the command line is rejected, -3 or -4 for
        /// an unsupported extension, -100 when a listed file no longer exists, otherwise 0.
        /// </summary>
        public int Run(string[] args)
        {
            // Aufruf ohne Parameter?
            if (args.Length == 0)
            {
                Info();
                Syntax();
                return -1;
            }

            if (!AnalyzeCommandline())
                return -2;

            string outputFile;
            TimeSpan ts = TimeSpan.Zero;
            int result = 0;
            DateTime start = DateTime.Now;

            DateTime now = start;
            for (int i = 0; i < files.Length; i++)
            {
                ImageFormat imf;

                // A file can vanish between the listing and this loop; the loop then stops,
                // skipping the remaining files, and Run returns -100.
                if (!File.Exists(files[i]))
                {
                    Console.WriteLine("File \"{0}\" doesn't exists!", files[i]);
                    result = -100;
                    break;
                }

                // For a single file the format comes from the output name, so a.bmp with /of b.png
                // is saved as PNG. With several files each keeps the format of its own extension.
                if (files.Length == 1)
                {
                    if (!ImageFormat(outputFilename, out imf))
                    {
                        Console.WriteLine("Unsupported output fileformat \"{0}\"!", outputFilename);
                        return -3;
                    }

                    // Wildcards here come from a pattern that matched one file and was copied as
                    // the output name, so the real matched name is used. For example, /if *.bmp
                    // matching a.bmp gives outputFilename *.bmp, whose .bmp extension still
                    // selects Bmp, and the output file a.bmp.
                    if (outputFilename.IndexOf('?') >= 0 ||
                        outputFilename.IndexOf('*') >= 0)
                        outputFile = System.IO.Path.Combine(outputPath, System.IO.Path.GetFileName(files[i]));
                    else
                        outputFile = System.IO.Path.Combine(outputPath, System.IO.Path.GetFileName(outputFilename));
                }
                else
                {
                    if (!ImageFormat(files[i], out imf))
                    {
                        Console.WriteLine("Unsupported input fileformat \"{0}\"!", files[i]);
                        return -4;
                    }

                    outputFile = System.IO.Path.Combine(outputPath, System.IO.Path.GetFileName(files[i]));
                }

                System.Drawing.Image img = System.Drawing.Bitmap.FromFile(files[i]);

                if (verboseLevel > 0)
                {
                    Console.WriteLine("Convert \"{0}\"", files[i]);
                    if (verboseLevel > 1)
                        Console.WriteLine(" Size: {0}, {1}", img.Width, img.Height);
                }

                // An image that is at most one pixel in both directions is only disposed, and no
                // output is written for it.
                if (img.Width > 1 || img.Height > 1)
                {
                    System.Drawing.Image img2 = bt.cropBitmap(img, bc, backgroundColorTolerance, margin, verboseLevel);
                    // The source image is disposed before the save, so the result can be written
                    // over the same path it was loaded from.
                    img.Dispose();
                    img2.Save(outputFile, imf);
                    img2.Dispose();
                }
                else
                    img.Dispose();

                DateTime end = DateTime.Now;
                if (verboseLevel > 1)
                {
                    // now minus end is negative, so subtracting it from zero gives the positive
                    // elapsed time. Wrapping the ticks in a DateTime lets the HH:mm:ss.fff format
                    // print it, e.g. 1.5 seconds prints 00:00:01.500. The second line measures
                    // from the start of the loop.
                    Console.WriteLine(" Duration: {0:HH:mm:ss.fff}", new DateTime(ts.Subtract(now - end).Ticks));
                    Console.WriteLine(" Duration complete: {0:HH:mm:ss.fff}", new DateTime(ts.Subtract(start - end).Ticks));
                }

                // Moving now forward makes the next per-file duration cover only that file.
                now = end;
            }

            return result;
        }

        private void Syntax()
        {
            Console.WriteLine(" BitmapCropper /if filename [/of filename\\path] [bc Backgroundcolor]\n  [bct Backgroundcolor-tolerance] [v verbose level]\n");
            Console.WriteLine(@" /if     Input-filename (Wildcards allowed).");
            Console.WriteLine(@"         Supported graphic formats: bmp, emf, gif, ico, png tif, wmf");
            Console.WriteLine(@" /of     Output-filename");
            Console.WriteLine(@"         Can be a path. If more than one input files found it must be a path.");
            Console.WriteLine(@"         If not defined the input file would be overwritten.");
            Console.WriteLine(@" /bc     Background color as HTML code. (Default: white - #FFFFFF)");
            Console.WriteLine(@" /bct    Background color tolerance. (Default: 0)");
            Console.WriteLine(@" /m      Additional margin. (Default: 0)");
            Console.WriteLine(@" /v      Verbose level. 0: Nothing, but errors");
            Console.WriteLine(@"                        1: Normal (Default)");
            Console.WriteLine(@"                        2: Maximal info");
            Console.WriteLine("\n Samples:");
            Console.WriteLine(@"  BitmapCropper /if C:\Test.bmp");
            Console.WriteLine(@"  BitmapCropper /if C:\Test.bmp /of C:\Test\");
            Console.WriteLine(@"  BitmapCropper /if C:\Test.bmp /of C:\Test\ /bc #FF00FF");
            Console.WriteLine(@"  BitmapCropper /if C:\Test.bmp /of C:\Test\ /bc #FFFFFF /bct 150");
            Console.WriteLine(@"  BitmapCropper /if C:\Test.bmp /of C:\Test\ /m 10 /v 2");

        }

        /// <summary>
        /// The extension is compared in lower case against exactly these eight values; any other
        /// extension, including none, returns false with imf set to null.
        /// </summary>
        private bool ImageFormat(string filename, out System.Drawing.Imaging.ImageFormat imf)
        {
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".bmp":
                    imf = System.Drawing.Imaging.ImageFormat.Bmp;
                    return true;
                case ".emf":
                    imf = System.Drawing.Imaging.ImageFormat.Emf;
                    return true;
                case ".gif":
                    imf = System.Drawing.Imaging.ImageFormat.Gif;
                    return true;
                case ".ico":
                    imf = System.Drawing.Imaging.ImageFormat.Icon;
                    return true;
                case ".jpg":
                    imf = System.Drawing.Imaging.ImageFormat.Jpeg;
                    return true;
                case ".png":
                    imf = System.Drawing.Imaging.ImageFormat.Png;
                    return true;
                case ".tif":
                    imf = System.Drawing.Imaging.ImageFormat.Tiff;
                    return true;
                case ".wmf":
                    imf = System.Drawing.Imaging.ImageFormat.Wmf;
                    return true;
            }

            imf = null;
            return false;
        }

        private void Info()
        {
            AssemblyCopyrightAttribute acra = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
            AssemblyCompanyAttribute acca = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute));

            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Name + " " + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine(acra.Copyright);
            Console.WriteLine("Company: " + acca.Company);
            Console.WriteLine();
        }
    }

    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The same args are kept by the constructor and passed to Run, whose result becomes
            // the process exit code.
            BitmapCropperApplication app = new BitmapCropperApplication(args);
            return app.Run(args);
        }

    }
}
