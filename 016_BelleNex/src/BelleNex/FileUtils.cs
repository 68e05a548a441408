/*
 * Moves, copies and deletes a directory's named entries, or all of its content when the name list
 * is null. It also answers questions about directories and volumes: size, emptiness, ancestry, a
 * free entry name, mounted drives and space. The three bulk operations follow one path: check
 * cancellation, reject names holding invalid file-name characters, resolve paths through
 * DirectoryInfo, build the full work list, then act while reporting through a ProgressGenerator.
 * Copy and delete hand per-file work to CopyFiles and DeleteFiles, which process two files at a
 * time via Parallel.ForEach and rethrow the first inner exception. GetMountedVolumes joins drive
 * roots from DriveInfo and the Win32 volume call with disk model and serial read from WMI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;

namespace BelleNex
{
    /// <summary>
    /// common file system utils to supplement System.IO.File
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Win32 volume query; GetMountedVolumes reads only the volume label buffer and the serial
        /// number from it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetVolumeInformation(
            [MarshalAs(UnmanagedType.LPStr)] string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            ref int lpVolumeSerialNumber,
            ref int lpMaximumComponentLength,
            ref int lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        public static bool AreDirectoriesOnSameVolume(string directory1, string directory2)
        {
            DirectoryInfo dir1 = new DirectoryInfo(directory1);
            DirectoryInfo dir2 = new DirectoryInfo(directory2);

            // Only the root names are compared, case-insensitively, so "C:\a" and "c:\b\c" count
            // as the same volume; relative paths resolve against the current directory first.
            return dir1.Root.Name.Equals(dir2.Root.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// test if directory is empty
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsDirectoryEmpty(string path)
        {
            // Starts true so that a path that throws while being listed, such as a missing or
            // unreadable one, is reported as empty.
            bool isEmpty = true;
            try
            {
                isEmpty = !Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch { }
            return isEmpty;
        }

        /// <summary>
        /// Test if child is a child of parent
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="child"></param>
        /// <returns></returns>
        public static bool IsDirectoryChildOf(string parent, string child)
        {
            // using Dirctorytinfo to remove directory separator characters in the end
            string dir1Full = new DirectoryInfo(parent).FullName;
            DirectoryInfo childDir = new DirectoryInfo(child);
            // A child equal to the parent, after normalisation and ignoring case, counts as its
            // own child.
            if (childDir.FullName.Equals(dir1Full, StringComparison.OrdinalIgnoreCase))
                return true;

            // Climbs until the current directory's parent is the target or the root is passed.
            // Example: parent C:\a, child C:\a\b\c steps from c to b, whose parent is C:\a, so the
            // loop stops and the method returns true; for child C:\x it climbs until Parent is
            // null and returns false.
            while (childDir.Parent != null && !childDir.Parent.FullName.Equals(dir1Full, StringComparison.OrdinalIgnoreCase))
            {
                childDir = childDir.Parent;
            }

            return childDir.Parent != null;
        }

        public static string GetAvailableDirectoryEntryPath(string directory, string requestedName)
        {
            string path = Path.Combine(directory, requestedName);
            // A name taken by either a file or a directory counts as occupied.
            if (Directory.Exists(path) || File.Exists(path))
            {
                int cnt = 0;
                // The counter is appended with no separator: if "log" exists the candidates are
                // "log0", "log1" and so on until one is free in both the file and directory sense.
                string candidatePath = path + cnt;
                while (Directory.Exists(candidatePath) || File.Exists(candidatePath))
                {
                    candidatePath = path + (++cnt);
                }
                return candidatePath;
            }
            return path;
        }

        /// <summary>
        /// move folder contents from source to dest
        /// </summary>
        /// <param name="sourceDirPath">path of source folder</param>
        /// <param name="destDirPath">path of destination folder</param>
        /// <param name="names"></param>
        public static void MoveFilesAndFolders(string sourceDirPath, string destDirPath, List<string> names, 
                                               bool rollBack, CancellationToken cancel, System.IProgress<int> progress)
        {
            // Records whether this call created the destination, so a rollback removes only a
            // folder it made itself.
            bool destIsNew = false;
            cancel.ThrowIfCancellationRequested();

            // Full paths are compared with trailing separators trimmed and case ignored, so
            // "C:\data\" and "c:\DATA" are rejected as the same folder.
            if (Path.GetFullPath(sourceDirPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar)
                .Equals(Path.GetFullPath(destDirPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Source cannot be same as destination");
            }
            // cehck for invalid name
            if (names != null)
            {
                // Names are checked against file-name characters, so a name holding a separator
                // such as "a\b" is rejected; one bad name throws before anything is moved.
                var invalidChars = Path.GetInvalidFileNameChars();
                foreach (string name in names)
                {
                    foreach (char c in invalidChars)
                    {
                        if (name.Contains(c))
                            throw new ArgumentException("Name is not valid: " + name);
                    }
                }
            }


            DirectoryInfo source = new DirectoryInfo(sourceDirPath);
            DirectoryInfo dest = new DirectoryInfo(destDirPath);

            // Check if the source directory exists
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source does not specify an existing directory");
            }

            if (!dest.Exists)
            {
                dest.Create();
                destIsNew = true;
            }

            // Progress is driven per moved name, with ticks prepared below once the final name
            // count is known.
            var progGen = new ProgressGenerator(progress);

            // list of successfully moved names
            var processed = new List<string>();
            // Full names are used so the combined paths are absolute and the rollback addresses
            // exactly the same locations.
            string realSource = source.FullName;
            string realTarget = dest.FullName;
            try
            {
                // With no names given, every top-level entry of the source is moved; listing
                // happens inside the try so a listing failure still passes through the rollback
                // handler, with nothing yet processed.
                if (names == null)
                {
                    names = new List<string>();
                    foreach (FileSystemInfo info in source.EnumerateFileSystemInfos())
                    {
                        names.Add(info.Name);
                    }
                }

                progGen.PrepareTicks(names.Count, 100);
                foreach (string name in names)
                {
                    cancel.ThrowIfCancellationRequested();
                    string processingPath = Path.Combine(realSource, name);
                    string processingToPath = Path.Combine(realTarget, name);
                    // A name that is neither a file nor a directory is skipped, but it is still
                    // recorded and ticked. File.Move and Directory.Move throw if the target name
                    // already exists, which sends control to the catch block.
                    if (File.Exists(processingPath))
                    {
                        File.Move(processingPath, processingToPath);
                    }
                    else if (Directory.Exists(processingPath))
                    {
                        Directory.Move(processingPath, processingToPath);
                    }
                    processed.Add(name);
                    progGen.Tick();
                }
            }
            catch
            {
                // Rollback moves each processed entry back from destination to source; a failure
                // on one entry is swallowed but flagged so the remaining entries are still tried.
                if (rollBack)
                {
                    bool rollbackFailed = false;
                    foreach (string name in processed)
                    {
                        try
                        {
                            string processingPath = Path.Combine(realSource, name);
                            string processingToPath = Path.Combine(realTarget, name);
                            if (File.Exists(processingToPath))
                            {
                                File.Move(processingToPath, processingPath);
                            }
                            else if (Directory.Exists(processingToPath))
                            {
                                Directory.Move(processingToPath, processingPath);
                            }
                        }
                        catch { rollbackFailed = true; }
                    }
                    // The new destination is deleted recursively only when every move-back
                    // succeeded, so entries left behind in it are never deleted along with it.
                    if (destIsNew && !rollbackFailed)
                    {
                        try
                        {
                            dest.Delete(true);
                        }
                        catch { }
                    }
                }
                // The original exception always propagates, whether or not a rollback ran.
                throw;
            }
        }

        /// <summary>
        /// Unlike the move, a copy has no rollback: files already copied stay in place if a later
        /// step fails or is cancelled.
        /// </summary>
        public static void CopyFilesAndFolders(string sourceDirPath, string destDirPath, List<string> names, CancellationToken cancel, System.IProgress<int> progress)
        {
            cancel.ThrowIfCancellationRequested();
            // Same normalised, case-insensitive comparison as in MoveFilesAndFolders.
            if (Path.GetFullPath(sourceDirPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar)
                .Equals(Path.GetFullPath(destDirPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Source cannot be same as destination");
            }

            // cehck for invalid name
            if (names != null)
            {
                var invalidChars = Path.GetInvalidFileNameChars();
                foreach (string name in names)
                {
                    foreach (char c in invalidChars)
                    {
                        if (name.Contains(c))
                            throw new ArgumentException("Name is not valid: " + name);
                    }
                }
            }


            DirectoryInfo source = new DirectoryInfo(sourceDirPath);
            DirectoryInfo dest = new DirectoryInfo(destDirPath);

            // Check if the source directory exists
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source does not specify an existing directory");
            }
            if (!dest.Exists)
            {
                dest.Create();
            }

            // collect file to copy to destination
            var fileCopyOps = new List<Tuple<string, string>>();

            // Get the files in the source directory and copy to the destination directory
            var subDirs = new List<string>();

            // The whole plan of folders to create and file pairs to copy is built before anything
            // is written.
            string realSource = source.FullName;
            string realTarget = dest.FullName;

            // if full copy
            if (names == null)
            {
                // A full copy mirrors every subdirectory, empty ones included, by swapping the
                // source prefix for the target prefix. Example: source C:\s and target D:\t map
                // C:\s\a\f.txt to D:\t\a\f.txt.
                foreach (string dir in Directory.EnumerateDirectories(realSource, "*", SearchOption.AllDirectories))
                {
                    subDirs.Add(dir.Replace(realSource, realTarget));
                }
                foreach (string file in Directory.EnumerateFiles(realSource, "*", SearchOption.AllDirectories))
                {
                    fileCopyOps.Add(Tuple.Create(file, file.Replace(realSource, realTarget)));
                }
            }
            else
            {
                foreach (string toCopy in names)
                {
                    string processingPath = Path.Combine(realSource, toCopy);
                    string processingToPath = Path.Combine(realTarget, toCopy);

                    if (File.Exists(processingPath))
                    {
                        fileCopyOps.Add(Tuple.Create(processingPath, processingToPath));
                    }
                    else if (Directory.Exists(processingPath))
                    {
                        // The named folder itself is added so that even an empty folder is
                        // recreated at the destination.
                        subDirs.Add(processingToPath);
                        foreach (string dir in Directory.EnumerateDirectories(processingPath, "*", SearchOption.AllDirectories))
                        {
                            subDirs.Add(dir.Replace(realSource, realTarget));
                        }
                        foreach (string file in Directory.EnumerateFiles(processingPath, "*", SearchOption.AllDirectories))
                        {
                            fileCopyOps.Add(Tuple.Create(file, file.Replace(realSource, realTarget)));
                        }
                    }
                }
            }

            // Last cancellation check before the destination is changed.
            cancel.ThrowIfCancellationRequested();

            // create directorise first
            foreach (string dir in subDirs)
            {
                // CreateDirectory also makes missing parents and does nothing for a folder that
                // already exists, so the order of subDirs does not matter.
                Directory.CreateDirectory(dir);
            }

            // then copy
            CopyFiles(fileCopyOps, cancel, progress);
        }

        /// <summary>
        /// Files are deleted before directories because Directory.Delete without the recursive flag
        /// only removes empty folders. Progress runs to 10 after listing, to 90 while files are
        /// deleted, and to 100 while folders are removed.
        /// </summary>
        public static void DeleteFilesAndFolders(string dirPath, List<string> names, bool stopOnError, CancellationToken cancel, System.IProgress<int> progress)
        {
            cancel.ThrowIfCancellationRequested();
            // cehck for invalid name
            if (names != null)
            {
                var invalidChars = Path.GetInvalidFileNameChars();
                foreach (string name in names)
                {
                    foreach (char c in invalidChars)
                    {
                        if (name.Contains(c))
                            throw new ArgumentException("Name is not valid: " + name);
                    }
                }
            }

            var parent = new DirectoryInfo(dirPath);
            if (!parent.Exists)
            {
                throw new DirectoryNotFoundException("Path does not specify an existing directory");
            }

            var files = new List<string>();
            var dirs = new List<string>();

            string realParent = parent.FullName;

            var progGen = new ProgressGenerator(progress);
            // if no items list were supplied, simply delete entire content
            if (names == null)
            {
                foreach (string file in Directory.EnumerateFiles(realParent, "*", SearchOption.AllDirectories))
                {
                    files.Add(file);
                }
                // The list is fully materialised here before anything is deleted. Children come
                // before their parents, and dirPath itself is not included, so a full delete
                // empties the folder but keeps it.
                dirs.AddRange(ListSubDirsDepthFirst(realParent));
            }
            else
            {
                foreach (string toDelete in names)
                {
                    string processingPath = Path.Combine(realParent, toDelete);
                    if (Directory.Exists(processingPath))
                    {
                        foreach (string file in Directory.EnumerateFiles(processingPath, "*", SearchOption.AllDirectories))
                        {
                            files.Add(file);
                        }
                        // Subfolders come first and the named folder last, so each one is empty by
                        // the time its turn comes.
                        dirs.AddRange(ListSubDirsDepthFirst(processingPath));
                        // add the folder itself
                        dirs.Add(processingPath);
                    }
                    else if (File.Exists(processingPath))
                    {
                        files.Add(processingPath);
                    }
                }
            }

            progGen.Report(10);
            cancel.ThrowIfCancellationRequested();
            // delete files first
            DeleteFiles(files, stopOnError, cancel, progGen.ObserveTo(90).NewIntProgress());
            // then delete directories
            progGen.PrepareTicks(dirs.Count, 100);
            foreach (string dir in dirs)
            {
                cancel.ThrowIfCancellationRequested();

                // With stopOnError false a folder that cannot be removed is skipped, for example
                // one still holding a file whose deletion failed.
                try { Directory.Delete(dir); }
                catch
                {
                    if (stopOnError)
                        throw;
                }
                progGen.Tick();
            }
        }

        /// <summary>
        /// Subdirectories are listed before the files are deleted. The first exception anywhere
        /// ends the method silently, leaving the remaining entries in place; with includeSubDirs
        /// false only the top-level files are removed.
        /// </summary>
        public static void DirDeleteContentsNoErrorCheck(string dirName, bool includeSubDirs = true)
        {
            try
            {
                var dir = new DirectoryInfo(dirName);
                if (dir.Exists == false) return;

                var info = dir.GetDirectories();

                foreach (var file in dir.GetFiles())
                    file.Delete();

                if (includeSubDirs)
                    foreach (var subDir in info)
                        subDir.Delete(true);
            }
            catch { }
        }

        /// <summary>
        /// Sums the byte lengths of the files in sourceDir and, when recurse is set, of every
        /// nested folder. A missing directory throws from Directory.GetFiles.
        /// </summary>
        public static long DirSize(string sourceDir, bool recurse, CancellationToken cancel = default(CancellationToken))
        {
            long size = 0;
            cancel.ThrowIfCancellationRequested();
            // Add file sizes.
            string[] fileEntries = Directory.GetFiles(sourceDir);
            foreach (string fileName in fileEntries)
            {
                Interlocked.Add(ref size, new FileInfo(fileName).Length);
            }

            if (recurse)
            {
                string[] subdirEntries = Directory.GetDirectories(sourceDir);
                foreach (string subdir in subdirEntries)
                {
                    // ignore symlinks
                    if ((File.GetAttributes(subdir) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                    {
                        size += DirSize(subdir, true, cancel);
                    }
                    cancel.ThrowIfCancellationRequested();
                }
            }
            return size;
        }

        /// <summary>
        /// Counts files and folders at every depth. Example: a folder holding one file and one
        /// subfolder with two files gives 4; a missing path gives 0.
        /// </summary>
        public static int DirGetNumberOfEntries(string directoryPath)
        {
            if (!Directory.Exists(directoryPath)) return 0;
            return Directory.EnumerateFileSystemEntries(directoryPath, "*", SearchOption.AllDirectories).Count();
        }

        /// <summary>
        /// Copy list of files to destined location
        /// </summary>
        /// <param name="files">First item is full file path, second item is the full dest path</param>
        public static void CopyFiles(List<Tuple<string, string>> files, CancellationToken cancel, System.IProgress<int> progress)
        {
            cancel.ThrowIfCancellationRequested();

            // An empty list returns before any progress is reported.
            if (files.Count == 0) return;

            int filesCount = files.Count;


            var pg = new ProgressGenerator(progress);

            try
            {
                // first, create directories for files
                foreach (var file in files)
                {
                    // Entries with a null destination get no directory and are not copied, but are
                    // still ticked.
                    if (file.Item2 != null)
                    {
                        string directoryName = Path.GetDirectoryName(file.Item2);
                        if (!Directory.Exists(directoryName))
                            Directory.CreateDirectory(directoryName);
                    }
                }
                cancel.ThrowIfCancellationRequested();
                // 10 is reported once the target folders exist; the copies then fill the range up
                // to 100.
                pg.Report(10);

                pg.PrepareTicks(filesCount, 100);
                // see http://blogs.msdn.com/b/pfxteam/archive/2009/10/21/9841162.aspx
                System.Threading.Tasks.Parallel.ForEach(
                            files,
                            new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancel },
                            (file, state) =>
                            {
                                if (file.Item1 != null && file.Item2 != null)
                                {
                                    if (File.Exists(file.Item1))
                                        File.Copy(file.Item1, file.Item2, true);
                                }
                                cancel.ThrowIfCancellationRequested();
                                pg.Tick();
                            });
            }
            catch (AggregateException ae)
            {
                // throw the root cause expcetion
                throw ae.Flatten().InnerException;
            }
        }

        /// <summary>
        /// With stopOnError false each delete's exception is swallowed. Otherwise only files that
        /// still exist are deleted, and the first failure is rethrown unwrapped, as in CopyFiles.
        /// </summary>
        public static void DeleteFiles(List<string> files, bool stopOnError, CancellationToken cancel, System.IProgress<int> progress)
        {
            if (files.Count == 0) return;
            int filesCount = files.Count;

            var pg = new ProgressGenerator(progress);
            pg.PrepareTicks(filesCount, 100);
            try
            {
                System.Threading.Tasks.Parallel.ForEach(
                            files,
                            new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancel },
                            (file, state) =>
                            {
                                cancel.ThrowIfCancellationRequested();
                                if (stopOnError == false)
                                {
                                    try { File.Delete(file); } catch { }
                                }
                                else if (File.Exists(file))
                                {
                                    File.Delete(file);
                                }
                                pg.Tick();
                            });
            }
            catch (AggregateException ae)
            {
                // throw the root cause expcetion
                throw ae.Flatten().InnerException;
            }

        }


        /// <summary>
        /// Yields every subdirectory under path in post-order, children before their parent,
        /// without recursion; path itself is never yielded. Example: with a\b and c under path the
        /// order is a\b, a, c. Listing is lazy, so callers that delete while iterating would change
        /// what is still to be listed.
        /// </summary>
        public static IEnumerable<string> ListSubDirsDepthFirst(string path)
        {
            Stack<IEnumerator<string>> stack = new Stack<IEnumerator<string>>();

            var enumerator = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly).GetEnumerator();

            while (true)
            {
                while (enumerator.MoveNext())
                {
                    stack.Push(enumerator);
                    // Descends into the child just found; the parent's enumerator waits on the
                    // stack with Current still pointing at that child.
                    enumerator = Directory.EnumerateDirectories(enumerator.Current, "*", SearchOption.TopDirectoryOnly).GetEnumerator();
                }

                if (stack.Any())
                {
                    enumerator = stack.Pop();
                    // The popped enumerator's Current is a folder whose whole subtree has already
                    // been yielded, so it can be yielded now and its siblings resumed on the next
                    // pass.
                    yield return enumerator.Current;
                }
                else
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// One row per mounted lettered drive; DriveModel and DriveSerial stay empty unless the WMI
        /// pass finds a physical disk holding that drive.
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

        public static List<VolumeInfoSummary> GetMountedVolumes()
        {
            var summaries = new List<VolumeInfoSummary>();

            // Both 256-character buffers are reused for every drive.
            var volNameBuffer = new StringBuilder(256);
            var fsNameBuffer = new StringBuilder(256);
            foreach (var drive in DriveInfo.GetDrives())
            {
                if ((drive.IsReady))
                {
                    string dirPath = drive.RootDirectory.FullName;
                    // ensure it is a C:\ format
                    if (dirPath.Length == 3 && char.IsLetter(dirPath[0]) && dirPath[1] == ':' && dirPath[2] == '\\')
                    {
                        // Only a ready drive whose root has the form letter, colon, backslash is
                        // queried and kept.
                        int serial = 0, maxNameLen = 0, fileFlags = 0;
                        GetVolumeInformation(dirPath, volNameBuffer, 256, ref serial, ref maxNameLen, ref fileFlags, fsNameBuffer, 256);

                        // The serial is formatted as uppercase hex from a signed int, so a serial
                        // of -1 appears as "FFFFFFFF".
                        var info = new VolumeInfoSummary
                        {
                            RootDir = dirPath,
                            VolumeName = volNameBuffer.ToString(),
                            VolumeSerial = serial.ToString("X"),
                            DriveType = drive.DriveType.ToString(),
                            DriveModel = "", // add later
                            DriveSerial = ""  // add later
                        };
                        summaries.Add(info);
                    }
                }
            }

            // Walks WMI from each physical disk to its partitions and from each partition to its
            // logical disks, copying the disk's model and serial onto the matching summary.
            using (var search = new ManagementObjectSearcher("select * from Win32_DiskDrive"))
            {
                foreach (ManagementObject drive in search.Get())
                {
                    foreach (ManagementObject partition in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", drive["DeviceID"])).Get())
                    {
                        using (var logicalQuery = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass = Win32_LogicalDiskToPartition", partition["DeviceID"])))
                        {
                            foreach (ManagementObject logical in logicalQuery.Get())
                            {
                                // A logical disk's Name, such as "C:", is matched against the
                                // first two characters of RootDir, such as "C:\"; logical disks
                                // absent from the list are ignored.
                                var summary = summaries.FirstOrDefault(s => s.RootDir.Substring(0, 2).Equals(logical["Name"].ToString()));
                                if (summary != null)
                                {
                                    // A missing property leaves the empty string set earlier.
                                    if (drive["Model"] != null) summary.DriveModel = drive["Model"].ToString();
                                    if (drive["SerialNumber"] != null) summary.DriveSerial = drive["SerialNumber"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            return summaries;
        }

        /// <summary>
        /// Resolves the root of the path's volume and converts the total bytes to whole megabytes
        /// by dividing by 1,048,576. Example: 500,107,862,016 bytes gives 476,940. Any failure
        /// returns 0.
        /// </summary>
        public static int GetVolumeSizeMB(string path)
        {
            try
            {
                var rootDir = Path.GetPathRoot(new FileInfo(path).FullName);
                var drive = new DriveInfo(rootDir);
                return (int)(drive.TotalSize / (1024 * 1024));
            }
            catch { return 0; }
        }

        public static int GetVolumeFreeMB(string path)
        {
            try
            {
                var rootDir = Path.GetPathRoot(new FileInfo(path).FullName);
                var drive = new DriveInfo(rootDir);
                // AvailableFreeSpace is the space open to the current user, which can be less than
                // the volume's total free space when quotas apply; any failure returns 0.
                return (int)(drive.AvailableFreeSpace / (1024 * 1024));
            }
            catch { return 0; }
        }

        public static void CreateDirFor(string path)
        {
            // Takes the folder part of a file path and creates it, parents included, when it does
            // not exist yet.
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

    }

}
