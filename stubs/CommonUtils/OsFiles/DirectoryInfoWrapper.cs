// Stand-in for the CommonUtils library's OsFiles part: directory operations wrapper handed to FileSystem.
namespace CommonUtils.OsFiles
{
    public class DirectoryInfoWrapper
    {
    }
}
