/*
 * Static helpers for Windows file-system work: comparing and listing directories; moving, copying
 * and deleting sets of entries with cancellation and progress; guarded cleanup of folder contents;
 * volume and drive queries through kernel32 and WMI; and a few file and string helpers. The bulk
 * operations share one pattern: check the token, validate the names, resolve full paths, gather
 * the work into lists, then process the lists while feeding a ProgressGenerator.
 * CopyFilesAndFolders hands its gathered pairs to CopyFiles. DeleteFilesAndFolders hands its files
 * to DeleteFiles and orders its folders with ListSubDirsDepthFirst. GetMountedVolumes builds
 * entries with GetVolumeNameAndSerial and then adds drive details from WMI.
 */
using RENRIVAN.DbMigration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common
{
    public static class FileUtils
    {
        /// <summary>
        /// Imported Win32 call used by GetVolumeNameAndSerial. The label and file-system name are
        /// written into caller-sized StringBuilder buffers, and the serial, maximum component
        /// length and flags come back through the ref integers.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int GetVolumeInformation([MarshalAs(UnmanagedType.LPStr)]String lpRootPathName, StringBuilder lpVolumeNameBuffer, Int32 nVolumeNameSize, ref Int32 lpVolumeSerialNumber, ref Int32 lpMaximumComponentLength, ref Int32 lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, Int32 nFileSystemNameSize);

        /// <summary>
        /// Compares only the root names of the two paths, ignoring case, so "C:\data" and
        /// "c:\temp\x" count as the same volume; neither path has to exist.
        /// </summary>
        public static bool AreDirectoriesOnSameVolume(string directory1, string directory2)
        {
            var dir1 = new DirectoryInfo(directory1);
            var dir2 = new DirectoryInfo(directory2);
            return dir1.Root.Name.Equals(dir2.Root.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns true when the directory has no files or subdirectories. Only the first entry is
        /// requested, so a large directory is not listed in full. Any failure, such as a missing or
        /// unreadable path, is swallowed and also reports true.
        /// </summary>
        public static bool IsDirectoryEmpty(string path)
        {
            bool isEmpty = true;
            try
            {                
                IEnumerable<string> items = Directory.EnumerateFileSystemEntries(path);
                using (IEnumerator<string> en = items.GetEnumerator())
                {
                    isEmpty = !en.MoveNext();
                }
                return isEmpty;
            }
            catch
            {
            }
            return isEmpty;
        }

        /// <summary>
        /// Returns only the names, not full paths, of the immediate subdirectories; a missing path
        /// gives an empty list rather than an exception.
        /// </summary>
        public static List<string> GetListOfSubDirectory(string path)
        {
            List<string> subDirs = new List<string>();
            if (Directory.Exists(path))
            {
                foreach (var subDir in Directory.GetDirectories(path))
                {
                    string subDirectoryName = new DirectoryInfo(subDir).Name;
                    subDirs.Add(subDirectoryName);
                }
            }
            return subDirs;
        }

        /// <summary>
        /// Returns true if child is the parent directory itself or lies beneath it
        /// </summary>
        public static bool IsDirectoryChildOf(string parent, string child)
        {
            // Both paths are resolved to full form, and every comparison ignores case.
            string parentFullName = new DirectoryInfo(parent).FullName;
            DirectoryInfo childDir = new DirectoryInfo(child);
            if (childDir.FullName.Equals(parentFullName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Climbs from the child until its parent equals the given parent or there is no parent
            // left. For parent C:\a and child C:\a\b\c, the loop steps once to C:\a\b, whose
            // parent matches, so true is returned. For child C:\x it climbs to C:\, whose Parent
            // is null, so the result is false.
            while (childDir.Parent != null && childDir.Parent.FullName.Equals(parentFullName, StringComparison.OrdinalIgnoreCase) == false)
            {
                childDir = childDir.Parent;
            }
            return childDir.Parent != null;
        }


        /// <summary>
        /// Returns directory\requestedName if nothing of that name exists there. Otherwise it
        /// appends 0, 1, 2 and so on directly to the whole name until a free one is found. If
        /// "report.txt" is taken, "report.txt0" is tried next, so the counter lands after any
        /// extension. The path is only checked, not created or reserved.
        /// </summary>
        public static string GetAvailableDirectoryEntryPath (string directory, string requestedName)
        {
            var path = Path.Combine(directory, requestedName);
            if (Directory.Exists(path) || File.Exists(path))
            {
                var i = 0;
                var uniqueName = path + i;
                while (Directory.Exists(uniqueName) || File.Exists(uniqueName))
                {
                    uniqueName = path + (++i);
                }
                return uniqueName;
            }
            return path;
        }

        /// <summary>
        /// Removes each character that Path.GetInvalidFileNameChars reports, or swaps it for
        /// replacement. With the default empty replacement, "a:b?.txt" becomes "ab.txt". Path
        /// separators are among those characters, so this works on a single name, not on a path.
        /// </summary>
        public static string ReplaceInvalidFileChars(string filename, string replacement="")
        {
            foreach(var c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c.ToString(), replacement);
            }
            return filename;
        }

        /// <summary>
        /// Move folders and files from source to specified destination.
        /// If the specification are wrong then va put in rollback and move back all file and folders that have been move and cancel specify exception 
        /// it the folders and files specify list is null then all the folder content will be move, other wise only list of folders and files will be move.
        /// the structure of the folder will be unchange
        /// </summary>
        public static void MoveFilesAndFolders(string sourceDirPath, string destDirPath, List<string> names, bool rollBack, CancellationToken cancel, IProgress<int> progress)
        {
            // Set only when this call creates the destination, so a rollback removes a folder it
            // made and leaves an existing one in place.
            bool destCreated = false;

            cancel.ThrowIfCancellationRequested();

            // Both paths are made absolute and stripped of trailing separators before a
            // case-insensitive compare, so "C:\data\" and "c:\DATA" are rejected as the same
            // folder.
            if (Path.GetFullPath(sourceDirPath)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .TrimEnd(Path.AltDirectorySeparatorChar)
                    .Equals(Path.GetFullPath(destDirPath)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .TrimEnd(Path.AltDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Source cannot be same as destination");
            }

            // Names must be single entries directly under the source. Any character invalid in a
            // file name, separators included, rejects the whole call before anything is created or
            // moved.
            if (names != null)
            {
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                foreach (var name in names)
                {
                    foreach (var invalidChar in invalidFileNameChars)
                    {
                        if (name.Contains(invalidChar))
                        {
                            throw new ArgumentException("Name is not valid: " + name);
                        }
                    }

                }
            }
            DirectoryInfo dir = new DirectoryInfo(sourceDirPath);
            DirectoryInfo destDir = new DirectoryInfo(destDirPath);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source does not specify an existing directory");
            }

            // The destination is created before the try block. When rollBack is false, a failed
            // move leaves this new folder holding whatever reached it.
            if (!destDir.Exists)
            {
                destDir.Create();
                destCreated = true;
            }

            // One generator drives progress for this call. PrepareTicks gets the entry count and
            // 100 once the names are known, and each processed entry ticks once.
            ProgressGenerator pg = new ProgressGenerator(progress);

            // Records only entries whose move finished, which is exactly what the rollback may put
            // back; the entry being moved when a failure hits is not in it.
            List<string> movedEntries = new List<string>();
            var fullSourcePath = dir.FullName;
            var fullDestPath = destDir.FullName;
            try
            {
                // With no names given, the top-level entries of the source are listed up front, so
                // each subdirectory moves as one Directory.Move with its whole tree.
                if (names == null)
                {
                    names = new List<string>();
                    foreach (var entry in dir.EnumerateFileSystemInfos())
                    {
                        names.Add(entry.Name);
                    }
                }

                pg.PrepareTicks(names.Count, 100);

                foreach (var name in names)
                {

                    cancel.ThrowIfCancellationRequested();

                    var sourcePath = Path.Combine(fullSourcePath, name);
                    var destPath = Path.Combine(fullDestPath, name);

                    // A name that is neither a file nor a directory is passed over without error
                    // but is still recorded and ticked.
                    if (File.Exists(sourcePath))
                    {
                        File.Move(sourcePath, destPath);
                    }
                    else if (Directory.Exists(sourcePath))
                    {
                        Directory.Move(sourcePath, destPath);
                    }
                    movedEntries.Add(name);
                    pg.Tick(1);
                }

            }
            catch
            {
                // Any exception from the try block leads here, cancellation included. Entries are
                // moved back one by one; a failed one is noted and the rest are still tried. The
                // original exception is always rethrown afterwards.
                if (rollBack)
                {
                    bool rollbackFailed = false;
                    foreach (string name in movedEntries)
                    {
                        try
                        {
                            string sourcePath = Path.Combine(fullSourcePath, name);
                            string destPath = Path.Combine(fullDestPath, name);

                            if (File.Exists(destPath))
                            {
                                File.Move(destPath, sourcePath);
                            }
                            else if (Directory.Exists(destPath))
                            {
                                Directory.Move(destPath, sourcePath);
                            }
                        }
                        catch { rollbackFailed = true; }

                    }

                    // Only a destination created by this call, with every entry moved back, is
                    // removed, together with anything still left in it.
                    if (destCreated && !rollbackFailed)
                    {
                        try
                        {
                            // Recursive delete; a failure here is ignored so that it cannot
                            // replace the exception being rethrown.
                            destDir.Delete(true);
                        }
                        catch { }
                    }
                }

                //Rethrow
                throw;
            }
        }

        /// <summary>
        /// Copy folders and files from source to specified destination.
        /// it the folders and files specify list is null then all the folder content will be copied, otherwise only list of folders and files will be copied.
        /// </summary>
        public static void CopyFilesAndFolders(string sourceDirPath, string destDirPath, List<string> names, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            cancel.ThrowIfCancellationRequested();

            // Same same-folder check and single-name check as MoveFilesAndFolders.
            if (Path.GetFullPath(sourceDirPath)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .TrimEnd(Path.AltDirectorySeparatorChar)
                    .Equals(Path.GetFullPath(destDirPath)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .TrimEnd(Path.AltDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Source cannot be same as destination");
            }

            if (names != null)
            {
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                foreach (var name in names)
                {
                    foreach (var invalidChar in invalidFileNameChars)
                    {
                        if (name.Contains(invalidChar))
                        {
                            throw new ArgumentException("Name is not valid: " + name);
                        }
                    }
                }
            }

            DirectoryInfo dir = new DirectoryInfo(sourceDirPath);
            DirectoryInfo destDir = new DirectoryInfo(destDirPath);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source does not specify an existing directory");
            }

            // An existing destination is kept, and files copied into it later overwrite entries
            // with the same name.
            if (!destDir.Exists)
            {
                destDir.Create();
            }

            // Pairs of source and destination file paths; directories holds destination folder
            // paths only.
            List<Tuple<string, string>> files = new List<Tuple<string, string>>();

            List<string> directories = new List<string>();
            var fullSourcePath = dir.FullName;
            var fullDestPath = destDir.FullName;

            if (names == null)
            {
                // Destination paths are formed by replacing the full source path with the full
                // destination path, so C:\src\a\b.txt becomes C:\dst\a\b.txt. Whole subtrees are
                // gathered before anything is written.
                foreach (string subdirPath in Directory.EnumerateDirectories(fullSourcePath, "*", SearchOption.AllDirectories))
                {   
                    directories.Add(subdirPath.Replace(fullSourcePath, fullDestPath));
                }

                foreach (string filePath in Directory.EnumerateFiles(fullSourcePath, "*", SearchOption.AllDirectories))
                {
                    files.Add(Tuple.Create(filePath, filePath.Replace(fullSourcePath, fullDestPath)));
                }

            }
            else
            {
                // Named entries missing from the source are skipped silently. A named directory
                // contributes its own destination plus every folder and file beneath it.
                foreach (var name in names)
                {
                    var sourcePath = Path.Combine(fullSourcePath, name);
                    var destPath = Path.Combine(fullDestPath, name);

                    if (File.Exists(sourcePath))
                    {
                        files.Add(Tuple.Create(sourcePath, destPath));
                    }
                    else if (Directory.Exists(sourcePath))
                    {
                        directories.Add(destPath);

                        // Recursively gather all top source directories
                        foreach (string subdirPath in Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
                        {
                            directories.Add(subdirPath.Replace(fullSourcePath, fullDestPath));
                        }

                        // Recursively gather all top source files
                        foreach (string filePath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
                        {
                            files.Add(Tuple.Create(filePath, filePath.Replace(fullSourcePath, fullDestPath)));
                        }
                    }
                }
            }

            cancel.ThrowIfCancellationRequested();

            // All folders are created before any file is copied, so empty source folders also
            // appear in the destination.
            foreach (var newDir in directories)
            {
                Directory.CreateDirectory(newDir);
            }

            // Folders already created here stay if the copy fails or is cancelled.
            CopyFiles(files, cancel, progress);
        }

        /// <summary>
        /// delete all folders and files in the specify sub folder, it will never delete the specified sub folder
        /// </summary>
        public static void DeleteFilesAndFolders(string dirPath, List<string> names, bool stopOnError, CancellationToken cancel, IProgress<int> progress)
        {
            cancel.ThrowIfCancellationRequested();

            // Names go through the same single-entry check as in the move and copy methods.
            // dirPath itself is never removed, only its contents or the named entries under it.
            if (names != null)
            {
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                foreach (var name in names)
                {
                    foreach (var invalidChar in invalidFileNameChars)
                    {
                        if (name.Contains(invalidChar))
                        {
                            throw new ArgumentException("Name is not valid: " + name);
                        }
                    }
                }
            }
            DirectoryInfo rootDir = new DirectoryInfo(dirPath);

            if (!rootDir.Exists)
            {
                throw new DirectoryNotFoundException("Path does not specify an existing directory");
            }

            List<string> files = new List<string>();
            List<string> directories = new List<string>();
            var fullPath = rootDir.FullName;

            ProgressGenerator pg = new ProgressGenerator(progress);

            // Without names, every file at any depth and every subdirectory is taken, but the root
            // itself is never added.
            if (names == null)
            {
                foreach (string filePath in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
                {
                    files.Add(filePath);
                }
                // ListSubDirsDepthFirst yields children before their parents, so each folder has
                // already been emptied when the non-recursive Directory.Delete below reaches it.
                directories.AddRange(ListSubDirsDepthFirst(fullPath));
            }
            else
            {
                foreach (var name in names)
                {
                    var entryPath = Path.Combine(fullPath, name);

                    if (Directory.Exists(entryPath))
                    {
                        foreach (string filePath in Directory.EnumerateFiles(entryPath, "*", SearchOption.AllDirectories))
                        {
                            files.Add(filePath);
                        }
                        directories.AddRange(ListSubDirsDepthFirst(entryPath));
                        // Added after its own subfolders for the same reason.
                        directories.Add(entryPath);
                    }
                    else if (File.Exists(entryPath))
                    {
                        files.Add(entryPath);
                    }
                }
            }

            // Progress is reported at 10 after gathering. DeleteFiles then reports through
            // pg.ObserveTo(90), and directory ticks are prepared up to 100.
            pg.Report(10);

            cancel.ThrowIfCancellationRequested();

            DeleteFiles(files, stopOnError, cancel, pg.ObserveTo(90).NewTokenProgress());

            pg.PrepareTicks(directories.Count, 100);

            // With stopOnError false, a directory that cannot be deleted (for example because a
            // file in it survived) is skipped and still ticked. With it true, the first failure
            // propagates and the remaining directories stay.
            foreach (var directory in directories)
            {
                cancel.ThrowIfCancellationRequested();

                try
                {
                    Directory.Delete(directory);
                }
                catch
                {
                    if (stopOnError)
                    {
                        throw;
                    }
                }
                pg.Tick(1);

            }
        }

        /// <summary>
        /// Deletes the contents of path, never the folder itself, unless the guard rejects it.
        /// Errors during the deletion are swallowed by DirDeleteContentsNoErrorCheck.
        /// </summary>
        public static void SafelyCleanPath(string path)
        {
            if (FileUtils.IsNotRootOrSystemFolder(path) == true)
            {
                DirDeleteContentsNoErrorCheck(path);
            }
        }

        /// <summary>
        /// Returns false, writing the reason to the console, for empty or whitespace input, for a
        /// drive root, or for an exact match (ignoring case) of the Windows, Program Files or
        /// Program Files (x86) folder. Only those exact folders are rejected; a folder beneath one
        /// of them returns true.
        /// </summary>
        public static bool IsNotRootOrSystemFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Console.WriteLine("Invalid path.");
                return false;
            }

            // Get the full path and normalize it
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Check if the path is a root directory
            string pathRoot = Path.GetPathRoot(path);
            if (path == pathRoot)
            {
                Console.WriteLine("Path is a root drive.");
                return false;
            }

            // Define common system directories
            var systemDirs = new List<string>
            {
                Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)),
                Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
                Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
            };

            // Check if the path matches any of the system directories
            if (systemDirs.Any(sysDir => path.Equals(sysDir, StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Path is a system folder.");
                return false;
            }

            return true;
        }

         /// <summary>
         /// Deletes every file directly in dirName and, when includeSubDirs is true, every
         /// subdirectory with its contents, leaving dirName itself. Any failure, including a
         /// missing directory, ends the call silently, and entries deleted before it stay deleted.
         /// With includeSubDirs false, subdirectories and everything in them are left.
         /// </summary>
         public static void DirDeleteContentsNoErrorCheck(string dirName, bool includeSubDirs=true)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirName);
                DirectoryInfo[] subDirectoryInfo = di.GetDirectories();

                // if dir does not exists then just return
                if (di.Exists == false) {
                    return;
                }

                // delete files
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                // delete sub dirs, if requested
                if (includeSubDirs == true)
                {
                    foreach (DirectoryInfo subDirectory in subDirectoryInfo)
                    {
                        subDirectory.Delete(true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The size is read from a late-bound COM object created from a fixed class ID, whose
        /// folder object reports Size. The token is checked only once, before the COM call.
        /// </summary>
        public static long DirSize(string sourceDir, bool recurse, CancellationToken cancel = default(CancellationToken))
        {
            cancel.ThrowIfCancellationRequested();

            dynamic fso = Activator.CreateInstance(Type.GetTypeFromCLSID(
                                        new Guid("0D43FE01-F093-11CF-8940-00A0C9054228")));

            dynamic folder = fso.GetFolder(sourceDir);

            return (long)folder.Size;
        }

        /// <summary>
        /// Counts files and folders at every depth, so a folder holding one subfolder with two
        /// files gives 3. A missing directory gives 0.
        /// </summary>
        public static int DirGetNumberOfEntries(string directoryPath)
        {
            if(Directory.Exists(directoryPath)==false) { return 0; }

            var entries = Directory.EnumerateFileSystemEntries(directoryPath, "*", SearchOption.AllDirectories);
            return entries.Count();
        }

        /// <summary>
        /// Copies each (source, destination) pair, overwriting existing targets. Destination
        /// folders are created first, one after another, and then copies run at most two at a time.
        /// Pairs with a null member or a missing source file are skipped without error.
        /// </summary>
        public static void CopyFiles(List<Tuple<string, string>> files, System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            cancel.ThrowIfCancellationRequested();
            
            // If no files don't do anything
            if (files.Count == 0) { return; }

            var filesLeft = files.Count;
            // Given one tenth of the file count (250 files give 25), matching the one progress
            // tick per ten copies below.
            var tt = new TimeTracker(filesLeft / 10);
            var pg = new ProgressGenerator(progress);

            try
            {
                foreach (var file in files)
                {
                    if (file.Item2 != null)
                    {
                        var directory = Path.GetDirectoryName(file.Item2);

                        if (Directory.Exists(directory) == false)
                        {
                            Directory.CreateDirectory(directory);
                        }
                    }
                }

                cancel.ThrowIfCancellationRequested();
                // Placeholder text shown before the tracker has any timing.
                var timeRemaining = "calculating ...";
                pg.Report(10, $"Copying files{Environment.NewLine}Time remaining: {timeRemaining}{Environment.NewLine}");

                pg.PrepareTicks(filesLeft, 100);
                var ctr = 1;
                Parallel.ForEach(files,
                    new ParallelOptions()
                    {
                        MaxDegreeOfParallelism = 2,
                        CancellationToken = cancel
                    },
                    (file, state) =>
                    {
                        if (file.Item1 != null && file.Item2 != null && File.Exists(file.Item1))
                        {
                            File.Copy(file.Item1, file.Item2, true);
                            ctr++;
                        }
                        cancel.ThrowIfCancellationRequested();
                        // Progress and the time estimate are updated only when the copy counter is
                        // a multiple of ten.
                        if (ctr % 10 == 0)
                        {
                            tt.Tick();
                            timeRemaining = tt.Report.DefaultTimeSpanToString(tt.Report.TimeLeft);
                            pg.Tick($"Copying files ({ctr.ToString()}/{filesLeft.ToString()}){Environment.NewLine}Time remaining: {timeRemaining}{Environment.NewLine}", 1);
                        }
                    });
            }
            catch (AggregateException ex)
            {
                // Callers see the first underlying exception instead of the AggregateException
                // that Parallel.ForEach wraps failures in.
                throw ex.Flatten().InnerException;
            }
            finally
            {
                // Runs on success and failure alike, so progress always ends at 100 and the
                // tracker is always closed.
                pg.Report(100);
                tt.EndTransmission();
            }
        }

        /// <summary>
        /// Deletes files at most two at a time. With stopOnError false, each failure is swallowed
        /// and the loop goes on. With it true, only files that still exist are deleted, and the
        /// first exception ends the loop. An empty list returns before any progress is reported.
        /// </summary>
        public static void DeleteFiles(List<string> files, bool stopOnError, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (files.Count == 0) { return; }

            var pg = new ProgressGenerator(progress);

            string timeRemaining = "calculating ...";
            pg.Report(10, $"Deleting files{Environment.NewLine}Time remaining: {timeRemaining}{Environment.NewLine}");

            pg.PrepareTicks(files.Count, 100);
            var tt = new TimeTracker(files.Count/10);
            var ctr = 1;
            try
            {
                Parallel.ForEach(files,
                    new ParallelOptions()
                    {
                        MaxDegreeOfParallelism = 2,
                        CancellationToken = cancel
                    },
                    (file, state) =>
                    {
                        cancel.ThrowIfCancellationRequested();

                        if (stopOnError == false)
                        {
                            try
                            {
                                File.Delete(file);
                                ctr++;
                            }
                            catch
                            {
                                ;
                            }
                        }
                        else
                        {
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                                ctr++;
                            }
                        }
                        // As in CopyFiles, progress moves only when the counter is a multiple of
                        // ten. The counter starts at 1, so with fewer than nine successful
                        // deletions it never ticks.
                        if (ctr % 10 == 0)
                        {
                            tt.Tick();
                            timeRemaining = tt.Report.DefaultTimeSpanToString(tt.Report.TimeLeft);
                            pg.Tick($"Deleting files ({ctr.ToString()}/{files.Count.ToString()}){Environment.NewLine}Time remaining: {timeRemaining}{Environment.NewLine}", 1);
                        }
                    });
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten().InnerException;
            }
        }

        /// <summary>
        /// Lazily yields every subdirectory below path in post-order (children before parents)
        /// without recursion, using a stack that holds the enumerator of each level being walked.
        /// For a path holding A (which contains A1) and B: descend into A, then A1; A1 is empty, so
        /// pop and yield A1; A has nothing more, so pop and yield A; then descend into B, pop and
        /// yield B. The path itself is never yielded.
        /// </summary>
        public static IEnumerable<string> ListSubDirsDepthFirst(string path)
        {
            Stack<IEnumerator<string>> its = new Stack<IEnumerator<string>>();
            IEnumerator<string> lit = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly).GetEnumerator();
            while (true)
            {
                if (lit.MoveNext())
                {
                    its.Push(lit);
                    lit = Directory.EnumerateDirectories(lit.Current, "*", SearchOption.TopDirectoryOnly).GetEnumerator();
                }
                else
                {
                    if (!its.Any()) break;
                    lit = its.Pop();
                    // The popped enumerator still points at the folder whose children were just
                    // finished, so Current is that folder.
                    yield return lit.Current;
                }
            }
        }

        /// <summary>
        /// Returns the volume label and the serial as uppercase hex with no padding, e.g. "1A2B"
        /// for 0x1A2B; a negative serial prints its full 32-bit two's-complement form. A missing
        /// rootDir gives null rather than an exception.
        /// </summary>
        public static Tuple<string,string> GetVolumeNameAndSerial(string rootDir)
        {
            if (Directory.Exists(rootDir) == true)
            {                
                int serialNumber = 0;
                int maxComponentLength = 0;
                int fileSystemFlags = 0;
                StringBuilder volumeLabelBuilder = new StringBuilder(256);
                StringBuilder fileSystemNameBuilder = new StringBuilder(256);
                // Both buffers are passed with their 256-character capacity.
                int ret = GetVolumeInformation(
                    rootDir, volumeLabelBuilder, 256,
                    ref serialNumber, ref maxComponentLength, ref fileSystemFlags, fileSystemNameBuilder, 256);
                return new Tuple<string, string>(volumeLabelBuilder.ToString(), serialNumber.ToString("X"));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Plain record filled by GetMountedVolumes; DriveModel and DriveSerial stay empty unless
        /// the WMI pass finds the drive.
        /// </summary>
        public class VolumeInfoSummary
        {
            public string RootDir;
            public string VolumeName;
            public string VolumeSerial;
            public string DriveType;
            public string DriveModel;
            public string DriveSerial;
        }

        /// <summary>
        /// Builds one entry per ready drive whose root has the form "X:\", taking the label and
        /// serial from GetVolumeNameAndSerial. It then walks WMI from each physical disk through
        /// its partitions to its logical disks, copying the disk's model and serial onto the entry
        /// whose first two characters match the logical disk name, such as "C:". Each phase
        /// swallows its own failures, so the list may be partial or lack drive details, but it is
        /// always returned.
        /// </summary>
        public static List<VolumeInfoSummary> GetMountedVolumes()
        {
            List<VolumeInfoSummary> volumes = new List<VolumeInfoSummary>();
            try
            {
                var driveList = DriveInfo.GetDrives();
                foreach (var drive in driveList)
                {
                    if (drive.IsReady == true)
                    {
                        string rootDir = drive.RootDirectory.FullName;
                        // Only roots of the form letter, colon, backslash pass.
                        if (rootDir.Length == 3 && Char.IsLetter(rootDir[0]) && rootDir[1] == ':' && rootDir[2] == '\\')
                        {
                            var labelAndSerial = GetVolumeNameAndSerial(rootDir);
                            volumes.Add(new VolumeInfoSummary
                            {
                                RootDir = rootDir,
                                VolumeName = labelAndSerial.Item1,
                                VolumeSerial = labelAndSerial.Item2,
                                DriveType = drive.DriveType.ToString(),
                                DriveModel = "",
                                DriveSerial = "",
                            }) ;
                        }
                    }
                }
            }
            catch
            { }

            try
            {
                //Find physical model and serial number for mounted drives
                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                foreach (ManagementObject drive in query.Get())
                {
                    foreach (ManagementObject partition in new ManagementObjectSearcher($@"associators of {{Win32_DiskDrive.DeviceID='{drive["DeviceID"]}'}} where AssocClass = Win32_DiskDriveToDiskPartition").Get())
                    {
                        ManagementObjectCollection c = new ManagementObjectSearcher($@"associators of {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} where AssocClass = Win32_LogicalDiskToPartition").Get();
                        foreach (ManagementObject logical in c)
                        {
                            // The match is on the drive letter plus colon, compared
                            // case-sensitively with WMI's Name.
                            VolumeInfoSummary matched = volumes.FirstOrDefault(s => s.RootDir.Substring(0, 2).Equals(logical["Name"].ToString()));
                            if (matched != null)
                            {
                                if (drive["Model"] != null)
                                {
                                    matched.DriveModel = drive["Model"].ToString();
                                }
                                if (drive["SerialNumber"] != null)
                                {
                                    matched.DriveSerial = drive["SerialNumber"].ToString();
                                }
                            }
                        }
                    }
                }

            }
            catch
            {
            }

            return volumes;
        }

        /// <summary>
        /// Total size of the volume holding path, in whole MiB with the remainder dropped, so 500
        /// GiB gives 512000. Any failure gives 0, and the path need not exist.
        /// </summary>
        public static int GetVolumeSizeMB(string path)
        {
            try
            {
                var dr = new DriveInfo(Path.GetPathRoot(new FileInfo(path).FullName));
                return (int)(dr.TotalSize / (1024 * 1024));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same as GetVolumeSizeMB, but for the free space available to the current user.
        /// </summary>
        public static int GetVolumeFreeMB(string path)
        {
            try
            {
                var dr = new DriveInfo(Path.GetPathRoot(new FileInfo(path).FullName));
                return (int)(dr.AvailableFreeSpace / (1024 * 1024));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Size in whole MiB, truncated: 1.5 MiB gives 1, and anything under 1 MiB gives 0, the
        /// same as a missing or unreadable file.
        /// </summary>
        public static int GetFileSizeMB(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists && fileInfo.Length > 0)
                {
                    return (int)(fileInfo.Length / 1024.0 / 1024.0);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same rule in GiB, so files under 1 GiB give 0.
        /// </summary>
        public static int GetFileSizeGB(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists && fileInfo.Length > 0)
                {
                    return (int)(fileInfo.Length / 1024.0 / 1024.0 / 1024.0);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// True when the drive holding path reports ready. The path itself need not exist, and any
        /// failure while resolving it gives false.
        /// </summary>
        public static bool DriveAccessible(string path)
        {
            try
            {
                var dr = new DriveInfo(Path.GetPathRoot(new FileInfo(path).FullName));
                return (dr.IsReady);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Creates the parent folder of a file path along with any missing ancestors; the path
        /// itself is not created.
        /// </summary>
        public static void CreateDirFor(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Reads a whole file into unmanaged memory; the caller owns the returned block and must
        /// free it with Marshal.FreeHGlobal. IntPtr.Zero comes back when opening fails (length
        /// stays 0) or when the read fails (length keeps the file size). The size is cast to int.
        /// </summary>
        public static IntPtr LoadFile(string path, out int length)
        {
            var loader = new SimpleFileHandler();
            IntPtr mediaContent = IntPtr.Zero;
            length = 0;
            try
            {
                if (loader.OpenRead(path))
                {
                    length = (int)loader.FileSize();
                    // Allocate memory of the size required
                    mediaContent = Marshal.AllocHGlobal(length);
                    // Read the whole image into the memory . 
                    if (!loader.Read(mediaContent, 0, length))
                    {
                        Marshal.FreeHGlobal(mediaContent);
                        mediaContent = IntPtr.Zero;
                    }
                    return mediaContent;
                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch
            {
                // If the failure came before allocation, mediaContent is still IntPtr.Zero, which
                // FreeHGlobal ignores.
                Marshal.FreeHGlobal(mediaContent);
                throw;
            }
            finally
            {
                // Runs on every path, after the return value has been set.
                loader.Close();
            }
        }

        /// <summary>
        /// Returns the digest as 32 uppercase hex characters, with the dashes that BitConverter
        /// inserts removed.
        /// </summary>
        public static string ComputeMD5(string filepath)
        {
            using (var md5 = MD5.Create())
            {
                using (var s = File.OpenRead(filepath))
                {
                    return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// True only when the exception's HResult equals one of these two fixed values; any other
        /// exception gives false.
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            return ex.HResult == unchecked((int)0x80070070) || ex.HResult == unchecked((int)0x80070027);
        }

        /// <summary>
        /// Prefixes each listed character with a caret. The caret itself is handled first, so
        /// carets added for later characters are not escaped again: "a&amp;b^c" becomes
        /// "a&amp;b^^c" after the first pass and "a^&amp;b^^c" after the ampersand.
        /// </summary>
        public static string GetEscapedForBatPath(string path)
        {
            var escape = "^";
            var specialChars = new[] { "^", "%", "&", "`", ";", "=", "(", ")" };
            var escaped = path;
            foreach (var c in specialChars)
            {
                escaped = escaped.Replace(c, escape + c);
            }
            return escaped;
        }
    }
}
