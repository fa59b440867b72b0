/*
 * Moves files out of an installation tree into a separate folder when a per-language CSV manifest
 * does not list their path, or lists it without their MD5 hash, and can also move a whole tree
 * over a destination while backing up the files it replaces. LoadMasterFile reads each manifest
 * once into the shared MasterFileLists cache. CopyFilesUsingMd5Recursively loads its manifest
 * before using it, and IsFilePresentInMd5List reads the same cache, so a manifest must be loaded
 * before that lookup. Manifest keys are compared with lowercased GetRelativePath results in the
 * ".\dir\file" form.
 */
namespace Installer.InstallTools
{
    using Installer.InstallerUtil;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;

    #region Tool

    public class Md5Utilities
    {
        /// <summary>
        /// Resolved against the executing assembly's directory; {0} is the language and {1} the
        /// manifest name, so "en" and "core" give MasterFileLists\en_core.csv.
        /// </summary>
        private const string MasterFilePathFormat = @"MasterFileLists\{0}_{1}.csv";
        /// <summary>
        /// Keyed by manifest name; each value maps a lowercased relative path to the lowercase hex
        /// MD5 hashes accepted for it.
        /// </summary>
        public ConcurrentDictionary<string, Dictionary<string, List<string>>> MasterFileLists { get; private set; }

        /// <summary>
        /// Despite the log wording, files are moved, not copied, and keep their subfolders under
        /// destinationFolder. Returns false if the manifest cannot be loaded or any step throws;
        /// files moved before an exception stay moved.
        /// </summary>
        public bool CopyFilesUsingMd5Recursively(string productInstallationPath, string folderToProcess,
            string destinationFolder, string extensionsToFilter, string subDirectoriesToFilter, string productLanguage, string masterFileListFileName)
        {
            var filesMoved = 0;
            try
            {
                if (!LoadMasterFile(productLanguage, masterFileListFileName))
                {
                    return false;
                }
                var allFilesInSource = GetFilesWithFilters(folderToProcess, extensionsToFilter, subDirectoriesToFilter);

                if (allFilesInSource.Count > 0)
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                foreach (var fileInfo in allFilesInSource)
                {
                    // For install path C:\App and file C:\App\bin\a.dll this gives ".\bin\a.dll",
                    // the manifest key form. The next line gives "bin\a.dll" relative to
                    // folderToProcess, without the prefix and with its case kept.
                    var relativePathFromInstall = GetRelativePath(productInstallationPath, fileInfo.FullName).ToLowerInvariant();
                    var relativePathToMove = GetRelativePath(folderToProcess, fileInfo.FullName, true);
                    var sourceDirectory = Path.GetDirectoryName(relativePathToMove);

                    if (sourceDirectory == null)
                    {
                        continue;
                    }

                    if (MasterFileLists[masterFileListFileName].ContainsKey(relativePathFromInstall))
                    {
                        // Only reached when the relative path is a key of the manifest named in
                        // this call; paths listed only in other loaded manifests count as unlisted.
                        var md5Hashs = MasterFileLists[masterFileListFileName][relativePathFromInstall];
                        // BitConverter yields uppercase hex, so the hash is lowercased to match
                        // the manifest values, which were lowercased at load.
                        var md5HashOfFile = GetFileMD5Hash(fileInfo).ToLowerInvariant();

                        // The file matches none of the hashes listed for its path, so it is moved.
                        if (!md5Hashs.Contains(md5HashOfFile))
                        {
                            Directory.CreateDirectory(Path.Combine(destinationFolder, sourceDirectory));
                            File.Move(fileInfo.FullName, Path.Combine(destinationFolder, relativePathToMove));
                            filesMoved++;
                        }
                    }
                    else
                    {
                        // A file whose path the manifest does not list is always moved, whatever
                        // its content.
                        Directory.CreateDirectory(Path.Combine(destinationFolder, sourceDirectory));
                        File.Move(fileInfo.FullName, Path.Combine(destinationFolder, relativePathToMove));
                        filesMoved++;
                    }
                }

                SetupLog.Write($"CopyFilesUsingMd5Recursively: -- Executed Successfully. {filesMoved} Files were copied.");
                return true;
            }
            catch (Exception ex)
            {
                SetupLog.Write("Exception in CopyFilesUsingMd5Recursively: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both filters are comma-separated lists. A file is dropped when its lowercased directory
        /// path contains an excluded entry, or when its extension contains a listed one; ".log"
        /// therefore also removes ".logx" files.
        /// </summary>
        private List<FileInfo> GetFilesWithFilters(string inputDirectory, string extensionsToFilter, string subDirectoriesToExclude)
        {
            var directoriesToExcludeList = subDirectoriesToExclude.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var directory = new DirectoryInfo(inputDirectory);
            var filteredFiles = ExcludeFiles(directory, directoriesToExcludeList);
            var extentionsList = extensionsToFilter.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (directory.Exists)
            {
                filteredFiles.RemoveAll(f => extentionsList.Any(c => f.Extension.ToLowerInvariant().Contains(c.ToLowerInvariant())));
            }

            return filteredFiles;
        }

        private List<FileInfo> ExcludeFiles(DirectoryInfo directory, List<string> directoriesToExclude)
        {
            var filteredFiles = directory.GetFiles("*.*", SearchOption.AllDirectories).ToList();
            foreach (var directoryToExclude in directoriesToExclude)
            {
                // Substring matching on the full path: excluding "temp" also drops files under a
                // folder named "templates".
                filteredFiles.RemoveAll(f => f.DirectoryName.ToLowerInvariant().Contains(directoryToExclude.ToLowerInvariant()));
            }

            return  filteredFiles;
        }
        
        /// <summary>
        /// Manifest keys were lowercased at load, so the name is lowercased before lookup. Every
        /// loaded manifest is searched, and the name must be in ".\dir\file" form to match.
        /// </summary>
        public bool IsFilePresentInMd5List(string fileName)
        {
            if (fileName == null)
            {
                return false;
            }

            fileName = fileName.ToLowerInvariant();
            return MasterFileLists.Values.Any(dictionary => dictionary.ContainsKey(fileName));
        }

        /// <summary>
        /// Returns true when the manifest is already cached or has just been loaded. Returns false
        /// when the CSV is missing or reading it throws.
        /// </summary>
        public bool LoadMasterFile(string productLanguage, string masterFileName)
        {
            try
            {
                if (MasterFileLists == null)
                {
                    MasterFileLists = new ConcurrentDictionary<string, Dictionary<string, List<string>>>();
                }

                // The cache is keyed by manifest name only, so a later call with another language
                // reuses the first language's list.
                if (MasterFileLists.ContainsKey(masterFileName))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(productLanguage))
                {
                    productLanguage = "en";
                    GlobalLog.LogWarning("Could not find a product language string, defaulting to English (en).");
                }

                var currentDllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Be sure that the current directory was found before going any further
                if (currentDllDirectory != null)
                {
                    var masterFileListFile = new FileInfo(Path.Combine(currentDllDirectory, string.Format(MasterFilePathFormat, productLanguage, masterFileName)));

                    if (!masterFileListFile.Exists)
                    {
                        GlobalLog.LogWarning(@"Could not find manifest file: {0}", masterFileListFile.FullName);
                        return false;
                    }

                    using (var file = new StreamReader(masterFileListFile.OpenRead()))
                    {
                        var masterFileList = new Dictionary<string, List<string>>();

                        while (!file.EndOfStream)
                        {
                            // A line such as ".\bin\a.dll","h1|h2" becomes key ".\bin\a.dll" with
                            // hashes [h1, h2], both quote-stripped and lowercased.
                            var line = file.ReadLine()?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                            // A blank line or one with fewer than two fields is skipped; a
                            // duplicate path throws, and the whole manifest is then discarded by
                            // the catch below.
                            if (line != null && line.Length > 1) masterFileList.Add(line[0].Replace("\"", "").ToLowerInvariant(), line[1].Replace("\"", "").ToLowerInvariant().Split('|').ToList());
                        }

                        // TryAdd keeps an entry another thread stored under the same name first.
                        MasterFileLists.TryAdd(masterFileName, masterFileList);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError("Error while loading the master file lists.", "Master File Lists", "Load Master File Lists", ex.Source);
                GlobalLog.LogError(ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Hashes the whole file as a stream and returns 32 uppercase hex characters with no
        /// separators.
        /// </summary>
        private string GetFileMD5Hash(FileInfo fileInfo)
        {
            using (var stream = File.OpenRead(fileInfo.FullName))
            {
                using (var md5 = MD5.Create())
                {
                    var hashOfFile = md5.ComputeHash(stream);
                    return BitConverter.ToString(hashOfFile).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// A trailing backslash is ensured so Uri treats the reference as a directory; without it,
        /// the last segment would be dropped from the base. MakeRelativeUri returns an escaped,
        /// slash-separated path, which is unescaped. Any "../" steps are removed, and ".\" is
        /// prefixed unless trimStart is set. Example: C:\App and C:\App\My Dir\a.dll give
        /// "My%20Dir/a.dll", then ".\My Dir\a.dll".
        /// </summary>
        public static string GetRelativePath(string referencePath, string path, bool trimStart = false)
        {
            if (referencePath == null) throw new ArgumentNullException(nameof(referencePath));

            if (!referencePath.EndsWith(@"\"))
            {
                referencePath = referencePath.Insert(referencePath.Length, @"\");
            }

            Uri pathUri = new Uri(referencePath);

            Uri relativeUri = new Uri(path);
            string relativePath = Uri.UnescapeDataString(pathUri.MakeRelativeUri(relativeUri).ToString());

            relativePath = relativePath.Replace("../", string.Empty);

            if (!trimStart && !referencePath.StartsWith(@".\"))
            {
                relativePath = relativePath.Insert(0, @".\");
            }

            relativePath = relativePath.Replace(@"/", @"\");

            return relativePath;
        }

        /// <summary>
        /// Moves every file under folderToProcess into destinationFolder, with no filters or
        /// manifest check. A file already at the destination is first copied to the same relative
        /// path under backupFolder, overwriting any earlier backup.
        /// </summary>
        public bool CopyFilesRecursivelyWithBackup(string folderToProcess, string destinationFolder, string backupFolder)
        {
            try
            {
                var allFilesInSource = new DirectoryInfo(folderToProcess).GetFiles("*", SearchOption.AllDirectories);

                foreach (var fileInfo in allFilesInSource)
                {
                    var relativePathToMove = GetRelativePath(folderToProcess, fileInfo.FullName, true);

                    var destinationFile = Path.Combine(destinationFolder, relativePathToMove);

                    if (!File.Exists(destinationFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                        File.Move(fileInfo.FullName, destinationFile);
                    }
                    else
                    {
                        var backupFile = Path.Combine(backupFolder, relativePathToMove);

                        var directoryName = Path.GetDirectoryName(backupFile);

                        if (directoryName != null)
                        {
                            Directory.CreateDirectory(directoryName);

                            // The backup is written before the destination is deleted, so the old
                            // file is not lost. The delete is needed because File.Move throws when
                            // the target exists.
                            File.Copy(destinationFile, backupFile, true);

                            File.Delete(destinationFile);

                            File.Move(fileInfo.FullName, destinationFile);
                        }
                    }
                }

                SetupLog.Write("CopyFilesRecursivelyWithBackup: -- Executed Successfully");
                return true;
            }
            catch (Exception ex)
            {
                SetupLog.Write("Exception in CopyFilesRecursivelyWithBackup: " + ex.Message);
                return false;
            }
        }
    }

    #endregion
}
