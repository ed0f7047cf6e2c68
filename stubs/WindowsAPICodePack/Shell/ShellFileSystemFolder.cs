// Stand-in for the Windows API Code Pack's ShellFileSystemFolder: a folder of the file system.
namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// A folder of the file system, which the browser can navigate to.
    /// </summary>
    public class ShellFileSystemFolder : ShellObject
    {
        internal ShellFileSystemFolder(string fileSystemPath)
            : base(fileSystemPath)
        {
        }

        public static ShellFileSystemFolder FromFolderPath(string path)
        {
            return new ShellFileSystemFolder(path);
        }
    }
}
