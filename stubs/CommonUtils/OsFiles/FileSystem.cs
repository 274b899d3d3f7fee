// Stand-in for the CommonUtils library's OsFiles part: file system over System.IO.
using System;
using System.IO;

namespace CommonUtils.OsFiles
{
    public class FileSystem : IFileSystem
    {
        public FileSystem(DirectoryInfoWrapper directoryInfoWrapper)
        {
        }

        public string FileReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public Uri GetUri(string path)
        {
            return new Uri(path);
        }
    }
}
