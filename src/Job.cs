/*
 * Drives the conversion of one input file through a remote conversion service and writes the
 * converted result to an output path. A job moves from collected to uploaded, and then through
 * downloaded or error to finished, with stopped as a separate exit. `ProcessOneStep` calls
 * `UploadFile` and then `DownloadFile`. Each acts only when `Status` is in the state it expects,
 * so repeated calls move a job forward or retry it. All jobs share the static service client and
 * the static upload counter. Each job keeps its own list of log records, which is guarded by a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PDF2DOCXCSCL.Properties;
using PDF2DOCXCSCL.ServiceReference1;
using System.Xml.Serialization;

namespace PDF2DOCXCSCL
{
    /// <summary>
    /// Holds the settings and progress of one file; `Status` decides which step the next call to
    /// `ProcessOneStep` performs.
    /// </summary>
    class Job
    {
        /// <summary>
        /// Upload sets `stopped` when the file is missing or the connection fails. `DownloadFile`
        /// sets `error` and turns it into `finished` with exit code -1 before the same call
        /// returns.
        /// </summary>
        internal enum jobStatus
        {
            collected = 0,
            stopped = 1,
            uploaded = 2,
            downloaded = 3,
            finished = 4,
            error = 5
        }

        /// <summary>
        /// Counts `UploadJob` calls in progress across every job; it is changed only through
        /// `Interlocked`, so concurrent jobs can update it without a lock.
        /// </summary>
        private static int _uploadCounter = 0;
          private delegate void AddJobSyncDelegate(JobResult jobResult);
          /// <summary>
          /// Shared by all jobs and taken from `Pdf2DocxHelper.client` when the type is
          /// initialised; `UploadFile` skips the upload while it is null.
          /// </summary>
          internal static WSTService2Client client = Pdf2DocxHelper.client;
       
        internal DateTime AllowedStartTime;

        #region properties

        internal int Id { get; set; }
        internal int ExitStatusCode { get; set; }
        internal string InputFile { get; set; }
        internal bool DelInFile { get; set; }
        internal bool SkipLockedFile { get; set; }
        internal string TempFile { get; set; }
        internal string OutputFile { get; set; }
        internal bool Overwrite { get; set; }
        internal string ErrorsFolder { get; set; }
        internal string Profile { get; set; }
        internal string JobGuId { get; set; }
        internal int ProcessingTimeout { get; set; }
        internal string TempFolder { get; set; }
        /// <summary>
        /// Hyphenated GUID text that names this job's own temp folder, so parallel jobs never share
        /// a folder.
        /// </summary>
        private string Guid { get; set; }

        //console params-----------
        internal string Pages { get; set; }
        internal bool UsePages { get; set; }
        internal string NewFileName { get; set; }

        private int _maxAttempts = 0;

        /// <summary>
        /// Any stored value of zero or less reads back as 1, so a job always allows at least one
        /// attempt; for example, setting -3 yields 1.
        /// </summary>
        internal int MaxAttempts
        {
            get
            {
                if (_maxAttempts > 0)
                {
                    return _maxAttempts;
                }
                
                return 1;
            }

            set { _maxAttempts = value; }
        }

        private int _waitingTime = 0;

        /// <summary>
        /// Falls back to 10 when the stored value is zero or negative, the same rule as
        /// `MaxAttempts`.
        /// </summary>
        internal int WaitingTime
        {
            get
            {
                if (_waitingTime > 0)
                {
                    return _waitingTime;
                }
                return 10;
            }

            set { _waitingTime = value; }
        }

        internal int CountAttempts { get; set; }

        private string _error;

        /// <summary>
        /// Every assignment also increments `CountAttempts`, even assigning an empty string. Code
        /// that clears the message after a success writes `_error` directly so that no attempt is
        /// counted.
        /// </summary>
        internal string Error
        {
            get { return _error; }

            set
            {
                _error = value;
                CountAttempts += 1;
            }
        }

        

        internal bool Working { get; set; }
        /// <summary>
        /// Log records for this job; `AddRecordToLog` locks on this list before adding to it.
        /// </summary>
        internal List<ErrorRecord> Errors = new List<ErrorRecord>();

        internal jobStatus Status { get; set; }
        
        #endregion

        /// <summary>
        /// `Overwrite` comes from the global helper setting rather than from a parameter. The temp
        /// folder is built under the system temp path with a fixed subfolder, the application name
        /// and this job's GUID. Every job starts in the `collected` state.
        /// </summary>
        internal Job(string inputFile, bool delInFile, string outputFile, 
            string errorFolder, string profile, int maxAttempts, int waitingTime, 
            int processingTimeout, bool skipLockedFile, string pages, bool usePages, string newFileName)
        {
            InputFile = inputFile;
            DelInFile = delInFile;
            OutputFile = outputFile;
            ErrorsFolder = errorFolder;
            Profile = profile;
            MaxAttempts = maxAttempts;
            WaitingTime = waitingTime;
            ProcessingTimeout = processingTimeout;
            SkipLockedFile = skipLockedFile;
            Overwrite = Pdf2DocxHelper.Overwrite;

            Pages = pages;
            UsePages = usePages;
            NewFileName = newFileName;
            // The default GUID format has no braces, so the trim leaves the 36-character
            // hyphenated text unchanged.
            Guid = System.Guid.NewGuid().ToString().Trim(new char[] { '{', '}' });
            TempFolder = Path.Combine(Path.GetTempPath(),"GalviVel",Resources.AppName,Guid);
            Status = jobStatus.collected;
            Working = false;
            _error = "";

        }

        /// <summary>
        /// Expands placeholders case-insensitively, and each test runs against a lower-cased copy
        /// taken before any replacement. For example, "{origname}.{origext}" with input "Scan.PDF"
        /// gives "Scan.pdf", because the extension is lower-cased and its dot is removed. `{date}`
        /// expands as year.month.day and `{time}` as hours.minutes.seconds.milliseconds.
        /// </summary>
        private string GetPathWithoutVariables(string path)
        {
            string s = path.ToLower();

            if (s.Contains("{date}"))
            {
                path = Regex.Replace(path, "{date}", DateTime.Now.ToString("yyyy.MM.dd"), RegexOptions.IgnoreCase);
            }

            if (s.Contains("{time}"))
            {
                path = Regex.Replace(path, "{time}", DateTime.Now.ToString("HH.mm.ss.fff"), RegexOptions.IgnoreCase);
            }

            if (s.Contains("{origname}"))
            {
                path = Regex.Replace(path, "{origname}", Path.GetFileNameWithoutExtension(InputFile), RegexOptions.IgnoreCase);
            }
            
            if (s.Contains("{origext}"))
            {
                path = Regex.Replace(path, "{origext}", Path.GetExtension(InputFile).ToLower().TrimStart(new char[] { '.' }), RegexOptions.IgnoreCase);
            }

            if (s.Contains("{profile}"))
            {
                path = Regex.Replace(path, "{profile}", Profile, RegexOptions.IgnoreCase);
            }

            return path;
        }
        

        /// <summary>
        /// Returns false only when the file exists and can be opened for writing. A missing file,
        /// or any failure to open it, counts as locked.
        /// </summary>
        internal static bool IsLocked(string filePath)
        {

            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream stream = File.OpenWrite(filePath))
                    {
                        stream.Close();
                    }

                    return false;
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// These two helpers wrap the shared counter so that increments and decrements stay atomic.
        /// </summary>
        private static void IncrementUploadCounter()
        {
            Interlocked.Increment(ref _uploadCounter);
        }

        private static void DecrementUploadCounter()
        {
            Interlocked.Decrement(ref _uploadCounter);
        }

         

        /// <summary>
        /// Reads the read-only attribute so that `UploadFile` can clear it before the write-open
        /// lock test.
        /// </summary>
        private static bool IsFileReadOnly(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            return fileInfo.IsReadOnly;
        }

        /// <summary>
        /// Bundles the arguments for `UploadJob`, which takes them as a plain object and casts them
        /// back. The constructor defaults `Priority` to 5 and most strings to empty; `Outext`,
        /// `Label` and `FilePath` are left null until they are set.
        /// </summary>
        private class UploadJobData
        {
            internal string Ext { get; set; }
            internal string SettingsName { get; set; }
            internal int MaxPages { get; set; }
            internal string AdditionalOutput { get; set; }
            internal string Outext { get; set; }
            internal string Label { get; set; }
            internal string FilePath { get; set; }
            internal int Priority { get; set; }
            internal string GfiName { get; set; }
            internal string Pages { get; set; }
            internal bool UsePages { get; set; }
           
            internal UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
                Pages = "";
                UsePages = false;
            }
        }

        /// <summary>
        /// Sends the whole input file as a byte array together with the profile and page settings.
        /// `JobGuId` is stored only when the service returns a non-empty GUID and a positive page
        /// count. Any exception is swallowed, so a failed upload shows up later only as the result
        /// of `GetStatus`. The counter is decremented in `finally`, so it is balanced even when the
        /// call throws.
        /// </summary>
        private void UploadJob(object data)
        {
            IncrementUploadCounter();
            try
            {
                UploadJobData param = data as UploadJobData;

                // The service receives the extension upper-cased; for example, "pdf" becomes
                // "PDF".
                JobResult jobResult = client.UploadJobEx8(param.Ext.ToUpper(), param.SettingsName, param.GfiName, param.MaxPages,
                                                      param.AdditionalOutput, param.Outext, param.Label, param.Priority, File.ReadAllBytes(param.FilePath), param.Pages, param.UsePages);

                if (!string.IsNullOrEmpty(jobResult.JobGuid) && jobResult.PageCount > 0)
                {
                    JobGuId = jobResult.JobGuid;
                }
            }
            catch
            {
            }
            finally
            {
                DecrementUploadCounter();
            }
        }

        /// <summary>
        /// Makes sure the temp folder exists on every call, before the status check, and then
        /// uploads only when the job is still `collected`. Outcomes are: `uploaded` on success,
        /// `stopped` on a missing file or a lost connection, `finished` on a skipped locked file or
        /// a conversion error. On other failures the state stays `collected` for a retry.
        /// </summary>
        internal void UploadFile()
        {

            if (!Common.TryCreateDirectory(TempFolder, true, false))
            {
                Error = Resources.FolderNotExist + ": " + TempFolder;
                return;
            }


            if (Status == jobStatus.collected)
            {
                if (File.Exists(InputFile))
                {

                    // Clears the read-only flag; otherwise `IsLocked` would fail to open the file
                    // for writing and report it as locked.
                    if (IsFileReadOnly(InputFile))
                    {
                        try
                        {
                            File.SetAttributes(InputFile, FileAttributes.Normal);
                        }
                        catch
                        {
                        }
                    }

                    // The marker file sits next to the input with ".lock" appended to the full
                    // name, so "report.pdf" gets "report.pdf.lock".
                    string lockFileName = Path.Combine(Path.GetDirectoryName(InputFile),Path.GetFileName(InputFile) + ".lock");

                   
                        // A locked input is either skipped for good or left for a later attempt,
                        // depending on `SkipLockedFile`.
                        if (IsLocked(InputFile))
                        {
                            if (SkipLockedFile)
                            {
                                try
                                {
                                        if (!File.Exists(lockFileName))
                                        {
                                            File.Create(lockFileName).Dispose();
                                        }
                                    
                                }
                                catch
                                {
                                }

                                // Exit code 1 marks a skipped file, which is distinct from the -1
                                // used for failures.
                                ExitStatusCode = 1;
                                Status = jobStatus.finished;
                                AddRecordToLog(2, "ERROR", Resources.FileIsBlocked, InputFile, Profile, "Ok", Resources.LockFileIsCreated, "");
                            }

                            else
                            {
                                // Status stays `collected`, so the next `ProcessOneStep` tests the
                                // lock again after this short pause.
                                Thread.Sleep(100);
                            }

                        }
                        else
                        {
                            //отправляем файл в облако конвертации
                            if (client != null)
                            {
                                try
                                {
                                    // -1 is passed as the page limit.
                                    int maxPages = -1;
                                    string label = Path.GetFileName(InputFile);
                                    string inExt = Path.GetExtension(InputFile).ToLower().TrimStart(new char[] { '.' });

                                    UploadJobData data = new UploadJobData
                                    {
                                        Ext = inExt,
                                        SettingsName = Profile,
                                        MaxPages = maxPages,
                                        Label = label,
                                        FilePath = InputFile,
                                        Priority = 5,
                                        GfiName = "",
                                        Pages = Pages,
                                        UsePages = UsePages
                                    };

                                    // This call runs synchronously on the current thread, so
                                    // JobGuId has already been set or left unchanged when it
                                    // returns.
                                    UploadJob(data);

                                    // Gives the service a second after the upload before the first
                                    // status query.
                                    Thread.Sleep(1000);

                                    // Status 0 means the query failed. Values from 1 to 5 are
                                    // taken as accepted, 4 means the result is ready and 6 or more
                                    // means the conversion failed.
                                    int status = GetStatus();

                                    if (status == 0)
                                    {
                                        // Assigning `Error` counts an attempt; `stopped` ends the
                                        // upload path for this job.
                                        Error = Resources.strConnectionFailed;
                                        Status = jobStatus.stopped;
                                        return;
                                    }
                                    else if (status >= 6)
                                    {
                                        // This message stays as the error only if fetching the
                                        // service's own error text throws. In that case the status
                                        // remains `collected`.
                                        Error = Resources.ErrorConverting;
                                        try
                                        {
                                            JobResult result = client.GetJob(JobGuId);
                                            // Replaces the generic message with the errors
                                            // reported for the job; this second assignment counts
                                            // another attempt.
                                            this.Error = result.Errors;
                                            Status = jobStatus.finished;
                                            MoveToErrorFolder(Error);
                                            ExitStatusCode = -1;
                                            return;
                                        }
                                        catch
                                        { }
                                    }
                                    else if (status > 0 && status <= 6)
                                    {
                                        // Clears the message without counting an attempt, since
                                        // the upload succeeded.
                                        _error = String.Empty;
                                        AddRecordToLog(2,"EVENT",Resources.eventUploaded,InputFile,Profile, "Ok", "", "");
                                        Status = jobStatus.uploaded;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The status stays `collected`, so the upload is tried again
                                    // on a later step.
                                    Error = ex.Message;
                                }
                            }
                        }

                }
                else
                {
                    // A missing input stops the job instead of leaving it to retry.
                    Error = Resources.FileNotExist;
                    Status = jobStatus.stopped;
                }
            }
        }

        /// <summary>
        /// Asks the service for the extension of the first result and returns an empty string when
        /// the call throws.
        /// </summary>
        private string GetResultExt()
        {
            try
            {
                string result = client.GetResultExt(JobGuId, 0);
                return result.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Polls once per second while the status is from 1 to 3. With `ProcessingTimeout` 60,
        /// `timeOut` counts from 0 and the loop stops when it reaches 61, so it waits at most about
        /// 61 seconds. Then it downloads, logs the failure, or performs cleanup.
        /// </summary>
        internal void DownloadFile()
        {
            //пишем ошибку если соединение не удалось или время ожидания истекло
            if (Status == jobStatus.uploaded)
            {
                int status = GetStatus();
                int timeOut = 0;
                //awaiting of the end of convertation
                while (timeOut <= this.ProcessingTimeout && status != 0 && status < 4)
                {
                    Thread.Sleep(1000);
                    timeOut++;
                    status = GetStatus();
                }
               
                // Only status 4 leads to a download; status 5 falls through to the timeout branch.
                if (status == 4)
                {
                    try
                    {
                        byte[] result = client.DownloadResult(JobGuId, 0, false);
                        if (result == null || result.Length == 0)
                        {
                            Error = Resources.DownloadFailed;
                            return;
                        }

                        // `NewFileName` replaces the file-name part of `OutputFile`, with its
                        // placeholders expanded. The extension is then replaced by the one the
                        // service reports. For example, "D:\out\a.docx" with "{origname}_conv",
                        // input "Scan.pdf" and result extension "docx" gives
                        // "D:\out\Scan_conv.docx".
                        if (!string.IsNullOrWhiteSpace(NewFileName))
                        {
                            OutputFile = GetPathWithoutVariables(Path.Combine(Path.GetDirectoryName(OutputFile), NewFileName));
                        }

                        string ext = GetResultExt();
                        OutputFile = Path.Combine(Path.GetDirectoryName(OutputFile), Path.GetFileNameWithoutExtension(OutputFile) + "." + ext);

                        //Copying of downloaded file---------------
                        
                        if (result == null || result.Length == 0)
                        {
                            Error = Resources.DownloadFailed;
                            return;
                        }
                        try
                        {

                            //-------создаем папку для вывода если ее нет--------
                            if (!Common.CreateDirectoryForFile(OutputFile, false))
                            {
                                throw new Exception(Resources.FolderNotExist + ": " + Path.GetDirectoryName(OutputFile));
                            }

                            //флаг означает что файл уже существует, нужно чтобы вывести записать в лог, что файл успешно перезаписан
                            bool isFileExist = (File.Exists(OutputFile));

                            // When `Overwrite` is off and the name is already taken, `CopyFile`
                            // writes under a numbered name instead.
                            CopyFile(result, OutputFile, Overwrite);
                            
                            Status = jobStatus.downloaded;
                            // Cleared directly so that a successful download does not count as an
                            // attempt.
                            _error = String.Empty;
                            AddRecordToLog(2, "EVENT", Resources.eventDownload,InputFile,Profile, "Ok","", Path.GetDirectoryName(OutputFile));
                            if (isFileExist && Overwrite)
                            {
                                AddRecordToLog(2, "EVENT",Resources.FileIsOverwritten,InputFile, Profile, "Ok", "", Path.GetDirectoryName(OutputFile));
                            }
                        }
                        catch (Exception ex)
                        {
                            Error = ex.Message;
                        }
                        //-----конец копирования-------------------------------------

                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                    }
                }
                else if (status == 0)
                {
                    // Connection failures are logged with type 1, and the job is then ended as an
                    // error at the bottom of this method.
                    AddRecordToLog(1,"ERROR","",InputFile,Profile, Resources.strConnectionFailed,"","");
                    Status = jobStatus.error;
                    Thread.Sleep(500);
                }
                else if (status >= 6)
                {
                    AddRecordToLog(1,"ERROR","",InputFile,Profile, Resources.ErrorConverting,"","");
                    Status = jobStatus.error;
                }
                else
                {
                    // Reached when polling ran out with the status still from 1 to 3, or when it
                    // is 5.
                    AddRecordToLog(1,"ERROR","",InputFile,Profile, Resources.TimeLimitExceeded,"","");
                    Status = jobStatus.error;
                    return;
                }
            }

            //удаление собственной временной папки вместе с файлом
            if (Status == jobStatus.downloaded)
            {
                try
                {
                    //delete temporary folder
                    if(!string.IsNullOrWhiteSpace(TempFolder))
                    {
                       
                        // The job's own temp folder is deleted with all that it holds.
                        if (Directory.Exists(TempFolder))
                        {
                            // Deleting recursively removes everything this job placed in its own
                            // folder.
                            Directory.Delete(TempFolder, true);
                            AddRecordToLog(2, "EVENT",Resources.eventDeleted,InputFile, Profile, "Ok", "", TempFolder);
                        }
                    }

                    //delete input
                    if (!(InputFile.ToUpper() == OutputFile.ToUpper() && Overwrite))
                    {
                        if (DelInFile)
                        {
                            if (File.Exists(InputFile))
                            {
                                File.Delete(InputFile);
                                AddRecordToLog(2, "EVENT",Resources.eventDeleted, InputFile, Profile, "Ok", "", "");
                            }
                        }
                    }

                    // Reaching `finished` also resets `CountAttempts`, so a job that retried and
                    // then succeeded reports zero attempts.
                    Status = jobStatus.finished;

                    _error = String.Empty;
                    CountAttempts = 0;
                }
                catch (Exception ex)
                {
                    // The status stays `downloaded`, so the next call repeats the cleanup.
                    Error = ex.Message;
                }
            }

            // Turns the transient `error` state into `finished` with exit code -1, so no job is
            // left in `error` after this method returns.
            if (Status == jobStatus.error)
            {
                Status = jobStatus.finished;
                ExitStatusCode = -1;
            }
        }

       

        /// <summary>
        /// Writes the bytes to the target path, replacing any file there when overwriting.
        /// Otherwise it picks the first free numbered name: if "a.docx" and "a_1.docx" exist, it
        /// writes "a_2.docx".
        /// </summary>
        private void CopyFile(byte[] data, string outFile, bool overwrite = true)
        {
            

                //-------создаем папку для вывода если ее нет--------
                if (!Common.CreateDirectoryForFile(outFile, false))
                {
                    throw new Exception(Resources.FolderNotExist + ": " + Path.GetDirectoryName(outFile));
                }
                //----------------------------------------------------


                if (!overwrite)
                {
                    if (File.Exists(outFile))
                    {
                        int i = 0;
                        string destFile;
                        do
                        {
                            i++;
                            destFile = Path.Combine(Path.GetDirectoryName(outFile),
                                                    Path.GetFileNameWithoutExtension(outFile)
                                                    + "_" + i + Path.GetExtension(outFile));
                        }
                        while (File.Exists(destFile));

                        outFile = destFile;
                    }

                    //-------создаем папку для вывода если ее нет повторно--------
                    if (!Common.CreateDirectoryForFile(outFile, false))
                    {
                        throw new Exception(Resources.FolderNotExist + ": " + Path.GetDirectoryName(outFile));
                    }

                }

                File.WriteAllBytes(outFile, data);
          
        }

        /// <summary>
        /// Copies the input into the errors folder, replacing a file of the same name, and then
        /// deletes the original. It also removes the temp folder. The log entry is added only when
        /// that temp folder existed, and exceptions are swallowed.
        /// </summary>
        private void MoveToErrorFolder(string error)
        {

            //-------создаем папку для вывода если ее нет--------
            if (!Common.TryCreateDirectory(ErrorsFolder, true, false))
            {
                Error = Resources.FolderNotExist + ": " + ErrorsFolder;
                return;
            }
            //----------------------------------------------------

            try
            {
                    //перемещаем файл
                    File.Copy(InputFile, Path.Combine(ErrorsFolder,Path.GetFileName(InputFile)),true);
                    File.Delete(InputFile);
                
                //удаляем временную папку
                if (Directory.Exists(TempFolder))
                {
                    Directory.Delete(TempFolder, true);
                    AddRecordToLog(1,"ERROR","",InputFile,Profile, error, Resources.MovedToErrorFolder, ErrorsFolder);
                }
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// If the upload succeeds, the status is already `uploaded` when `DownloadFile` runs, so
        /// one call can carry a job from `collected` to `finished`.
        /// </summary>
        internal void ProcessOneStep()
        {
            UploadFile();
            DownloadFile();
        }

        /// <summary>
        /// Every exception from the service maps to 0, so all callers treat any failed query as a
        /// lost connection.
        /// </summary>
        private int GetStatus()
        {
            try
            {
                return client.GetStatus(JobGuId);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Stamps each record with the current local time in the current culture and this job's
        /// `Id`. The lock keeps additions to `Errors` from overlapping when the list is read or
        /// written from another thread.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, 
            string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            lock (this.Errors)
            {
                ErrorRecord record = new ErrorRecord() 
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                    ErrorKeyword = errorKeyword,
                    ShortText = shortText,
                    InFilePath = inFile,
                    Profile = profile,
                    Id = this.Id,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder

                };

                this.Errors.Add(record);
            }
        }

    }
}
