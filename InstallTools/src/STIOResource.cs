namespace STIOResource
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// File details used by the MD5 file moves, over System.IO.FileInfo.
    /// </summary>
    public class STFileInfo
    {
        readonly FileInfo _info;

        public STFileInfo(string fileName)
        {
            _info = new FileInfo(fileName);
        }

        public string FullName => _info.FullName;

        public string Extension => _info.Extension;

        public string DirectoryName => _info.DirectoryName;
    }

    /// <summary>
    /// A folder, over System.IO.DirectoryInfo.
    /// </summary>
    public class STDirectoryInfo
    {
        readonly DirectoryInfo _info;

        public STDirectoryInfo(string path)
        {
            _info = new DirectoryInfo(path);
        }

        public bool Exists => _info.Exists;

        public IEnumerable<STFileInfo> GetFiles(string searchPattern, SearchOption searchOption)
        {
            return _info.GetFiles(searchPattern, searchOption).Select(f => new STFileInfo(f.FullName));
        }
    }

    /// <summary>
    /// File and folder operations over System.IO.
    /// </summary>
    public static class STIOHelper
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void MoveFile(string sourceFileName, string destFileName)
        {
            File.Move(sourceFileName, destFileName);
        }

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static void CopyFile(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public static IEnumerable<STFileInfo> GetFiles(string path, SearchOption searchOption)
        {
            return new STDirectoryInfo(path).GetFiles("*", searchOption);
        }
    }
}
