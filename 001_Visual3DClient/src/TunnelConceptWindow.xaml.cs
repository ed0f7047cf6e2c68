using System.Windows;
using System.Windows.Controls;

namespace Visual3DClient
{
    /// <summary>
    /// Interaction logic for TunnelConceptWindow.xaml
    /// </summary>
    public partial class TunnelConceptWindow : Window
    {
        /// <summary>
        /// The whole scene lives in XAML: two button planes three units apart in depth.
        /// </summary>
        public TunnelConceptWindow()
        {
            InitializeComponent();
        }
    }
}
