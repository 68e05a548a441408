/*
 * Classifies a proposed export destination without throwing. The folder check reports whether a
 * folder exists and is empty. The file check reports whether a file already sits at the path. Each
 * maps failures to an enum value the caller can branch on.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using System;
    using System.IO;

    internal class ModelExportPathChecks
    {
        public enum ExportDestinationErrors
        {
            Ok,
            DirectoryNotFound,
            DirectoryNotEmpty,
            FileExists,
            Other
        }

        public static ExportDestinationErrors CheckExportFolder(string path)
        {
            try
            {
                // Any entry, whether a file or a subdirectory, counts as non-empty.
                if (Directory.GetFileSystemEntries(path).Length != 0)
                {
                    return ExportDestinationErrors.DirectoryNotEmpty;
                }

                return ExportDestinationErrors.Ok;
            }
            catch (DirectoryNotFoundException)
            {
                return ExportDestinationErrors.DirectoryNotFound;
            }
            catch (Exception)
            {
                // Other errors, such as denied access or a malformed path, become Other.
                return ExportDestinationErrors.Other;
            }
        }

        public static ExportDestinationErrors CheckExportFile(string path)
        {
            try
            {
                // File.Exists returns false rather than throwing for a bad path.
                if (File.Exists(path))
                {
                    return ExportDestinationErrors.FileExists;
                }

                return ExportDestinationErrors.Ok;
            }
            catch (Exception)
            {
                return ExportDestinationErrors.Other;
            }
        }
    }
}
