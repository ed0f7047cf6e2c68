// Stand-in for the Windows API Code Pack's ShellObject and its thumbnail, which wrap an item of
// the Windows Shell. This one wraps a path of the file system, with only what PictureViewer uses.
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// A file or folder of the file system.
    /// </summary>
    public class ShellObject
    {
        internal readonly string FileSystemPath;

        internal ShellObject(string fileSystemPath)
        {
            FileSystemPath = fileSystemPath;
        }

        public ShellThumbnail Thumbnail
        {
            get { return new ShellThumbnail(FileSystemPath); }
        }

        /// <summary>
        /// The name that the browser's list shows.
        /// </summary>
        public override string ToString()
        {
            return Path.GetFileName(FileSystemPath);
        }
    }

    /// <summary>
    /// The thumbnail of a ShellObject.
    /// </summary>
    public class ShellThumbnail
    {
        private readonly string _fileSystemPath;

        internal ShellThumbnail(string fileSystemPath)
        {
            _fileSystemPath = fileSystemPath;
        }

        /// <summary>
        /// The picture decoded 256 px wide, or null for a folder or a file that WPF can't decode
        /// as a picture.
        /// </summary>
        public BitmapSource LargeBitmapSource
        {
            get
            {
                if (!File.Exists(_fileSystemPath))
                    return null;
                try
                {
                    BitmapImage picture = new BitmapImage();
                    picture.BeginInit();
                    picture.UriSource = new Uri(_fileSystemPath);
                    picture.DecodePixelWidth = 256;
                    // Decoded here, so that a file that isn't a picture fails here and no file
                    // stays open.
                    picture.CacheOption = BitmapCacheOption.OnLoad;
                    picture.EndInit();
                    return picture;
                }
                catch (Exception e) when (e is NotSupportedException || e is FormatException || e is IOException || e is UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }
    }
}
