// Stand-in for the CommonUtils library's OsFiles part: file system over System.IO.
using System;
using System.IO;

namespace CommonUtils.OsFiles
{
    public class FileSystem : IFileSystem
    {
        private readonly DirectoryInfoWrapper m_directoryInfoWrapper;

        public FileSystem(DirectoryInfoWrapper directoryInfoWrapper)
        {
            m_directoryInfoWrapper = directoryInfoWrapper;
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
