using System;
using System.IO;

namespace PDF2DOCXCSCL
{
    static class Common
    {
        /// <summary>
        /// With create set, a missing folder is created. Returns whether the folder exists
        /// afterwards; a missing or empty path returns false. With showError set, the reason of a
        /// failed creation is written to the console.
        /// </summary>
        internal static bool TryCreateDirectory(string path, bool create, bool showError)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                if (create && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                if (showError)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }

            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates the folder of the file when it is missing and returns whether it exists
        /// afterwards.
        /// </summary>
        internal static bool CreateDirectoryForFile(string filePath, bool showError)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            return TryCreateDirectory(Path.GetDirectoryName(filePath), true, showError);
        }
    }
}
