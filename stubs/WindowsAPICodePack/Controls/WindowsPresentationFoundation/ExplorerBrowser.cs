// Stand-in for the Windows API Code Pack's WPF ExplorerBrowser, which hosts the Windows Shell's
// browser control. This one shows the current folder's entries in a plain list.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Controls.WindowsPresentationFoundation
{
    /// <summary>
    /// The browser as a WPF control. Selecting an entry selects it in ExplorerBrowserControl, and
    /// opening a folder (double-click) navigates to it.
    /// </summary>
    public class ExplorerBrowser : UserControl
    {
        public ExplorerBrowser()
        {
            ExplorerBrowserControl = new Controls.ExplorerBrowser(this);
            ListBox list = new ListBox { ItemsSource = Items };
            list.SelectionChanged += delegate { ExplorerBrowserControl.Select(list.SelectedItem as ShellObject); };
            list.MouseDoubleClick += delegate (object sender, MouseButtonEventArgs e)
            {
                ListBoxItem entry = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
                ShellFileSystemFolder folder = (entry != null) ? entry.Content as ShellFileSystemFolder : null;
                if (folder != null)
                    ExplorerBrowserControl.Navigate(folder);
            };
            Content = list;
        }

        public Controls.ExplorerBrowser ExplorerBrowserControl { get; private set; }

        /// <summary>
        /// The current folder's entries.
        /// </summary>
        public ObservableCollection<ShellObject> Items
        {
            get { return ExplorerBrowserControl.Items; }
        }
    }
}
