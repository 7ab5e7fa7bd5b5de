using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDF2DOCXCSCL.Tests
{
    /// <summary>
    /// Runs the built programs with mono, as a user does, in a folder of the test's own.
    /// </summary>
    static class Runner
    {
        /// <summary>
        /// ExitStatusCode -1 as the shell sees it.
        /// </summary>
        internal const int Failed = 255;

        /// <summary>
        /// Each call makes a new GUID-named folder under the temp path; nothing here deletes it.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "PDF2DOCXCSCL.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static Process Start(string exe, params string[] args)
        {
            // The exe is resolved against the test's base directory. Every word is wrapped in
            // double quotes, so an argument with spaces stays one argument for mono.
            string arguments = string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) }
                .Concat(args).Select(arg => "\"" + arg + "\""));
            // UseShellExecute must be false for the redirections. Once they are set, the caller
            // has to drain both streams, as Finish does.
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(info);
        }

        internal static int Run(out string output, params string[] args)
        {
            using (Process process = Start("PDF2DOCXCSCL.exe", args))
            {
                output = Finish(process);
                return process.ExitCode;
            }
        }

        internal static string Finish(Process process)
        {
            // Read on the pool: ReadToEndAsync would wait for the test's own synchronization context.
            Task<string> error = Task.Run(() => process.StandardError.ReadToEnd());
            // Standard error is drained on another thread while standard output is read here.
            // Otherwise a child that fills the unread pipe could block while this side waits on
            // the other one.
            string output = process.StandardOutput.ReadToEnd();
            // 120000 ms is two minutes. A program still running by then fails the test instead of
            // hanging it.
            Assert.True(process.WaitForExit(120000), "the program did not end");
            // Standard error is appended after all of standard output, so the two are not in time
            // order.
            return output + error.Result;
        }

        /// <summary>
        /// Writes a PDF with one page a text; a text's lines stand one under the other.
        /// </summary>
        internal static void WritePdf(string path, params string[] pages)
        {
            // Three fixed objects and two per page. Object 1 is the catalog, 2 the page tree and 3
            // the font; page i is object 4 + 2i and its content stream 5 + 2i. Two pages give
            // seven objects: pages 4 and 6, contents 5 and 7.
            string[] objects = new string[3 + 2 * pages.Length];
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            // With no pages this writes /Kids [] /Count 0, and no /Type /Page object follows.
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((page, i) => (4 + 2 * i) + " 0 R"))
                + "] /Count " + pages.Length + " >>";
            objects[2] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
            for (int i = 0; i < pages.Length; i++)
            {
                // Text starts at 72, 760. After each line the position moves 14 points down, so
                // lines stack from top to bottom. The text goes into the PDF string unchanged.
                string content = "BT /F1 12 Tf 72 760 Td " + string.Join(" ", pages[i].Split('\n').Select(line => "(" + line + ") Tj 0 -14 Td")) + " ET";
                objects[3 + 2 * i] = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (5 + 2 * i) + " 0 R >>";
                // The length counts characters, which equals bytes because the file is written as
                // ASCII.
                objects[4 + 2 * i] = "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream";
            }

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            // The subsection starts at object 0 and counts it, so both this count and /Size are
            // the number of objects plus one.
            StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                // Each entry records the offset before its object is appended, as ten digits.
                // These are byte offsets only because every character is ASCII.
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }

            // startxref must point at the first byte of the xref table.
            int start = pdf.Length;
            pdf.Append(xref).Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// Returns the raw XML, markup included; the tests look for their words inside it.
        /// </summary>
        internal static string DocxText(string path)
        {
            using (ZipArchive docx = ZipFile.OpenRead(path))
            using (StreamReader reader = new StreamReader(docx.GetEntry("word/document.xml").Open()))
            {
                return reader.ReadToEnd();
            }
        }

        internal static void Chattr(string flag, string path)
        {
            // chattr runs directly, not under mono. Setting or clearing the immutable flag needs
            // root or the CAP_LINUX_IMMUTABLE capability, and any non-zero exit fails the test.
            using (Process process = Process.Start("chattr", flag + " \"" + path + "\""))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    /// <summary>
    /// The stand-in of stubs/ on the address of the program's App.config, for one test class.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Started when xUnit builds the fixture, once for the test class that takes it.
        /// </summary>
        private readonly Process _process = Runner.Start("ConversionService.exe");

        public StandIn()
        {
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (new TcpClient("localhost", 8733))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (_process.HasExited)
                    {
                        throw new InvalidOperationException("the stand-in ended: " + _process.StandardError.ReadToEnd());
                    }

                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
