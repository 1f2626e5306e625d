/*
 * Dialog that takes a user name and password, prefilled by the caller, and tries to open a WMS
 * connection to the company's server and database. OK checks that both fields are filled, then
 * connects on a worker thread while an indeterminate progress dialog shows on the main window. On
 * success it stores the open connection in Connection and closes with true; otherwise it shows the
 * authentication result and stays open for another try.
 */
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Models;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : MetroWindow
    {
        private CompanyModel _companyModel { get; set; }
        /// <summary>The company connection opened by OK; null until a login succeeds.</summary>
        public CylaLia.Connection.WMSConnection Connection { get; private set; }
        public LoginWindow(CompanyModel companyModel, string userNameSAP, string passwordSAP)
        {
            _companyModel = companyModel;
            InitializeComponent();
            tbxUserName.Text = userNameSAP;
            tbxPassword.Password = passwordSAP;
            tbxUserName.Focus();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(tbxUserName.Text))
            {
                System.Windows.MessageBox.Show("User Name can not be empty");
                return;
            }

            if (string.IsNullOrEmpty(tbxPassword.Password))
            {
                System.Windows.MessageBox.Show("Password can not be empty");
                return;
            }

            string errorMessage = "";
            // The text and password are read here on the UI thread because WPF controls cannot be
            // accessed from inside the Task.Run body.
            string userName = tbxUserName.Text;
            string password = tbxPassword.Password;

            MetroWindow mainWindow = System.Windows.Application.Current.MainWindow as MetroWindow;
            mainWindow.Activate();

            var progresrrController = await mainWindow.ShowProgressAsync("Connecting", "Please wait", false);
            progresrrController.SetIndeterminate();

            await Task.Run(() =>
           {

               CylaLia.Connection.WMSConnection wMSConnection = new CylaLia.Connection.WMSConnection(CylaLia.WMS.API.BusinessObjects.WMSBaseInfo.Manager, userName, password, _companyModel.ServerName, _companyModel.DatabaseName, "", true);
               if (wMSConnection.Connected)
               {
                   // Connection is assigned only when Connected is true, so a caller that gets
                   // DialogResult true can rely on it.
                   Connection = wMSConnection;

               }
               else
               {
                   var authenticationResult = wMSConnection.GetAuthenticateUserResults();

                   errorMessage = "AuthenticateUser - " + authenticationResult.ToString().Replace("atur", "");

               }

           });


            await progresrrController.CloseAsync();

            // An empty errorMessage is the success signal, and the failure branch always sets a
            // non-empty text.
            if (!String.IsNullOrEmpty(errorMessage))
            {
                MessageBox.Show($"Connect error - {errorMessage}");
                // The main window was activated for the progress display, so this dialog is
                // brought back to the front for another attempt.
                this.Activate();
                return;
            }

            DialogResult = true;

        }
    }
}
