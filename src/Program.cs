/*
 * Parses the command line into the settings of one Job, runs that job pass by pass and prints its
 * log. Main fills local defaults, then reads the options and the two positional paths. Any parse
 * problem becomes the usage text and exit code 2. It then calls ProcessOneStep again and again,
 * sleeping until the job's AllowedStartTime before each pass, until the job is finished or its
 * attempts reach MaxAttempts. The Overwrite switch goes into the shared Pdf2DocxHelper rather than
 * into the Job constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace PDF2DOCXCSCL
{
    class Program
    {
        /// <summary>
        /// Written to standard error, not standard output, whenever the call is rejected.
        /// </summary>
        private const string Usage =
            "Usage: mono PDF2DOCXCSCL.exe <input file> <output file> [options]\n" +
            "  -profile NAME     the service's settings name\n" +
            "  -errors FOLDER    where a failed input goes (default: Errors beside the input)\n" +
            "  -pages RANGE      convert only these pages, such as 2-3 or 1,3\n" +
            "  -name NAME        output file name with {date} {time} {origname} {origext} {profile}\n" +
            "  -overwrite        replace an existing output file\n" +
            "  -delete           delete the input after a successful conversion\n" +
            "  -skiplocked       end at once when the input is locked\n" +
            "  -attempts N       attempts before giving up (default 1)\n" +
            "  -wait SECONDS     seconds between attempts (default 10)\n" +
            "  -timeout SECONDS  time allowed for the conversion (default 300)";

        /// <summary>
        /// Runs one Job until it is finished. The exit code is its ExitStatusCode: 0 converted,
        /// 1 locked and skipped, -1 failed; a wrong call prints the usage and returns 2.
        /// </summary>
        static int Main(string[] args)
        {
            string inputFile = null;
            string outputFile = null;
            string errorsFolder = null;
            string profile = "";
            string pages = "";
            string newFileName = "";
            bool usePages = false;
            bool delInFile = false;
            bool skipLockedFile = false;
            // Zero attempts and zero wait go to the Job as they are. The loop below reads the
            // limits back through job.MaxAttempts and job.WaitingTime, not from these locals.
            int maxAttempts = 0;
            int waitingTime = 0;
            int processingTimeout = 300;

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // ToLower makes the option names case-insensitive, so "-Pages" matches.
                    // Positional paths in the default branch keep their original case.
                    switch (args[i].ToLower())
                    {
                        // args[++i] consumes the next word as the value. When the option is the
                        // last word, the index runs past the end, and the IndexOutOfRangeException
                        // lands in the catch below, giving exit 2.
                        case "-profile": profile = args[++i]; break;
                        case "-errors": errorsFolder = args[++i]; break;
                        case "-pages": pages = args[++i]; usePages = true; break;
                        case "-name": newFileName = args[++i]; break;
                        case "-overwrite": Pdf2DocxHelper.Overwrite = true; break;
                        case "-delete": delInFile = true; break;
                        case "-skiplocked": skipLockedFile = true; break;
                        // "many" throws FormatException and a value beyond int range throws
                        // OverflowException; both end in the usage.
                        case "-attempts": maxAttempts = int.Parse(args[++i]); break;
                        case "-wait": waitingTime = int.Parse(args[++i]); break;
                        case "-timeout": processingTimeout = int.Parse(args[++i]); break;
                        default:
                            // The first plain word is the input and the second the output. Any
                            // further word, and any unknown word starting with "-", is rejected.
                            if (args[i].StartsWith("-") || outputFile != null)
                            {
                                throw new ArgumentException(args[i]);
                            }

                            if (inputFile == null)
                            {
                                // Resolved against the current directory, so the Errors default
                                // and the Job get absolute paths. A malformed path throws here and
                                // also ends in the usage.
                                inputFile = Path.GetFullPath(args[i]);
                            }
                            else
                            {
                                outputFile = Path.GetFullPath(args[i]);
                            }
                            break;
                    }
                }

                // Fewer than two paths leave outputFile null. The output is set only after the
                // input, so a non-null output also means a non-null input.
                if (outputFile == null)
                {
                    throw new ArgumentException();
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            if (errorsFolder == null)
            {
                // For the input /data/in.pdf this gives /data/Errors.
                errorsFolder = Path.Combine(Path.GetDirectoryName(inputFile), "Errors");
            }

            Job job = new Job(inputFile, delInFile, outputFile, errorsFolder, profile, maxAttempts, waitingTime,
                processingTimeout, skipLockedFile, pages, usePages, newFileName);
            bool gaveUp = false;

            while (true)
            {
                // An AllowedStartTime that is now or already past gives a zero or negative delay,
                // and the pass starts at once.
                TimeSpan delay = job.AllowedStartTime - DateTime.Now;
                if (delay > TimeSpan.Zero)
                {
                    Thread.Sleep(delay);
                }

                job.ProcessOneStep();
                if (job.Status == Job.jobStatus.finished)
                {
                    break;
                }

                // Checked only after a step that did not finish. A job that finishes on its last
                // attempt therefore keeps its own ExitStatusCode.
                if (job.CountAttempts >= job.MaxAttempts)
                {
                    // Replaces whatever code the job set; the shell sees -1 as 255.
                    job.ExitStatusCode = -1;
                    gaveUp = true;
                    break;
                }

                // A stopped job is set back to collected so the next ProcessOneStep takes it up
                // again. Other statuses carry over unchanged.
                if (job.Status == Job.jobStatus.stopped)
                {
                    job.Status = Job.jobStatus.collected;
                }

                // Every unfinished pass, not only a failed one, waits WaitingTime seconds before
                // the next pass.
                job.AllowedStartTime = DateTime.Now.AddSeconds(job.WaitingTime);
            }

            // The log is printed only once the loop has ended, so nothing appears while the job is
            // waiting.
            foreach (ErrorRecord record in job.Errors)
            {
                string[] parts = { record.DateTime, record.ErrorKeyword, record.ShortText, record.InFilePath,
                    record.ErrorMessage, record.Action, record.EndFolderPath };
                // A record with only DateTime, ErrorKeyword and ShortText set prints as "DateTime
                // | ErrorKeyword | ShortText"; null and empty fields leave no empty separators.
                Console.WriteLine(string.Join(" | ", parts.Where(part => !string.IsNullOrEmpty(part))));
            }

            if (gaveUp)
            {
                // Printed after the log, and only when the attempts ran out.
                Console.WriteLine(job.Error);
            }

            return job.ExitStatusCode;
        }
    }
}
