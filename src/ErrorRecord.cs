/*
 * Holds the fields of one log entry. Program prints DateTime, ErrorKeyword, ShortText, InFilePath,
 * ErrorMessage, Action and EndFolderPath joined by " | ", skipping empty ones. It never prints
 * TypeMessage, Profile or Id.
 */
namespace PDF2DOCXCSCL
{
    /// <summary>
    /// One line of a job's log, added by Job.AddRecordToLog.
    /// </summary>
    class ErrorRecord
    {
        internal int TypeMessage { get; set; }
        internal string DateTime { get; set; }
        internal string ErrorKeyword { get; set; }
        internal string ShortText { get; set; }
        internal string InFilePath { get; set; }
        internal string Profile { get; set; }
        internal int Id { get; set; }
        internal string ErrorMessage { get; set; }
        internal string Action { get; set; }
        internal string EndFolderPath { get; set; }
    }
}
