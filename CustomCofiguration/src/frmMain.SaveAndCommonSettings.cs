/*
 * Saves queued configuration values, keeps dependent option controls in step with their parent
 * checkboxes, and shows pickers that fill settings from the database. Most checkbox handlers
 * enable child controls only while the parent is on, and several also clear a child's check or
 * text when the parent is turned off, so a greyed-out option is not kept switched on. The pickers
 * get a connection from GetConnection, show a modal form and return or write the chosen value. The
 * project and business-partner pickers fall back to the old value. ShowColumnsSelection returns
 * null when it has no connection or the dialog is cancelled. The main save pushes SettingsToSave
 * into _configWriter and then calls Update, while the pick-batch SQL query and the document
 * line-field templates are written at once by their own buttons.
 */
using CylaLia.Base.Managers;
using CylaLia.Connection;
using CustomCofiguration.Forms;
using CustomCofiguration.Forms.DataStructures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using CylaLia.Tools.SemaphorManager;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Order matters. Queued settings are copied into the writer first, then Update runs off
        /// the UI thread so the window stays responsive. SettingsToSave is cleared only after
        /// Update returns. If Update throws, its message is shown instead and the queued values
        /// stay.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            // Copies the queue into the writer on the UI thread, so the background lambda only
            // calls Update and never reads SettingsToSave itself.
            PrepareConfigWriterDataToSave();
            ProgressBarForm pbf = new ProgressBarForm();
            pbf.Show(this);
            try
            {
                // Awaiting resumes on the UI thread through the WinForms synchronization context,
                // so the Hide and MessageBox calls afterwards run where controls may be touched.
                await Task.Run(() => 
                {
                    _configWriter.Update();
                });
            }
            catch (Exception ex)
            {
                // Values already passed to SetValue are not taken back out of the writer, so the
                // next save pushes the same queued entries again.
                pbf.Hide();
                MessageBox.Show(this, ex.Message);
                return;
            }
            pbf.Hide();
            MessageBox.Show(this, "Save successfully");
            SettingsToSave.Clear();
        }

        private void PrepareConfigWriterDataToSave()
        {
            // With an empty queue this does nothing, and Update still runs on whatever the writer
            // already holds.
            foreach (var item in SettingsToSave)
            {
                _configWriter.SetValue(item.Key, item.Value);
            }
        }

        private void CheckIsSerializationInstalled()
        {
            // Removing the page hides every serialization option, but the controls still exist as
            // fields, so code that reads them keeps working.
            if(_connection.IsSerializationInstalled == false)
            {
                tabControl1.TabPages.Remove(tbpSerialization);
            }
        }

        private void chbSerializationEnable_CheckedChange(object sender, EventArgs e)
        {
            // Unlike the draft handlers further down, turning the parent off leaves these five
            // children's Checked values as they are, so they are still kept while greyed out.
            if (chbSerializationEnable.Checked == true)
            {
                chbSerializationAlwaysDoProcessVerification.Enabled = true;
                chbSerializationPossibilityChangeSSCCCode.Enabled = true;
                chbSerializationPossibilityFillUpSSCCCodeManually.Enabled = true;
                chbSerializationReUseStorageUnit.Enabled = true;
                chbSerializationShowPrintStorageUnitButton.Enabled = true;
            }
            else
            {
                chbSerializationAlwaysDoProcessVerification.Enabled = false;
                chbSerializationPossibilityChangeSSCCCode.Enabled = false;
                chbSerializationPossibilityFillUpSSCCCodeManually.Enabled = false;
                chbSerializationReUseStorageUnit.Enabled = false;
                chbSerializationShowPrintStorageUnitButton.Enabled = false;
            }
        }

        private void chbCommonWebAdressCTLabel_CheckedChanged(object sender, EventArgs e)
        {
            // The URL box, the test button and the four printing options all follow this one
            // checkbox. Their contents and checks are kept when they are disabled.
            btnCommonConnectCTLabelServer.Enabled = chbCommonWebAdressCTLabel.Checked;
            tbxCommonWebAdressCTLabel.Enabled = chbCommonWebAdressCTLabel.Checked;
            chbCommonPrinterNameForUserSettingsInSAP.Enabled = chbCommonWebAdressCTLabel.Checked;
            chbCommonRequiredChoiceOfThePrinter.Enabled = chbCommonWebAdressCTLabel.Checked;
            chbCommonShowPrintngButtons.Enabled = chbCommonWebAdressCTLabel.Checked;
            chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Enabled = chbCommonWebAdressCTLabel.Checked;
        }

        private void chbCommonRequiredChoiceOfThePrinter_CheckedChange(object sender, EventArgs e)
        {
            // Turning off the required printer choice also unchecks the per-login choice, so that
            // option cannot stay on while disabled.
            if(chbCommonRequiredChoiceOfThePrinter.Checked == true)
            {
                chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Enabled = true;
            }
            else
            {
                chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Enabled = false;
                chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Checked = false;
            }

        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnCommonConnectCTLabelServer_Click(object sender, EventArgs e)
        {
            // When the URL is malformed, TestConnectCTLabel shows "Incorrect URL format" and
            // returns false, so the user then also sees "Connection error".
            if(TestConnectCTLabel())
            {
                MessageBox.Show("Connected successfully");
            }
            else
            {
                MessageBox.Show("Connection error");
            }
        }

        private void chbGRPODraftOn_CheckedChanged(object sender, EventArgs e)
        {
            // The child mirrors the parent's Enabled state and is unchecked when the parent goes
            // off. The same pattern is used for goods receipt and delivery drafts below.
            chbGRPOEnableDocumentsWithDrafts.Enabled = chbGRPODraftOn.Checked;
            if (!chbGRPODraftOn.Checked)
            {
                chbGRPOEnableDocumentsWithDrafts.Checked = false;
            }

        }

        private void chbGoodsReceiptEnableSaveToDraft_CheckedChanged(object sender, EventArgs e)
        {
            chbGoodsReceiptEnableSaveDocWhenDraftsOn.Enabled = chbGoodsReceiptEnableSaveToDraft.Checked;
            if (!chbGoodsReceiptEnableSaveToDraft.Checked)
            {
                chbGoodsReceiptEnableSaveDocWhenDraftsOn.Checked = false;
            }
        }

        private void chbDeliveryEnableDrafts_CheckedChanged(object sender, EventArgs e)
        {
            chbDeliveryEnableDocumentsWithDrafts.Enabled = chbDeliveryEnableDrafts.Checked;
            if (!chbDeliveryEnableDrafts.Checked)
            {
                chbDeliveryEnableDocumentsWithDrafts.Checked = false;
            }
        }

        private void chbDeliveryPickOnlyPreSelectedBatchesAndSerials_CheckedChanged(object sender, EventArgs e)
        {
            // This one is inverted: the child is usable only while the parent is unchecked, and
            // checking the parent clears the child, so both can never be on together.
            chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Enabled = !chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Checked;
            if (chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Checked)
            {
                chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Checked = false;
            }
        }

        /// <summary>
        /// Builds a column picker. It reads default column names one per line from
        /// Data/&lt;columnsFileName&gt; and hidden UDF names from
        /// UDFDataNoShow/&lt;columnsFileNameUDF&gt;, and can add a table's non-U_ columns from the
        /// database. It then pre-marks displayColumns and searchColumns. The result is a pair of
        /// semicolon-joined display and search field lists, or null with no connection or on
        /// Cancel. Example: text "A;B" split to ["A","B"] marks columns A and B as Display, and
        /// confirming unchanged yields ("A;B","").
        /// </summary>
        internal Tuple<string, string> ShowColumnsSelection(string columnsFileName, string tableName, string formLabel
            , string[] displayColumns, string[] searchColumns, bool showDisplay = true, bool showSearch = true, string columnsFileNameUDF = ""
            , int widthForm = 0, int heightForm = 0, List<ColumnSelectionData> columnsList = null, bool showNameColumn = true, bool showDescColumn = true, string overwriteSearchNameCol = ""
            , bool showAllFieldTable = false)
        {
            CylaLia.Connection.WMSConnection connection = null;
            var columnData = new List<ColumnSelectionData>();
            var columnDataUdfNoShow = new List<ColumnSelectionData>();
            // A null list is replaced so the AddRange into DefaultColumns below does not throw.
            if (columnsList == null)
            {
                columnsList = new List<ColumnSelectionData>();
            }
            try
            {
                // DoEvents lets the wait cursor repaint before the blocking file reads and query
                // start.
                Cursor.Current = Cursors.WaitCursor;
                Application.DoEvents();
                var appDir = CylaLia.Tools.FileTools.GetApplicationDirectory();
                var filePath = Path.Combine(appDir, string.Format("Data/{0}", columnsFileName));
                // A missing file is skipped. When columnsFileName is empty, the path names the
                // Data directory itself, and File.Exists returns false for a directory, so nothing
                // is loaded. Each line read, including blank ones, becomes an entry whose name and
                // description are the same text.
                if (File.Exists(filePath))
                {
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        while (!reader.EndOfStream)
                        {
                            var columnName = reader.ReadLine();
                            columnData.Add(new ColumnSelectionData(columnName, columnName, false, false));
                        }
                    }
                }
                var filePathUDFNoShow = Path.Combine(appDir, string.Format("UDFDataNoShow/{0}", columnsFileNameUDF));
                if (File.Exists(filePathUDFNoShow))
                {
                    using (StreamReader reader = new StreamReader(filePathUDFNoShow))
                    {
                        while (!reader.EndOfStream)
                        {
                            var columnName = reader.ReadLine();
                            columnDataUdfNoShow.Add(new ColumnSelectionData(columnName, columnName, false, false));
                        }
                    }
                }
                connection = GetConnection();
                // The finally block below still restores the cursor on this early return. Callers
                // treat null as "nothing chosen".
                if (connection == null)
                {
                    return null;
                }
                if (showAllFieldTable)
                {
                    // Only the result's Header is used, so TOP 1 keeps the fetch to one row. The
                    // table name is put in double quotes with any embedded quote doubled.
                    var fields = connection.ExecuteMultiFieldQuery("SELECT TOP 1 * FROM \"" + (tableName ?? "").Replace("\"", "\"\"") + "\" ");
                    foreach (var field in fields.Header)
                    {
                        // The prefix check ignores case, so both "U_Color" and "u_Color" are
                        // skipped and only the table's own columns are added.
                        if (!field.Name.StartsWith("U_", StringComparison.InvariantCultureIgnoreCase))
                        {
                            columnData.Add(new ColumnSelectionData(field.Name, field.Name, false, false));
                        }
                    }
                }
            }
            finally
            {
                // Runs on success, exception or the null return, so the cursor never stays stuck
                // as the wait cursor.
                Cursor.Current = Cursors.Default;
                Application.DoEvents();
            }
            var form = new ColumnSelectionForm();
            form.ShowSearch = showSearch;
            form.ShowDisplay = showDisplay;
            form.ShowNameColumn = showNameColumn;
            form.ShowDescColumn = showDescColumn;
            form.Text = formLabel;
            // Columns from the file come first, then the caller's list. Duplicates between the two
            // are not removed here.
            form.DefaultColumns.AddRange(columnData);
            form.DefaultColumns.AddRange(columnsList);
            form.ColumnsUDFNoShow.AddRange(columnDataUdfNoShow);
            form.StartPosition = FormStartPosition.CenterParent;
            form.Connection = connection;
            form.TableName = tableName;
            form.OverwriteSearchNameCol = overwriteSearchNameCol;
            // The Display and Search marks below are applied to form.DataColumns after this call.
            form.LoadDataForm();
            // The size is overridden only when both values are non-zero, so 800 by 0 keeps the
            // form's default size.
            if (widthForm != 0 && heightForm != 0)
            {
                form.Size = new Size(widthForm, heightForm);
            }
            if (displayColumns != null && displayColumns.Length != 0)
            {
                form.DataColumns.ForEach(column =>
                {
                    // Names must match exactly. An empty textbox split on ';' gives [""], which
                    // passes the length check but only matches a column with an empty name.
                    if(displayColumns.Contains(column.Name))
                    {
                        column.Display = true;
                    }
                });
            }
            if (searchColumns != null && searchColumns.Length != 0)
            {
                form.DataColumns.ForEach(column =>
                {
                    if (searchColumns.Contains(column.Name))
                    {
                        column.Search = true;
                    }
                });
            }
            var res = form.ShowDialog();
            // Any result other than Cancel counts as acceptance.
            if (res != DialogResult.Cancel)
            {
                var displaySelected = form.DisplayFields;
                var searchSelected = form.SearchFields;
                // Joining with ';' matches the Split(';') that callers use to feed the text back
                // in, so a saved value round-trips into the next pre-selection.
                return new Tuple<string, string>(string.Join(";", displaySelected), string.Join(";", searchSelected));
            }
            return null;
        }








        private void btnGRPODefaultProject_Click(object sender, EventArgs e)
        {
            tbxGRPODefaultProject.Text = SelectProject(tbxGRPODefaultProject.Text);
        }

        /// <summary>
        /// Lists every project code and name from OPRJ. It returns form.Result on OK, and the
        /// unchanged old value when there is no connection or the dialog is not confirmed.
        /// </summary>
        private string SelectProject(string oldValue)
        {
            var con = GetConnection();
            if(con != null)
            {
                var query = "SELECT \"PrjCode\", \"PrjName\" FROM \"OPRJ\"";
                int count;
                var data = con.ExecuteList(query, out count);
                var form = new ListSelectionForm();
                // Select is deferred, so each row's header lookup runs only when the form
                // enumerates Datasource.
                form.Datasource = data.Select(bi => new KeyValuePair<string, string>(bi.Header["PrjCode"], bi.Header["PrjName"]));
                if (form.ShowDialog() == DialogResult.OK)
                {
                    return form.Result;
                }
            }
            return oldValue;
        }

        /// <summary>
        /// Offers only business partners with validFor = 'Y' and allows several to be chosen. The
        /// old value comes back on no connection or on any result other than OK.
        /// </summary>
        private string SelectCardCode(string oldValue)
        {
            var con = GetConnection();
            if (con != null)
            {
                var query = "SELECT \"CardCode\", \"CardName\" FROM \"OCRD\" WHERE \"validFor\" = 'Y'";
                int count;
                var data = con.ExecuteList(query, out count);
                var form = new ListSelectionForm();
                form.Multiline = true;
                form.Datasource = data.Select(bi => new KeyValuePair<string, string>(bi.Header["CardCode"], bi.Header["CardName"]));
                if (form.ShowDialog() == DialogResult.OK)
                {
                    return form.Result;
                }
            }
            return oldValue;
        }

        /// <summary>
        /// Same as the overload above, but a non-empty bpType adds a CardType filter with single
        /// quotes doubled. The list is also ordered by CardCode, while the other overload sets no
        /// order. A null or empty bpType lists every valid partner.
        /// </summary>
        private string SelectCardCode(string oldValue, string bpType)
        {
            var con = GetConnection();
            if (con != null)
            {
                var query = "SELECT \"CardCode\", \"CardName\" FROM \"OCRD\" WHERE \"validFor\" = 'Y'";
                if (!string.IsNullOrEmpty(bpType))
                {
                    query += " AND \"CardType\" = '" + bpType.Replace("'", "''") + "'";
                }
                query += " ORDER BY \"CardCode\"";
                int count;
                var data = con.ExecuteList(query, out count);
                var form = new ListSelectionForm();
                form.Multiline = true;
                form.Datasource = data.Select(bi => new KeyValuePair<string, string>(bi.Header["CardCode"], bi.Header["CardName"]));
                if (form.ShowDialog() == DialogResult.OK)
                {
                    return form.Result;
                }
            }
            return oldValue;
        }

        private void btnGoodsReceiptDefaultProject_Click(object sender, EventArgs e)
        {
            tbxGoodsReceiptDefaultProject.Text = SelectProject(tbxGoodsReceiptDefaultProject.Text);
        }

        private void btnDelilveryDefaultProject_Click(object sender, EventArgs e)
        {
            tbxDeliveryDefaultProject.Text = SelectProject(tbxDeliveryDefaultProject.Text);
        }

        private void btnStockTransferDefaultProject_Click(object sender, EventArgs e)
        {
            tbxStockTransferDefaultProject.Text = SelectProject(tbxStockTransferDefaultProject.Text);
        }

        private void btnGoodsIssueDefaultProject_Click(object sender, EventArgs e)
        {
            tbxGoodsIssueDefualtProject.Text = SelectProject(tbxGoodsIssueDefualtProject.Text);
        }

        private void chbSUBatchesFIFOConfirmation_CheckedChanged(object sender, EventArgs e)
        {
            // Turning confirmation off also empties the login box, so no stale login is saved with
            // the option disabled.
            if(chbSUBatchesFIFOConfirmation.Checked == true)
            {
                tbxSUFIFOBreakConfirmationLogin.Enabled = true;
            }
            else
            {
                tbxSUFIFOBreakConfirmationLogin.Enabled = false;
                tbxSUFIFOBreakConfirmationLogin.Text = "";
            }
        }

        private void tbpDelivery_Click(object sender, EventArgs e)
        {

        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {

        }

        private void chbCommonSULabelVerification_CheckedChanged(object sender, EventArgs e)
        {
            // Only the picker button follows the checkbox. The code list in
            // tbxCommonVerifySULabels keeps its text when the button is disabled.
            btnCommonSULabelVerificationCarcodes.Enabled = chbCommonSULabelVerification.Checked;
        }

        private void btnCommonSULabelVerificationCarcodes_Click(object sender, EventArgs e)
        {
            tbxCommonVerifySULabels.Text = SelectCardCode(tbxCommonVerifySULabels.Text);
        }



        private void chbCommonBPVerifyPartNumbers_CheckedChanged(object sender, EventArgs e)
        {
            // The button and both first-item verification options depend on this checkbox. Their
            // checks are not cleared when it is turned off.
            btnCommonVerifyPartNubersBPs.Enabled = chbCommonBPVerifyPartNumbers.Checked;
            chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Enabled = chbCommonBPVerifyPartNumbers.Checked;
            chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Enabled = chbCommonBPVerifyPartNumbers.Checked;
        }

        private void btnCommonVerifyPartNubersBPs_Click(object sender, EventArgs e)
        {
            tbxCommonVarifyPartnumberBPs.Text = SelectCardCode(tbxCommonVarifyPartnumberBPs.Text);
        }

        private bool TestConnectCTLabel()
        {
            try
            {
                var client = new System.Net.Http.HttpClient();
                Uri uri;
                if(Uri.TryCreate(tbxCommonWebAdressCTLabel.Text, UriKind.Absolute, out uri))
                {
                    client.BaseAddress = uri;
                    client.GetAsync("api/LabelPrint/CheckRequestStatus?requestID=0").Result.EnsureSuccessStatusCode();
                    return true;
                }
                else
                {
                    MessageBox.Show("Incorrect URL format");
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void btnPfPickReceiptSURequiredFields_Click(object sender, EventArgs e)
        {
            // An empty file name means no default column file is loaded, so the list comes from
            // the form's own loading for table @CT_WMS_OSTU. Only display selection is shown, and
            // only Item1 is used.
            var newValues = ShowColumnsSelection("", "@CT_WMS_OSTU", "SU Required fields on Pick Receipt"
                                                , tbxPFSURequiredFields.Text.Split(';'), null, true, false);
            if(newValues != null)
            {
                tbxPFSURequiredFields.Text = newValues.Item1;
            }
        }

        private void cmbPFPickReceiptSUDefaulltAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedValue is cast to the enum, so the combo must be bound to
            // PFPickReceiptSUDefaultAction values. The required-fields button is usable only for
            // LooseItems.
            if((PFPickReceiptSUDefaultAction)cmbPFPickReceiptSUDefaulltAction.SelectedValue == PFPickReceiptSUDefaultAction.LooseItems)
            {
                btnPfPickReceiptSURequiredFields.Enabled = true;
            }
            else
            {
                btnPfPickReceiptSURequiredFields.Enabled = false;
            }
        }

        private void chbScanningGeneralCheckBatchAndSerialWhenScanItem_CheckedChanged(object sender, EventArgs e)
        {
            // Turning the batch and serial check off also unchecks automatic bin choice, which
            // depends on it.
            if(chbScanningGeneralCheckBatchAndSerialWhenScanItem.Checked == true)
            {
                chbStockCountingCheckAutomaticallyChooseBinForBatch.Enabled = true;
            }
            else
            {
                chbStockCountingCheckAutomaticallyChooseBinForBatch.Enabled = false;
                chbStockCountingCheckAutomaticallyChooseBinForBatch.Checked = false;
            }
        }

        private void chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo_CheckedChanged(object sender, EventArgs e)
        {
            // Only the button follows the checkbox. A field already written into the textbox is
            // kept.
            if(chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Checked == true)
            {
                btnSUBarCodeExtraFieldScanSUInfo.Enabled = true;
            }
            else
            {
                btnSUBarCodeExtraFieldScanSUInfo.Enabled = false;
            }
        }

        private void btnSUBarCodeExtraFieldScanSUInfo_Click(object sender, EventArgs e)
        {
            // Without a connection the click does nothing. Any result other than Cancel is
            // accepted, and the pair is stored as "Item1,Item2" joined by a comma.
            var con = GetConnection();
            if(con != null)
            {
                var frm = new ComboBoxSelectionForm();
                frm.Connection = con;
                frm.ShowDialog();
                if(frm.DialogResult != DialogResult.Cancel)
                {
                    tbxSUBarCodeExtraFieldScanSUInfo.Text = $"{frm.ValueToSave.Item1},{frm.ValueToSave.Item2}";
                }
            }
        }

        /// <summary>
        /// The starting query comes from _configReader, not from a textbox. On OK the new text is
        /// written and committed at once through Update, outside the SettingsToSave queue used by
        /// the main Save button.
        /// </summary>
        private void btnPickReceiptPickBatchExtraFieldSqlQuery_Click(object sender, EventArgs e)
        {
            var frm = new QuerySQLForm();
            var oldValue = _configReader.ReadValue("PFPickReceiptPickBatchExtraFieldSqlQuery");
            var parameterItemCode = new KeyValuePair<string, string>("@ItemCode", "Item Code");
            var paramaterMorDocEntry = new KeyValuePair<string, string>("@MorDocEntry", "Manufacture Order Doc Entry");
            var parameterMorLineNum = new KeyValuePair<string, string>("@MorLineNum", "Manufacture Order Line Num");
            var parameterPickReceiptDocEntry = new KeyValuePair<string, string>("@DocEntry", "Pick Receipt Doc Entry");
            var parameterPickReceiptLineNum = new KeyValuePair<string, string>("@LineNum", "Pick Receipt Line Num");
            var parameterPickedQuantity = new KeyValuePair<string, string>("@PickedQuantity", "Picked Quantity");
            var parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(parameterItemCode);
            parameters.Add(paramaterMorDocEntry);
            parameters.Add(parameterMorLineNum);
            parameters.Add(parameterPickReceiptDocEntry);
            parameters.Add(parameterPickReceiptLineNum);
            parameters.Add(parameterPickedQuantity);
            frm.SqlQueryText = oldValue;
            frm.ParametersAndDescription.AddRange(parameters);
            frm.Description = string.Format("You can use parameters from UDF with #.{0}Example: #U_Value or #Value", Environment.NewLine);
            // The outcome is read from frm.DialogResult right after this call.
            frm.LoadDataForm();
            if(frm.DialogResult == DialogResult.OK)
            {
                _configWriter.SetValue("PFPickReceiptPickBatchExtraFieldSqlQuery", frm.SqlQueryText);
                _configWriter.Update();
            }
        }

        private void chbManagerSemaphorEnable_CheckedChanged(object sender, EventArgs e)
        {
            // The wait-time number becomes usable only when both this option and the wait-time
            // checkbox are on. Turning this option off disables all four controls.
            if (chbManagerSemaphorEnable.Checked == true)
            {
                btnManagerSemaphorLoad.Enabled = true;
                chbManagerSemaphorWaitTime.Enabled = true;
                chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Enabled = true;

                if (chbManagerSemaphorWaitTime.Checked == true)
                {
                    numManagerSemaphorWaitTime.Enabled = true;
                }
            }
            else
            {
                btnManagerSemaphorLoad.Enabled = false;
                chbManagerSemaphorWaitTime.Enabled = false;
                numManagerSemaphorWaitTime.Enabled = false;
                chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Enabled = false;
            }
        }

        private void chbManagerSemaphorWaitTime_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerSemaphorWaitTime.Checked == true)
            {
                // Copying the checkbox's own Enabled state keeps the number disabled when the
                // semaphore option is off, even if wait time is checked.
                numManagerSemaphorWaitTime.Enabled = chbManagerSemaphorWaitTime.Enabled;
            }
            else
            {
                numManagerSemaphorWaitTime.Enabled = false;
            }
        }

        /// <summary>
        /// Each read asks SemaphorManager for the transactions and builds a new list. The enum-like
        /// Name is turned into text for the column name, and its description is used as the label.
        /// </summary>
        private List<ColumnSelectionData> ListSemaphorTransactions
        {
            get
            {
                var list = new List<ColumnSelectionData>();
                foreach (var st in SemaphorManager.Manager(_connection).SemaphorTransactions)
                {
                    list.Add(new ColumnSelectionData(st.Name.ToString(), st.Description, false, false));
                }
                return list;
            }
        }

        private void chbManagerSapLineFields_CheckedChanged(object sender, EventArgs e)
        {
            // Enabled is flipped rather than copied from Checked, so the combo and button match
            // the checkbox only if their starting Enabled state matches it.
            cmbManagerSapLineFields.Enabled = !cmbManagerSapLineFields.Enabled;
            btnManagerSapLineFields.Enabled = !btnManagerSapLineFields.Enabled;
        }

        private void btnManagerSapLineFields_Click(object sender, EventArgs e)
        {
            // Every field currently in the chosen template is pre-marked for display, and search
            // selection is hidden. On confirm, only Item1 is stored back into that template and
            // saved at once.
            var allFields = _lineFieldsManager.GetFields(_connection, cmbManagerSapLineFields.SelectedValue.ToString()).ToArray();
            var newFields = ShowColumnsSelection("DocumentLinesTemplate/DocumentLineFields.txt", "", "", allFields, null, true, false);
            if(newFields != null)
            {
                _lineFieldsManager.SetFields(_connection, cmbManagerSapLineFields.SelectedValue.ToString(), newFields.Item1);
                _lineFieldsManager.Save(_connection);
                MessageBox.Show("Save successfully");
            }
        }

        private void btnSUFIFOAuthorizationOnlyWhs_Click(object sender, EventArgs e)
        {
            tbxSUFIFOAuthorizationOnlyWhs.Text = SelectWhsCode(tbxSUFIFOAuthorizationOnlyWhs.Text);
        }
    }
}
