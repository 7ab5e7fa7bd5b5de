using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PDF2DOCXCSCL.Properties;
using Xunit;

namespace PDF2DOCXCSCL.Tests
{
    /// <summary>
    /// The program's jobs, each run as a user runs it, against the stand-in of stubs/.
    /// </summary>
    public class JobTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder, and In and
        /// Out never meet another test's files.
        /// </summary>
        private readonly string _folder = Runner.NewFolder();
        private string In { get { return Path.Combine(_folder, "in.pdf"); } }
        private string Out { get { return Path.Combine(_folder, "out.docx"); } }

        [Fact]
        public void ConvertsThePdfIntoADocxHoldingItsText()
        {
            Runner.WritePdf(In, "Alpha", "Bravo");

            string output;
            Assert.Equal(0, Runner.Run(out output, In, Out));

            string text = Runner.DocxText(Out);
            Assert.Contains("Alpha", text);
            Assert.Contains("Bravo", text);
            Assert.Contains(Resources.eventUploaded, output);
            Assert.Contains(Resources.eventDownload, output);
            // The job's own temp folder is removed.
            Assert.Contains(Resources.eventDeleted, output);
        }

        [Fact]
        public void NamesTheOutputFromThePlaceholdersInAnyCaseWithTheServicesExtension()
        {
            Runner.WritePdf(In, "Alpha");

            string output;
            // The output names a folder that does not exist yet and a .pdf file. The placeholders
            // are in mixed case, and each must still be replaced.
            Assert.Equal(0, Runner.Run(out output, In, Path.Combine(_folder, "new", "out.pdf"), "-profile", "Std",
                "-name", "{OrigName}_{PROFILE}_{date}_{Time}.{origext}"));

            string name = Path.GetFileName(Directory.GetFiles(Path.Combine(_folder, "new")).Single());
            // Single also asserts that exactly one file was written. {date} comes out as four, two
            // and two digits joined by dots, and {time} as hours, minutes, seconds and
            // milliseconds. The name ends in .docx although both the input and the given output
            // are .pdf.
            Assert.Matches(@"^in_Std_\d{4}\.\d{2}\.\d{2}_\d{2}\.\d{2}\.\d{2}\.\d{3}\.docx$", name);
        }

        [Fact]
        public void NumbersTheOutputBesideAnExistingOneUnlessOverwriteIsSet()
        {
            Runner.WritePdf(In, "Alpha");
            // A file that is not a document; it must survive both plain runs unchanged.
            File.WriteAllText(Out, "old");

            string output;
            Assert.Equal(0, Runner.Run(out output, In, Out));
            // Each plain run takes the next free number beside the existing name: out_1 on the
            // first run, out_2 on the second.
            Assert.Equal(0, Runner.Run(out output, In, Out));
            Assert.Equal("old", File.ReadAllText(Out));
            Assert.Contains("Alpha", Runner.DocxText(Path.Combine(_folder, "out_1.docx")));
            Assert.Contains("Alpha", Runner.DocxText(Path.Combine(_folder, "out_2.docx")));
            Assert.DoesNotContain(Resources.FileIsOverwritten, output);

            // With -overwrite the run writes to out.docx itself and logs FileIsOverwritten, and no
            // out_3 appears.
            Assert.Equal(0, Runner.Run(out output, In, Out, "-overwrite"));
            Assert.Contains("Alpha", Runner.DocxText(Out));
            Assert.Contains(Resources.FileIsOverwritten, output);
            Assert.False(File.Exists(Path.Combine(_folder, "out_3.docx")));
        }

        [Fact]
        public void DeletesTheInputAfterASuccessfulConversion()
        {
            Runner.WritePdf(In, "Alpha");

            string output;
            Assert.Equal(0, Runner.Run(out output, In, Out, "-delete"));

            Assert.False(File.Exists(In));
            Assert.Contains("Alpha", Runner.DocxText(Out));
        }

        [Fact]
        public void ConvertsOnlyTheChosenPages()
        {
            Runner.WritePdf(In, "Alpha", "Bravo", "Charlie");

            string output;
            // Pages 2-3 of three: the first page's text must be absent and the other two present,
            // which shows that the range reaches the conversion.
            Assert.Equal(0, Runner.Run(out output, In, Out, "-pages", "2-3"));

            string text = Runner.DocxText(Out);
            Assert.DoesNotContain("Alpha", text);
            Assert.Contains("Bravo", text);
            Assert.Contains("Charlie", text);
        }

        [Fact]
        public void SkipsALockedInputOrWaitsUntilItIsFree()
        {
            Runner.WritePdf(In, "Alpha");
            // chattr +i makes the file immutable, which the program meets as a locked input. The
            // finally block clears the flag even when an assertion fails.
            Runner.Chattr("+i", In);
            try
            {
                string output;
                // With -skiplocked the run ends at once with exit 1. It leaves a file named as the
                // input plus .lock and logs FileIsBlocked.
                Assert.Equal(1, Runner.Run(out output, In, Out, "-skiplocked"));
                Assert.True(File.Exists(In + ".lock"));
                Assert.Contains(Resources.FileIsBlocked, output);

                // Without -skiplocked the program keeps retrying every second. Three seconds later
                // it must still be running, and clearing the flag lets it convert and exit with 0.
                using (Process waiting = Runner.Start("PDF2DOCXCSCL.exe", In, Out, "-wait", "1"))
                {
                    Thread.Sleep(3000);
                    Assert.False(waiting.HasExited);
                    Runner.Chattr("-i", In);
                    output = Runner.Finish(waiting);
                    Assert.Equal(0, waiting.ExitCode);
                }
                Assert.Contains("Alpha", Runner.DocxText(Out));
            }
            finally
            {
                Runner.Chattr("-i", In);
            }
        }

        [Fact]
        public void MovesAnInputThatTheServiceFailsIntoTheErrorsFolder()
        {
            Runner.WritePdf(In, "Alpha", "Bravo");

            string output;
            Assert.Equal(Runner.Failed, Runner.Run(out output, In, Out, "-pages", "5"));

            Assert.False(File.Exists(In));
            Assert.True(File.Exists(Path.Combine(_folder, "Errors", "in.pdf")));
            Assert.Contains("'5'", output);
            Assert.Contains(Resources.MovedToErrorFolder, output);
        }

        [Fact]
        public void GivesUpOnAConversionSlowerThanTheTimeout()
        {
            string page = string.Join("\n", Enumerable.Range(1, 50).Select(line => "Line " + line));
            // Sixty pages of fifty lines each make a conversion that -timeout 0 cannot allow. The
            // time-limit message must appear, and no output may be written.
            Runner.WritePdf(In, Enumerable.Repeat(page, 60).ToArray());

            string output;
            Assert.Equal(Runner.Failed, Runner.Run(out output, In, Out, "-timeout", "0"));

            Assert.Contains(Resources.TimeLimitExceeded, output);
            Assert.False(File.Exists(Out));
        }

        [Fact]
        public void TakesNoJobFromAServiceThatCountsNoPages()
        {
            Runner.WritePdf(In);

            string output;
            Assert.Equal(Runner.Failed, Runner.Run(out output, In, Out));

            Assert.Contains(Resources.strConnectionFailed, output);
            Assert.False(File.Exists(Out));
        }
    }

    /// <summary>
    /// What the program does with no service behind it.
    /// </summary>
    public class NoServiceTests
    {
        private readonly string _folder = Runner.NewFolder();

        [Fact]
        public void TriesAsOftenAsAskedWhenTheServiceIsNotRunning()
        {
            string input = Path.Combine(_folder, "in.pdf");
            Runner.WritePdf(input, "Alpha");
            Stopwatch watch = Stopwatch.StartNew();

            string output;
            Assert.Equal(Runner.Failed, Runner.Run(out output, input, Path.Combine(_folder, "out.docx"), "-attempts", "3", "-wait", "2"));

            // Three attempts of at least a second each, two waits of two seconds between them.
            Assert.InRange(watch.Elapsed.TotalSeconds, 7, 20);
            Assert.Contains(Resources.strConnectionFailed, output);
            // A failed connection leaves the input where it is, unlike a failure reported by the
            // service, which moves it to Errors.
            Assert.True(File.Exists(input));
        }

        [Fact]
        public void ReportsAMissingInput()
        {
            string output;
            // The call itself parses, so the job reports the missing input with 255 rather than
            // the parser printing the usage with 2.
            Assert.Equal(Runner.Failed, Runner.Run(out output, Path.Combine(_folder, "missing.pdf"), Path.Combine(_folder, "out.docx")));

            Assert.Contains(Resources.FileNotExist, output);
        }

        [Fact]
        public void PrintsTheUsageForAWrongCall()
        {
            string output;
            // A single path, an unknown option and a non-numeric -attempts value each end in the
            // parser's catch. The usage goes to standard error, which Runner adds to output, and
            // the exit code is 2.
            Assert.Equal(2, Runner.Run(out output, "in.pdf"));
            Assert.Contains("Usage", output);
            Assert.Equal(2, Runner.Run(out output, "in.pdf", "out.docx", "-unknown"));
            Assert.Contains("Usage", output);
            Assert.Equal(2, Runner.Run(out output, "in.pdf", "out.docx", "-attempts", "many"));
            Assert.Contains("Usage", output);
        }
    }
}
