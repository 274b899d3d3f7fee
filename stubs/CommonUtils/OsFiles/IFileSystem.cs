// Stand-in for the CommonUtils library's OsFiles part: file system contract.
using System;

namespace CommonUtils.OsFiles
{
    public interface IFileSystem
    {
        string FileReadAllText(string path);

        Uri GetUri(string path);
    }
}
