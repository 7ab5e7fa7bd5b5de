// A stand-in for the conversion service of contract IWSTService2, which can't be had here. It hosts
// the operations that PDF2DOCXCSCL calls on basicHttpBinding and hands the conversion to LibreOffice.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ConversionService
{
    [DataContract(Name = "JobResult", Namespace = "http://tempuri.org/")]
    public class JobResult
    {
        [DataMember]
        public string JobGuid { get; set; }

        [DataMember]
        public int PageCount { get; set; }

        [DataMember]
        public string Errors { get; set; }
    }

    [ServiceContract(Name = "IWSTService2", Namespace = "http://tempuri.org/")]
    public interface IWSTService2
    {
        [OperationContract]
        JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPage, string outExts, string outExt,
            string label, int priority, byte[] data, string pages, bool usePages);

        [OperationContract]
        int GetStatus(string jobID);

        [OperationContract]
        JobResult GetJob(string jobID);

        [OperationContract]
        string GetResultExt(string jobID, int index);

        [OperationContract]
        byte[] DownloadResult(string jobID, int index, bool removeFile);
    }

    /// <summary>
    /// Status 1 while the job waits, 2 while LibreOffice converts, 4 when the result is ready and 6
    /// when the job failed, with the reason in Errors.
    /// </summary>
    class ConversionJob
    {
        internal volatile int Status = 1;
        internal string Folder;
        internal int PageCount;
        internal string Errors = "";
        internal string ResultFile;
    }

    public class WSTService2 : IWSTService2
    {
        private static readonly ConcurrentDictionary<string, ConversionJob> Jobs = new ConcurrentDictionary<string, ConversionJob>();

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPage, string outExts, string outExt,
            string label, int priority, byte[] data, string pages, bool usePages)
        {
            string id = Guid.NewGuid().ToString();
            ConversionJob job = new ConversionJob { Folder = Path.Combine(Path.GetTempPath(), "ConversionService", id) };
            Directory.CreateDirectory(job.Folder);
            string input = Path.Combine(job.Folder, "in." + ext.ToLower());
            File.WriteAllBytes(input, data);
            // The page objects of the PDF, not the page tree nodes (/Type /Pages).
            job.PageCount = Regex.Matches(Encoding.GetEncoding("ISO-8859-1").GetString(data), @"/Type\s*/Page(?![A-Za-z])").Count;
            Jobs[id] = job;

            string error = job.PageCount == 0 ? "The document has no pages" : usePages ? CheckPages(pages, job.PageCount) : null;
            if (error != null)
            {
                job.Errors = error;
                job.Status = 6;
            }
            else
            {
                Task.Run(() => Convert(job, input, usePages ? pages : null));
            }

            return new JobResult { JobGuid = id, PageCount = job.PageCount };
        }

        public int GetStatus(string jobID)
        {
            return Find(jobID).Status;
        }

        public JobResult GetJob(string jobID)
        {
            ConversionJob job = Find(jobID);
            return new JobResult { JobGuid = jobID, PageCount = job.PageCount, Errors = job.Errors };
        }

        public string GetResultExt(string jobID, int index)
        {
            return Path.GetExtension(FindResult(jobID, index)).TrimStart('.');
        }

        public byte[] DownloadResult(string jobID, int index, bool removeFile)
        {
            string resultFile = FindResult(jobID, index);
            byte[] result = File.ReadAllBytes(resultFile);
            if (removeFile)
            {
                File.Delete(resultFile);
            }

            return result;
        }

        private static ConversionJob Find(string jobID)
        {
            ConversionJob job;
            if (jobID == null || !Jobs.TryGetValue(jobID, out job))
            {
                throw new FaultException("Unknown job: " + jobID);
            }

            return job;
        }

        private static string FindResult(string jobID, int index)
        {
            ConversionJob job = Find(jobID);
            if (index != 0 || job.Status != 4 || !File.Exists(job.ResultFile))
            {
                throw new FaultException("No result " + index + " for job " + jobID);
            }

            return job.ResultFile;
        }

        /// <summary>
        /// Returns the reason when a page of the range, such as "2-3" or "1,3", is not in the
        /// document, else null.
        /// </summary>
        private static string CheckPages(string pages, int pageCount)
        {
            foreach (string page in (pages ?? "").Split(',', '-').Select(part => part.Trim()))
            {
                int number;
                if (!int.TryParse(page, out number) || number < 1 || number > pageCount)
                {
                    return "Page '" + page + "' is not in the document of " + pageCount + " pages";
                }
            }

            return null;
        }

        private static void Convert(ConversionJob job, string input, string pages)
        {
            job.Status = 2;
            string output = "";
            try
            {
                if (pages != null)
                {
                    string pagesFolder = Path.Combine(job.Folder, "pages");
                    output += RunSoffice(job, "--convert-to",
                        "pdf:draw_pdf_Export:{\"PageRange\":{\"type\":\"string\",\"value\":\"" + pages + "\"}}",
                        "--outdir", pagesFolder, input);
                    input = Path.Combine(pagesFolder, Path.GetFileNameWithoutExtension(input) + ".pdf");
                }

                output += RunSoffice(job, "--infilter=writer_pdf_import", "--convert-to", "docx", "--outdir", job.Folder, input);
                string resultFile = Path.Combine(job.Folder, Path.GetFileNameWithoutExtension(input) + ".docx");
                if (File.Exists(resultFile))
                {
                    job.ResultFile = resultFile;
                    job.Status = 4;
                    return;
                }

                job.Errors = "LibreOffice wrote no result: " + output;
            }
            catch (Exception ex)
            {
                job.Errors = ex.Message + " " + output;
            }

            job.Status = 6;
        }

        /// <summary>
        /// Each job has its own LibreOffice user installation, so that two conversions don't
        /// collide. Returns what soffice printed.
        /// </summary>
        private static string RunSoffice(ConversionJob job, params string[] args)
        {
            string profile = new Uri(Path.Combine(job.Folder, "profile")).AbsoluteUri;
            string arguments = "--headless -env:UserInstallation=" + profile + " "
                + string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\""));
            ProcessStartInfo info = new ProcessStartInfo("soffice", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Listens on the address of the first argument, else of App.config, until it is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["address"];
            // Documents of several MB go up and come back, as on the client side.
            BasicHttpBinding binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;

            using (ServiceHost host = new ServiceHost(typeof(WSTService2)))
            {
                host.AddServiceEndpoint(typeof(IWSTService2), binding, address);
                host.Open();
                Console.WriteLine("Conversion service stand-in listening on " + address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
