// Stand-in for the Windows API Code Pack's ExplorerBrowser, which hosts the Windows Shell's
// browser control. This one lists a folder of the file system, with only what PictureViewer uses;
// the WPF ExplorerBrowser shows the list.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Controls
{
    public delegate void ExplorerBrowserSelectionChangedEventHandler(object sender, EventArgs e);
    public delegate void ExplorerBrowserNavigationPendingEventHandler(object sender, NavigationPendingEventArgs e);
    public delegate void ExplorerBrowserNavigationCompleteEventHandler(object sender, NavigationCompleteEventArgs e);

    public class NavigationPendingEventArgs : EventArgs
    {
    }

    public class NavigationCompleteEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Navigates folders of the file system and keeps the current folder's entries and the
    /// selected ones.
    /// </summary>
    public class ExplorerBrowser
    {
        private readonly FrameworkElement _host;
        internal readonly ObservableCollection<ShellObject> Items = new ObservableCollection<ShellObject>();

        internal ExplorerBrowser(FrameworkElement host)
        {
            _host = host;
            SelectedItems = new List<ShellObject>();
        }

        public IList<ShellObject> SelectedItems { get; private set; }

        public event ExplorerBrowserSelectionChangedEventHandler SelectionChanged;
        public event ExplorerBrowserNavigationPendingEventHandler NavigationPending;
        public event ExplorerBrowserNavigationCompleteEventHandler NavigationComplete;

        /// <summary>
        /// Navigates asynchronously, as the real browser does, and only once the host control has
        /// loaded: the handlers need the whole window loaded, and Background priority lets the
        /// rest of the window's Loaded pass run first.
        /// </summary>
        public void Navigate(ShellObject shellObject)
        {
            Action open = delegate { Open(shellObject); };
            if (_host.IsLoaded)
            {
                _host.Dispatcher.BeginInvoke(DispatcherPriority.Background, open);
                return;
            }
            RoutedEventHandler onLoaded = null;
            onLoaded = delegate
            {
                _host.Loaded -= onLoaded;
                _host.Dispatcher.BeginInvoke(DispatcherPriority.Background, open);
            };
            _host.Loaded += onLoaded;
        }

        private void Open(ShellObject folder)
        {
            if (NavigationPending != null)
                NavigationPending(this, new NavigationPendingEventArgs());

            Items.Clear();
            foreach (string path in Directory.GetDirectories(folder.FileSystemPath))
                Items.Add(new ShellFileSystemFolder(path));
            foreach (string path in Directory.GetFiles(folder.FileSystemPath))
                Items.Add(new ShellObject(path));

            if (NavigationComplete != null)
                NavigationComplete(this, new NavigationCompleteEventArgs());
        }

        /// <summary>
        /// Makes the entry, one of Items or null, the selection.
        /// </summary>
        internal void Select(ShellObject item)
        {
            SelectedItems.Clear();
            if (item != null)
                SelectedItems.Add(item);
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
        }
    }
}
