/*
 * Manages the dimensions-SQL option on the main form. A checkbox enables the document picker and
 * its load button, and the button opens a modal dimensions editor for the chosen WMS transaction
 * using the form's connection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using Microsoft.AspNet.SignalR.Client;
using System.Net.Http;
using CylaLia.Tools.Extensions;
using CustomCofiguration.Dimensions;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        #region Manager Localization

        private void chbManagerEnableDimensionsSQL_CheckedChanged(object sender, EventArgs e)
        {
            // Both controls follow the checkbox, so no document can be loaded while the option is
            // off.
            if (chbManagerEnableDimensionsSQL.Checked)
            {
                cmbManagerEnableDimensionsSQL.Enabled = true;
                btnManagerEnableDimensionsSQLLoad.Enabled = true;
            }
            else
            {
                cmbManagerEnableDimensionsSQL.Enabled = false;
                btnManagerEnableDimensionsSQLLoad.Enabled = false;
            }
        }
        private void btnManagerEnableDimensionsSQLLoad_Click(object sender, EventArgs e)
        {
            // The selected item must be a KeyValuePair of TransactionWMS and string, and only its
            // key reaches the dialog.
            var WMSDocument = (KeyValuePair<TransactionWMS, string>)cmbManagerEnableDimensionsSQL.SelectedItem;
            DimensionsForm dForm = new DimensionsForm(_connection, WMSDocument.Key);

            // A confirmation appears only when the dialog returns OK, and any other result closes
            // silently.
            if (dForm.ShowDialog() == DialogResult.OK)
            {
                MessageBox.Show("Save successfully");
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The container is released only on explicit disposal, and only if one exists.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

}
