/*
 * Fills the panel named tunnel with 100 numbered buttons when the window loads, and adds 100 more
 * with random colors on each Button_Click. The other handlers only pass fly commands to the same
 * panel, and a press on the slider stops flying.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Visual3DClient
{
    /// <summary>
    /// Interaction logic for TunnelPanel3DWindow.xaml
    /// </summary>
    public partial class TunnelPanel3DWindow : Window
    {
        private static readonly Random random = new Random();

        public TunnelPanel3DWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 100; i++)
            {
                // Content is the child count before the add plus one, so the first load numbers
                // the buttons 1 to 100.
                tunnel.Children.Add(new Button() { Width = 40, Height = 20, Content = tunnel.Children.Count + 1 });
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // create some children
            for (int i = 0; i < 100; i++)
            {
                // Numbering continues from the current count, so after the load the first button
                // added here shows 101.
                tunnel.Children.Add(new Button() { Width = 40, Height = 20, Content = tunnel.Children.Count + 1, Background = GetRandomBrush() });
            }
        }

        /// <summary>
        /// Returns some random color brush
        /// </summary>
        private Brush GetRandomBrush()
        {
            byte red = (byte)random.Next(0, 256);
            byte green = (byte)random.Next(0, 256);
            byte blue = (byte)random.Next(0, 256);
            // Next excludes its upper bound, so each channel is 0 to 255; a random alpha makes
            // some buttons nearly or fully transparent.
            byte alpha = (byte)random.Next(0, 256);
            return new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        }

        private void FlyBackward_Click(object sender, RoutedEventArgs e)
        {
            tunnel.FlyBackward();
        }

        private void FlyForward_Click(object sender, RoutedEventArgs e)
        {
            tunnel.FlyForward();
        }

        private void FlyToNext_Click(object sender, RoutedEventArgs e)
        {
            tunnel.FlyToNext();
        }

        private void FlyToPrevious_Click(object sender, RoutedEventArgs e)
        {
            tunnel.FlyToPrevious();
        }

        private void StopFlying_Click(object sender, RoutedEventArgs e)
        {
            tunnel.StopFlying();
        }

        private void Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Flying stops as soon as the slider is pressed, before any drag on it.
            tunnel.StopFlying();
        }
    }
}
