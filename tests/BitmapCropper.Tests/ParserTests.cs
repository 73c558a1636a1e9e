/*
 * Checks Parser against Options, whose two properties carry CommandLineSwitch: names match as
 * case-insensitive anchored regular expressions, the program path is skipped, quotes are dropped,
 * and failures collect in UnhandledSwitches in order.
 */
using VELVOTEC.CommandLineHelper;
using Xunit;

namespace BitmapCropper.Tests
{
    public class ParserTests
    {
        private class Options
        {
            [CommandLineSwitch("IF", "InputFilename")]
            [CommandLineAlias("input")]
            public string InputFilename { get; set; }

            [CommandLineSwitch("m", "Margin")]
            public int Margin { get; set; }
        }

        [Fact]
        public void FillsPropertiesIgnoringCaseWithAliasAndQuotesAfterTheProgramPath()
        {
            Options o = new Options();
            Parser p = new Parser("\"/opt/my tools/BitmapCropper.exe\" /if \"my picture.png\" /M 7", o);
            p.Parse();

            Assert.Empty(p.UnhandledSwitches);
            Assert.Equal("my picture.png", o.InputFilename);
            Assert.Equal(7, o.Margin);
            // The indexer returns the converted int 7, not the text.
            Assert.Equal(7, p["m"]);

            p = new Parser("BitmapCropper.exe /Input /home/a.png", o);
            p.Parse();
            // The value starts with a slash, yet a property switch still takes the next word as
            // its value.
            Assert.Equal("/home/a.png", o.InputFilename);
        }

        [Fact]
        public void SwitchWithoutPropertyIsAFlagMatchedAsRegularExpression()
        {
            Parser p = new Parser("BitmapCropper.exe /?", new Options());
            p.AddSwitch(new string[] { @"help", @"\?" }, "show help");
            // Lookup goes by the first name only, and Value stays null until Parse sets it.
            Assert.Null(p["help"]);

            p.Parse();

            Assert.Empty(p.UnhandledSwitches);
            Assert.Equal(true, p["help"]);
            Assert.Equal(3, p.Switches.Length);
        }

        [Fact]
        public void CollectsWhatItCannotHandleInOrder()
        {
            Options o = new Options();
            Parser p = new Parser("BitmapCropper.exe /x stray /m ten /i a.png /if", o);
            p.AddSwitch(new string[] { @"help", @"\?" }, "show help");
            p.Parse();

            // /m ten fails conversion and is kept together with its value; /i matches no whole
            // name; the final /if has no word left for its value.
            Assert.Equal(new string[] { "/x", "stray", "/m ten", "/i", "a.png", "/if" }, p.UnhandledSwitches);
            Assert.Equal(0, o.Margin);
            Assert.Null(p["m"]);
        }
    }
}
