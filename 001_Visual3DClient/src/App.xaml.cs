using System;
using System.Linq;
using System.Windows;

namespace Visual3DClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The concept window opens instead of the tunnel window when the program is started
            // with the argument "concept". StartupUri is only read after OnStartup.
            if (e.Args.Contains("concept"))
                StartupUri = new Uri("TunnelConceptWindow.xaml", UriKind.Relative);
            base.OnStartup(e);
        }
    }
}
