/*
 * Main application window: it appears in the taskbar, takes its icon from the embedded CTBox
 * resource and, once loaded, hosts a new settings page in its frame.
 */
using CylaLia.ServiceManager.WebApiSettings.Forms;
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CylaLia.ServiceManager.WebApiSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            this.ShowInTaskbar = true;
            var icon = global::CylaLia.ServiceManager.WebApiSettings.Properties.Resources.CTBox;
            // The resource icon is turned into a GDI bitmap handle so WPF can wrap it as the
            // ImageSource used for the window icon.
            var bitmap = icon.ToBitmap();
            var iconHandle = bitmap.GetHbitmap();
            ImageSource imgSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(iconHandle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            this.Icon = imgSource;
        }
        
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MainFrame.Content = new SettingView();
        }

       
    }
}
