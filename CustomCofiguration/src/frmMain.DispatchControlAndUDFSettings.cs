/*
 * Wires up several settings tabs of the main configuration form. Checkboxes enable or disable the
 * buttons, combos and other checkboxes that depend on them, and buttons open selection or
 * SQL-editing dialogs. Lookups for warehouses and user fields query the connection from
 * GetConnection, show a ListSelectionForm and return the chosen text, or the previous value on
 * cancel or when there is no connection. SQL settings go through QuerySQLForm, seeded with the
 * stored query and a list of placeholder names with descriptions, and are saved only when the
 * dialog ends with OK. Transaction and enum combos are filled on first click and filtered by
 * whether the connection reports IsPFInstalled, while plain control edits are recorded by name in
 * SettingsToSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using System.IO;
using CylaLia.Base.UDF;
using ExtraFieldSQL = CylaLia.Tools.ExtraFieldSQL;
using CylaLia.Tools;
using CylaLia.Tools.Documents.Enums;
using CustomCofiguration.Forms;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Lets the user pick from every warehouse in OWHS and returns the dialog's Result. The
        /// previous value comes back unchanged when there is no connection or the dialog is not
        /// confirmed with OK.
        /// </summary>
        private string SelectWhsCode(string oldValue)
        {
            CylaLia.Connection.WMSConnection connection = GetConnection();
            if (connection != null)
            {
                string query = "SELECT \"WhsCode\" , \"WhsName\" FROM OWHS";
                int affected = 0;
                // ExecuteList requires the affected count as an out argument, but it is not read
                // afterwards.
                List<SimpleBusinessItem> warehouseList = connection.ExecuteList(query, out affected);
                ListSelectionForm frmList = new ListSelectionForm();
                frmList.Multiline = true;
                // Each row becomes a code/name pair. The Header keys must match the column names
                // selected in the query above, so renaming a column in the SQL means changing
                // these keys as well.
                frmList.Datasource = warehouseList.Select(bi => new KeyValuePair<String, String>(bi.Header["WhsCode"], bi.Header["WhsName"]));
                if (frmList.ShowDialog() == DialogResult.OK)
                {
                    return frmList.Result;
                }
            }
            return oldValue;
        }

        /// <summary>
        /// Edits the semicolon-separated list of semaphore transactions in the shared column
        /// selection dialog and saves it at once through _configWriter, not through SettingsToSave.
        /// </summary>
        private void btnManagerSemaphorLoad_Click(object sender, EventArgs e)
        {
            var searialManagerList = _configReader.ReadValue(nameof(CustomParameters.ConfigDB.ManagerSemaphorTransactions));
            // Empty entries are dropped, so a stored value of "A;;B;" yields the two items A and
            // B.
            string[] listSerialManager = searialManagerList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var result = ShowColumnsSelection("", "", "Semaphor Transactions", listSerialManager, null, true, false, "", 665, 570, ListSemaphorTransactions, false, true, "", false);
            // A null result means the dialog was cancelled and nothing is written. Item1 holds the
            // new list as the text to store.
            if (result != null)
            {
                _configWriter.SetValue(nameof(CustomParameters.ConfigDB.ManagerSemaphorTransactions), result.Item1);
                _configWriter.Update();
                MessageBox.Show("Save successfully");
            }
        }


        /// <summary>
        /// The query button is usable only while the option is ticked. Unticking does not clear the
        /// stored query.
        /// </summary>
        private void chbSCDemonstrateSpecificMessageAfterAddingBatch_CheckedChanged(object sender, EventArgs e)
        {
            if (chbSCDemonstrateSpecificMessageAfterAddingBatch.Checked == true)
            {
                btnSCDemonstrateSpecificMessageAfterAddingBatch.Enabled = true;
            }
            else
            {
                btnSCDemonstrateSpecificMessageAfterAddingBatch.Enabled = false;
            }
        }

        /// <summary>
        /// Opens the SQL editor for the query used after a batch is added in stock counting,
        /// offering four placeholders the query may refer to.
        /// </summary>
        private void btnSCDemonstrateSpecificMessageAfterAddingBatch_Click(object sender, EventArgs e)
        {
            QuerySQLForm form = new QuerySQLForm();
            string sqlQuery = _configReader.ReadValue(nameof(CustomCofiguration.CustomParameters.ConfigDB.SCSpecificMessageAfterAddingBatchSqlQuery));

            KeyValuePair<string, string> itemCode = new KeyValuePair<string, string>("@ItemCode", @"Item Code");
            KeyValuePair<string, string> distNumber = new KeyValuePair<string, string>("@DistNumber", @"Dist Number");
            KeyValuePair<string, string> docEntry = new KeyValuePair<string, string>("@DocEntry", @"Stock Counting Doc Entry");
            KeyValuePair<string, string> lineNum = new KeyValuePair<string, string>("@LineNum", @"Stock Counting Line Num");

            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(itemCode);
            parameters.Add(distNumber);
            parameters.Add(docEntry);
            parameters.Add(lineNum);

            // The text and the parameter list must be set before LoadDataForm, which shows the
            // editor. DialogResult is read after it returns to decide whether to save.
            form.SqlQueryText = sqlQuery;
            form.ParametersAndDescription.AddRange(parameters);
            form.LoadDataForm();
            if (form.DialogResult == DialogResult.OK)
            {
                // Only an OK result writes the edited text back. Update is called after SetValue,
                // the same order used by every _configWriter save in this file.
                _configWriter.SetValue(nameof(CustomParameters.ConfigDB.SCSpecificMessageAfterAddingBatchSqlQuery), form.SqlQueryText);
                _configWriter.Update();
            }
        }
        /// <summary>
        /// Keeps the pick-and-pack options consistent. Saving all content in one transaction
        /// enables the bin-location batch option and unticks and locks both show-pick-list options.
        /// Turning it off clears and locks the batch option and unlocks the two pick-list boxes,
        /// which stay unticked until the user chooses again.
        /// </summary>
        private void chbPickAndPackSaveAllContentTransactionOnlyOne_CheckedChanged(object sender, EventArgs e)
        {
            if (chbPickAndPackSaveAllContentTransactionOnlyOne.Checked == true)
            {
                chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Enabled = true;
                chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Enabled = false;
                chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Checked = false;
                chbPickAndPAckShowAllPickListsToAllUsers.Enabled = false;
                chbPickAndPAckShowAllPickListsToAllUsers.Checked = false;
            }
            else
            {
                chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Enabled = false;
                chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Checked = false;
                chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Enabled = true;
                chbPickAndPAckShowAllPickListsToAllUsers.Enabled = true;
            }
        }

        /// <summary>
        /// The single-transaction option is allowed only for the standard pick-and-pack workflow;
        /// any other workflow unticks and locks it.
        /// </summary>
        private void cmbPickAndPackWorkflowType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedValue is unboxed directly as Int32, so the combo's value member must hold
            // int values of WorkflowTypeEnum.
            if ((Int32)cmbPickAndPackWorkflowType.SelectedValue != ((Int32)CylaLia.Tools.Documents.Enums.WorkflowTypeEnum.StandardPickAndPack))
            {
                chbPickAndPackSaveAllContentTransactionOnlyOne.Checked = false;
                chbPickAndPackSaveAllContentTransactionOnlyOne.Enabled = false;
            }
            else
            {
                chbPickAndPackSaveAllContentTransactionOnlyOne.Enabled = true;
            }
        }

        /// <summary>
        /// The business-partner picker for part-number checks is enabled only while that check is
        /// on.
        /// </summary>
        private void chbDispatchControlBPVerifyPartNumbers_CheckedChanged(object sender, EventArgs e)
        {
            if (chbDispatchControlBPVerifyPartNumbers.Checked == true)
            {
                btnDispatchControlVerifyPartNubersBPs.Enabled = true;
            }
            else
            {
                btnDispatchControlVerifyPartNubersBPs.Enabled = false;
            }
        }

        private void btnDispatchControlVerifyPartNubersBPs_Click(object sender, EventArgs e)
        {
            tbxDispatchControlVerifyPartnumberBPs.Text = SelectCardCode(tbxDispatchControlVerifyPartnumberBPs.Text);
        }

        private void chbDispatchControlBPVerifyPackageNumber_CheckedChanged(object sender, EventArgs e)
        {
            if (chbDispatchControlBPVerifyPackageNumber.Checked == true)
            {
                btnDispatchControlVerifyPackageNumberBPs.Enabled = true;
            }
            else
            {
                btnDispatchControlVerifyPackageNumberBPs.Enabled = false;
            }
        }

        private void btnDispatchControlVerifyPackageNumberBPs_Click(object sender, EventArgs e)
        {
            tbxDispatchControlVerifyPackageNumberBPs.Text = SelectCardCode(tbxDispatchControlVerifyPackageNumberBPs.Text);
        }

        /// <summary>
        /// Both extra-field buttons share LoadDispatchControlExtraVieldOfScan and differ only in
        /// which text box they read from and overwrite.
        /// </summary>
        private void btnDispatchControlExtraVieldOfScan_Click(object sender, EventArgs e)
        {
            var oldValue = tbxDispatchControlExtraVieldOfScan.Text;
            tbxDispatchControlExtraVieldOfScan.Text = LoadDispatchControlExtraVieldOfScan(oldValue);
        }

        private void btnDispatchControlPackageNumberExtraVieldOfScan_Click(object sender, EventArgs e)
        {
            var oldValue = tbxDispatchControlPackageNumberExtraVieldOfScan.Text;
            tbxDispatchControlPackageNumberExtraVieldOfScan.Text = LoadDispatchControlExtraVieldOfScan(oldValue);
        }

        private string LoadDispatchControlExtraVieldOfScan(string oldValue)
        {
            // Starts empty, so a missing hide file simply means no field is hidden.
            List<string> listNoShowUDF = new List<string>();
            CylaLia.Connection.WMSConnection connection = GetConnection();
            if (connection != null)
            {
                UDFConfigReader configReader = new UDFConfigReader();
                int affected;
                var whsList = connection.ExecuteList($@"SELECT ""AliasID"", ""Descr"" FROM  ""CUFD"" WHERE ""TableID"" = '@CT_WMS_OVDA'", out affected);
                // The hide file name is looked up by transaction type, and the file is expected
                // under UDFDataNoShow in the application directory.
                string fileName = configReader.GetFileUDFNoShow(UDFConfigReader.ConfigTransactionType.DispatchControl.ToString());
                string pathFile = Path.Combine(CylaLia.Tools.FileTools.GetApplicationDirectory(), $"UDFDataNoShow/{fileName}");
                if (File.Exists(pathFile))
                {
                    using (StreamReader sr = new StreamReader(pathFile))
                    {
                        // Each line is one alias, taken exactly as written with no trimming or
                        // case folding. A line "U_Color " with a trailing space would therefore
                        // not hide U_Color.
                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine();
                            listNoShowUDF.Add(line);
                        }
                    }
                }
                // Rows are removed only on an exact AliasID match with one of the lines read
                // above.
                whsList.RemoveAll(prp => listNoShowUDF.Contains(prp.Header["AliasID"]));
                ListSelectionForm frmList = new ListSelectionForm();
                frmList.Datasource = whsList.Select(bi => new KeyValuePair<String, String>(bi.Header["AliasID"], bi.Header["Descr"]));
                if (frmList.ShowDialog() == DialogResult.OK)
                {
                    return frmList.Result;
                }
            }
            return oldValue;
        }


        /// <summary>
        /// Strips any single quote from the separator as soon as it is typed or pasted, so a'b
        /// becomes ab. Setting Text raises this handler again, but the second pass finds no quote
        /// and does nothing.
        /// </summary>
        private void tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator_TextChanged(object sender, EventArgs e)
        {
            if (tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Text.IndexOf('\'') >= 0)
            {
                tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Text = tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Text.Replace("'", "");
                MessageBox.Show("Seperator has forbidden character");
            }
        }

        /// <summary>
        /// The separator box is enabled only while batch number and expiry date are set to be
        /// joined.
        /// </summary>
        private void chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate_CheckedChanged(object sender, EventArgs e)
        {
            if (chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Checked == true)
            {
                tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Enabled = true;
            }
            else
            {
                tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Enabled = false;
            }
        }

        /// <summary>
        /// The target-field combo is usable only while copying the batch number is switched on.
        /// </summary>
        private void chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt_CheckedChanged(object sender, EventArgs e)
        {
            if (chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Checked == true)
            {
                cmbScanningGeneralCopyFieldBatchToEnum.Enabled = true;
            }
            else
            {
                cmbScanningGeneralCopyFieldBatchToEnum.Enabled = false;
            }
        }

        /// <summary>
        /// Fills the combo on the first click only. Once DataSource is set it is left alone, so the
        /// user's choice survives later clicks.
        /// </summary>
        private void cmbScanningGeneralCopyFieldBatchToEnum_Click(object sender, EventArgs e)
        {

            if (cmbScanningGeneralCopyFieldBatchToEnum.DataSource == null)
            {
                CylaLia.Connection.WMSConnection connection = GetConnection();
                // Without a connection the combo stays empty, and the next click tries again.
                if (connection == null) return;
                // PF and SAP systems get different enum lists, but both read the same stored
                // setting. It is converted to int so it matches the values the combo is bound to.
                if (connection.IsPFInstalled)
                {
                    cmbScanningGeneralCopyFieldBatchToEnum.DataSource = CylaLia.Tools.EnumUtils<PFScannerCopyFieldBatchToEnum>.GetDescriptionsWithValues<PFScannerCopyFieldBatchToEnum>();
                    cmbScanningGeneralCopyFieldBatchToEnum.SelectedValue = (int)_configReader.ReadEnumValue<PFScannerCopyFieldBatchToEnum>(nameof(CustomParameters.ConfigDB.ScanningGeneralScanningGeneralCopyFieldBatchToEnum));
                }
                else
                {
                    cmbScanningGeneralCopyFieldBatchToEnum.DataSource = CylaLia.Tools.EnumUtils<SAPScannerCopyFieldBatchToEnum>.GetDescriptionsWithValues<SAPScannerCopyFieldBatchToEnum>();
                    cmbScanningGeneralCopyFieldBatchToEnum.SelectedValue = (int)_configReader.ReadEnumValue<SAPScannerCopyFieldBatchToEnum>(nameof(CustomParameters.ConfigDB.ScanningGeneralScanningGeneralCopyFieldBatchToEnum));
                }


            }
        }

        /// <summary>
        /// Edits the expiry-date validation query for goods receipt PO, combining five shared
        /// ExtraFieldSQL parameters with three local ones for bin, quantity and expiry date.
        /// </summary>
        private void btnGRPOValidationExpiryDateItemSqlQuery_Click(object sender, EventArgs e)
        {
            QuerySQLForm form = new QuerySQLForm();
            string sqlQuery = _configReader.ReadValue(nameof(CustomCofiguration.CustomParameters.ConfigDB.GRPOValidationExpiryDateItemSqlQuery));

            KeyValuePair<string, string> binCode = new KeyValuePair<string, string>("@BinCode", @"BinCode location from OBIN");
            KeyValuePair<string, string> quantity = new KeyValuePair<string, string>("@Quantity", @"Quantity to pick");
            KeyValuePair<string, string> expDate = new KeyValuePair<string, string>("@ExpDate", @"ExpiryDate");

            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(ExtraFieldSQL.Parameters.ItemCode);
            parameters.Add(ExtraFieldSQL.Parameters.CardCode);
            parameters.Add(ExtraFieldSQL.Parameters.WhsCode);
            parameters.Add(ExtraFieldSQL.Parameters.BaseDocEntry);
            parameters.Add(ExtraFieldSQL.Parameters.BaseDocLineNum);
            parameters.Add(binCode);
            parameters.Add(quantity);
            parameters.Add(expDate);

            form.SqlQueryText = sqlQuery;
            form.ParametersAndDescription.AddRange(parameters);
            form.Description = "If query result is empty validation will not be display, else display pop-up with message with returning sql query";
            form.LoadDataForm();
            if (form.DialogResult == DialogResult.OK)
            {
                _configWriter.SetValue(nameof(CustomParameters.ConfigDB.GRPOValidationExpiryDateItemSqlQuery), form.SqlQueryText);
                _configWriter.Update();
            }
        }

        private void chbCommonBlockManualChangeQuantity_CheckedChanged(object sender, EventArgs e)
        {
            if (chbCommonBlockManualChangeQuantity.Checked == true)
            {
                btnCommonBlockManualChangeQuantity.Enabled = true;
            }
            else
            {
                btnCommonBlockManualChangeQuantity.Enabled = false;
            }
        }

        /// <summary>
        /// Edits the manual quantity change query. It is offered only the GUID, transaction, user
        /// and device parameters, none tied to an item or document, and is saved only on OK.
        /// </summary>
        private void btnCommonBlockManualChangeQuantity_Click(object sender, EventArgs e)
        {
            QuerySQLForm form = new QuerySQLForm();
            string sqlQuery = _configReader.ReadValue(nameof(CustomCofiguration.CustomParameters.ConfigDB.CommonBlockManualChangeQuantitySQL));

            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(ExtraFieldSQL.Parameters.Guid);
            parameters.Add(ExtraFieldSQL.Parameters.TransactionWMS);
            parameters.Add(ExtraFieldSQL.Parameters.UserId);
            parameters.Add(ExtraFieldSQL.Parameters.UserNameSAP);
            parameters.Add(ExtraFieldSQL.Parameters.UserNameWMS);
            parameters.Add(ExtraFieldSQL.Parameters.DeviceId);

            form.SqlQueryText = sqlQuery;
            form.ParametersAndDescription.AddRange(parameters);
            form.Description = "Please return 'True' or 'False' as NVARCHAR. If query result is the empty result will be set 'TRUE' ";
            form.LoadDataForm();
            if (form.DialogResult == DialogResult.OK)
            {
                _configWriter.SetValue(nameof(CustomParameters.ConfigDB.CommonBlockManualChangeQuantitySQL), form.SqlQueryText);
                _configWriter.Update();
            }
        }



        /// <summary>
        /// Shared handler for settings controls that stores the control's current value as text in
        /// SettingsToSave, keyed by the control's Name. Renaming a control therefore changes the
        /// key it is stored under. A checkbox gives "True" or "False", a NumericUpDown its decimal
        /// as text (for example 5 or 2.5) and a combo its SelectedValue; any other control type is
        /// ignored.
        /// </summary>
        private void CustomConfigSettingChanged(object sender, EventArgs e)
        {
            // A later change to the same control overwrites the earlier entry, so only the last
            // value per control is kept. A combo whose SelectedValue is null leaves any existing
            // entry as it was.
            if (sender is CheckBox)
                SettingsToSave[((CheckBox)sender).Name] = ((CheckBox)sender).Checked.ToString();
            else if (sender is TextBox)
                SettingsToSave[((TextBox)sender).Name] = ((TextBox)sender).Text;
            else if (sender is NumericUpDown)
                SettingsToSave[((NumericUpDown)sender).Name] = ((NumericUpDown)sender).Value.ToString();
            else if (sender is ComboBox)
                if (((ComboBox)sender).SelectedValue != null) SettingsToSave[((ComboBox)sender).Name] = ((ComboBox)sender).SelectedValue.ToString();
        }

        #region UDF Manager

        /// <summary>
        /// The transaction combo and the Load button are usable only while the UDF manager is
        /// enabled.
        /// </summary>
        private void chbUDFEnableUDFManager_CheckedChanged(object sender, EventArgs e)
        {

            if (chbUDFEnableUDFManager.Checked == true)
            {
                cmbUDFSelectTransaction.Enabled = true;
                btnUDFLoad.Enabled = true;
            }
            else
            {
                cmbUDFSelectTransaction.Enabled = false;
                btnUDFLoad.Enabled = false;
            }
        }

        /// <summary>
        /// Fills the UDF transaction combo once from UDFConfigReader.ListTransaction, keeping only
        /// entries that suit the installed system.
        /// </summary>
        private void cmbUDFSelectTransaction_Click(object sender, EventArgs e)
        {
            if (cmbUDFSelectTransaction.DataSource == null)
            {
                var connection = GetConnection();
                if (connection == null) return;
                UDFConfigReader configReader = new UDFConfigReader();
                var transactionList = configReader.ListTransaction;
                // Entries are filtered by their description text. With PF installed, any
                // description containing "SAP" is removed; otherwise any containing "PF" is
                // removed, so "PF Pick Receipt Batch Creation" disappears on a system without PF.
                // The match is case-sensitive.
                if (connection.IsPFInstalled)
                {
                    transactionList.RemoveAll(prp => prp.Value.Contains("SAP"));
                }
                else
                {
                    transactionList.RemoveAll(prp => prp.Value.Contains("PF"));
                }
                // ValueMember and DisplayMember are set before DataSource, so the Key and Value of
                // each pair are in place when the list is bound.
                cmbUDFSelectTransaction.ValueMember = "Key";
                cmbUDFSelectTransaction.DisplayMember = "Value";
                cmbUDFSelectTransaction.DataSource = transactionList;

            }
        }

        /// <summary>
        /// Opens the UDF manager for the selected transaction. If the combo was never filled, this
        /// click only fills it and returns, so the user must pick an entry and press Load again.
        /// </summary>
        private void btnUDFLoad_Click(object sender, EventArgs e)
        {
            if (cmbUDFSelectTransaction.DataSource == null)
            {
                cmbUDFSelectTransaction_Click(null, new EventArgs());
                return;
            }
            // The cast matches the key/value list bound in cmbUDFSelectTransaction_Click. Key is
            // passed as the transaction and Value is mapped to an object code.
            KeyValuePair<string, string> item = (KeyValuePair<string, string>)cmbUDFSelectTransaction.SelectedItem;


            UDFManagerForm udfForm = new UDFManagerForm(item.Key, GetObjectCodeUDF(item.Value), this.GetConnection());
            if (udfForm.ShowDialog() == DialogResult.OK)
            {
                MessageBox.Show("Save successfully");
            }
        }


        /// <summary>
        /// Maps a transaction description to an object code for UDFManagerForm, with several line,
        /// document and creation entries sharing one code; "Goods Receipt Serial Creation" gives
        /// GoodsReceipt. Matching is exact and case-sensitive, and any unlisted description yields
        /// an empty string.
        /// </summary>
        private string GetObjectCodeUDF(string description)
        {
            switch (description)
            {
                case "Goods Issue Line":
                case "Goods Issue Document":
                    return "GoodsIssue";
                case "Goods Receipt Line":
                case "Goods Receipt Document":
                case "Goods Receipt Batch Creation":
                case "Goods Receipt Serial Creation":
                    return "GoodsReceipt";
                case "PF Pick Receipt Batch Creation":
                    return "PFReceiptBatch";
                case "PF Pick Receipt Serial Creation":
                    return "PFReceiptSerial";
                case "SAP Receipt from Production Serial Creation":
                    return "SAPProductionReceipt";
                case "Inventory Transfer MOR Request Line":
                case "Inventory Transfer MOR Request Document":
                    return "MOR";
                case "Goods Receipt PO SU Header":
                    return "GRPO";
                case "SU Pick And Pack SU Header":
                    return "SUPickAndPack";
                case "Delivery SU Header":
                    return "Delivery";
                case "SU Creation SU Header":
                    return "SUCreation";
                case "New SU Header":
                    return "NewSU";
                case "SU Wizard SU Header":
                    return "SUWizard";
                default:
                    return "";
            }

        }


        #endregion UDF Manager

        #region Manager Extra Field SQL

        /// <summary>
        /// Uses the same one-time, PF/SAP-filtered fill as the UDF combo, but takes its list from
        /// the ExtraFieldConfigReader manager.
        /// </summary>
        private void cmbManagerExtraFieldSQLInMainListItemOnTransaction_Click(object sender, EventArgs e)
        {
            if (cmbManagerExtraFieldSQLInMainListItemOnTransaction.DataSource == null)
            {
                var connection = GetConnection();
                if (connection == null) return;
                var transactionList = CylaLia.Base.Managers.ExtraFieldConfigReader.Manager.ListTransaction;
                if (connection.IsPFInstalled)
                {
                    transactionList.RemoveAll(prp => prp.Value.Contains("SAP"));
                }
                else
                {
                    transactionList.RemoveAll(prp => prp.Value.Contains("PF"));
                }
                cmbManagerExtraFieldSQLInMainListItemOnTransaction.ValueMember = "Key";
                cmbManagerExtraFieldSQLInMainListItemOnTransaction.DisplayMember = "Value";
                cmbManagerExtraFieldSQLInMainListItemOnTransaction.DataSource = transactionList;

            }
        }

        /// <summary>
        /// The transaction combo and both load buttons are enabled only while extra-field SQL on
        /// the main list is switched on.
        /// </summary>
        private void chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Checked == true)
            {
                cmbManagerExtraFieldSQLInMainListItemOnTransaction.Enabled = true;
                btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Enabled = true;
                btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Enabled = true;
            }
            else
            {
                cmbManagerExtraFieldSQLInMainListItemOnTransaction.Enabled = false;
                btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Enabled = false;
                btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Enabled = false;
            }
        }

        /// <summary>
        /// Shared click handler for the extra-field SQL buttons, where each button's Tag holds its
        /// manager type as a number. Type 3 works on the header additional-fields combo, and every
        /// other type works on the main-list transaction combo.
        /// </summary>
        private void btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click(object sender, EventArgs e)
        {
            // Convert.ToInt32 accepts a Tag of either "3" or 3. A null Tag gives 0, which is
            // handled as a main-list type.
            int managerType = Convert.ToInt32((sender as Button).Tag);

            // If the needed combo is empty it is filled first. Unlike the UDF Load button, this
            // handler then carries on with the freshly bound selection, and stops only if the
            // combo is still empty, for example with no connection.
            if (managerType != 3 && cmbManagerExtraFieldSQLInMainListItemOnTransaction.DataSource == null)
            {
                cmbManagerExtraFieldSQLInMainListItemOnTransaction_Click(null, new EventArgs());
                if (cmbManagerExtraFieldSQLInMainListItemOnTransaction.DataSource == null)
                {
                    return;
                }
            }
            else if (managerType == 3 && cmbManagerHeaderAdditionalFields.DataSource == null)
            {
                chbManagerHeaderAdditionalFields_Click(null, new EventArgs());
                if (cmbManagerHeaderAdditionalFields.DataSource == null)
                {
                    return;
                }
            }



            // SelectedValue is the Key of the chosen pair. It serves as the transaction type for
            // loading the query, choosing its parameters and saving it.
            string transactionType = "";
            if (managerType == 3)
            {
                transactionType = cmbManagerHeaderAdditionalFields.SelectedValue.ToString();
            }
            else
            {
                transactionType = cmbManagerExtraFieldSQLInMainListItemOnTransaction.SelectedValue.ToString();
            }
            CylaLia.Base.Managers.ExtraFieldConfigReader configReader = new CylaLia.Base.Managers.ExtraFieldConfigReader();
            QuerySQLForm form = new QuerySQLForm();
            // Loading here and saving below both use the _connection field with the same
            // transaction type and manager type, so they address the same stored query.
            form.SqlQueryText = configReader.GetSQLQueryForTransaction(_connection, transactionType, managerType);
            // Header queries (type 3) get only the base document's @DocEntry. Other types get the
            // parameter list the config reader prepares for the transaction.
            if (managerType == 3)
            {

                form.ParametersAndDescription.Add(new KeyValuePair<string, string>("@DocEntry", "Base Document Doc Entry"));
            }
            else
            {
                form.ParametersAndDescription.AddRange(configReader.PrepareListParametersToUseInSQLQuery(transactionType));
            }
            form.LoadDataForm();
            if (form.DialogResult == DialogResult.OK)
            {
                // On OK, the query is saved through the config reader rather than through
                // _configWriter.
                configReader.SaveSQLQueryForTransaction(_connection, transactionType, managerType, form.SqlQueryText);
                MessageBox.Show("Save successfully");
            }
        }
        #endregion Manager Extra Field SQL
    }
}
