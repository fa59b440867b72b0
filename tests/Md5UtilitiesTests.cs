/*
 * Exercises Md5Utilities against real temporary folders and against manifest CSV files placed
 * under MasterFileLists next to the tested assembly. Each test writes files under its own temp
 * root, runs a move or a copy-back, and compares sorted relative file lists; Dispose deletes the
 * root and both manifests.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class Md5UtilitiesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own root and manifest name.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "md5" + Guid.NewGuid().ToString("N"));
        private readonly string _manifestName = Guid.NewGuid().ToString("N");

        private string ManifestPath
        {
            // For language "en" and name N the path is <assembly folder>/MasterFileLists/en_N.csv,
            // matching the language and name arguments the tests pass.
            get { return Path.Combine(Path.GetDirectoryName(typeof(Md5Utilities).Assembly.Location), "MasterFileLists", "en_" + _manifestName + ".csv"); }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            File.Delete(ManifestPath);
            File.Delete(OtherManifestPath);
        }

        private string OtherManifestPath
        {
            // Appending "b" names a second manifest, used to check that a path listed only in an
            // earlier manifest counts as unlisted.
            get { return ManifestPath.Replace(_manifestName, _manifestName + "b"); }
        }

        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private string[] Files(string relativeFolder)
        {
            string folder = Path.Combine(_root, relativeFolder);
            // Paths are made relative, switched to forward slashes and sorted ordinally, so
            // assertions compare exact arrays whatever the enumeration order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        [Fact]
        public void MovesChangedAndUnlistedFilesThatPassTheFilters()
        {
            Write("app/keep.txt", "keep");
            Write("app/sub/changed.txt", "changed");
            Write("app/sub/extra.txt", "extra");
            Write("app/skip.log", "log");
            Write("app/cache/c.txt", "cache");
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath));
            // Entries are relative, backslashed and cased unlike the disk (App\Sub\Changed.txt);
            // the second entry carries a "0|" prefix and the hash of other content, so changed.txt
            // counts as changed while keep.txt matches.
            File.WriteAllLines(ManifestPath, new[] { @".\app\keep.txt," + Md5("keep"), @".\App\Sub\Changed.txt,0|" + Md5("original") });
            string app = Path.Combine(_root, "app"), moved = Path.Combine(_root, "moved");
            var md5 = new Md5Utilities();

            // With "log" and "cache" as filters, skip.log and cache/c.txt stay; changed.txt and
            // the unlisted extra.txt move and keep their sub folder.
            Assert.True(md5.CopyFilesUsingMd5Recursively(_root, app, moved, "log", "cache", "en", _manifestName));
            Assert.Equal(new[] { "cache/c.txt", "keep.txt", "skip.log" }, Files("app"));
            Assert.Equal(new[] { "sub/changed.txt", "sub/extra.txt" }, Files("moved"));

            // Empty filters let the earlier filtered files move as well; keep.txt still matches
            // its hash and stays.
            Assert.True(md5.CopyFilesUsingMd5Recursively(_root, app, moved, "", "", "en", _manifestName));
            Assert.Equal(new[] { "keep.txt" }, Files("app"));
            Assert.Equal(new[] { "cache/c.txt", "skip.log", "sub/changed.txt", "sub/extra.txt" }, Files("moved"));

            // A missing manifest moves nothing; a path only the earlier manifest lists is unlisted in this one.
            Assert.False(new Md5Utilities().CopyFilesUsingMd5Recursively(_root, app, moved, "", "", "en", _manifestName + "c"));
            Assert.Equal(new[] { "keep.txt" }, Files("app"));
            File.WriteAllLines(OtherManifestPath, new[] { @".\app\other.txt," + Md5("other") });
            Assert.True(md5.CopyFilesUsingMd5Recursively(_root, app, moved, "", "", "en", _manifestName + "b"));
            Assert.Contains("keep.txt", Files("moved"));
        }

        [Fact]
        public void CopyBackReplacesFilesAndBacksUpTheReplacedOnes()
        {
            Write("src/a.txt", "new a");
            Write("src/sub/b.txt", "b");
            string replaced = Write("dst/a.txt", "old a");

            // src is emptied into dst, and only a.txt, the dst file that was overwritten, has its
            // old content saved in backup.
            Assert.True(new Md5Utilities().CopyFilesRecursivelyWithBackup(Path.Combine(_root, "src"), Path.Combine(_root, "dst"), Path.Combine(_root, "backup")));
            Assert.Empty(Files("src"));
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, Files("dst"));
            Assert.Equal("new a", File.ReadAllText(replaced));
            Assert.Equal(new[] { "a.txt" }, Files("backup"));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(_root, "backup", "a.txt")));
        }
    }
}
