/*
 * Modal notice whose copy button puts InstallProcedureService.PF_Install_Procedure on the
 * clipboard. Its continue button closes the window with a true dialog result, while the other ways
 * of closing leave that result unset.
 */
using CylaLia.WMS.Database;
using MahApps.Metro.Controls;
using System.Windows;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for ProcedureAlertWindow.xaml
    /// </summary>
    public partial class ProcedureAlertWindow : MetroWindow
    {
        public ProcedureAlertWindow()
        {
            InitializeComponent();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Clipboard.SetText(InstallProcedureService.PF_Install_Procedure);
        }
    }
}
