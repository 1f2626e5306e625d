/*
 * Gives the Manager, Common and pop-up timer parts of the main configuration form their behaviour:
 * checkboxes enable or disable related controls, and combo boxes load their transaction lists when
 * first clicked. Each list is filtered by whether the connection reports PF as installed, then
 * bound with Key as the value and the text as what is shown. The Load buttons call the combo's
 * click handler when the combo has no data source yet and return, so the first click only fills
 * the list and a second click opens the dialog. Results from dialogs go either to _configWriter,
 * where SetValue calls are followed by one Update, or to _batchManagerModel through Save. The
 * Common part tests a SignalR hub address by connecting, waiting until the connection is up, then
 * closing it.
 */
using CylaLia.Base.BatchManager;
using CylaLia.Base.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery.Configuration;
using CylaLia.Base.Managers;
using CylaLia.Base.PopUpOptions.Timer;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.ExtraFieldSQL;
using CustomCofiguration.BatchManager.Forms;
using CustomCofiguration.BatchManager.Forms.ModelForm;
using CustomCofiguration.CheckPoinValidation.Forms;
using CustomCofiguration.CustomQuery.Forms;
using CustomCofiguration.Forms;
using CustomCofiguration.PackagingSettings;
using CustomCofiguration.WorkflowManager;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        #region Manager

        #region Header

        /// <summary>
        /// Loads the extra-field list only while the combo has no data source, so later clicks keep
        /// the current binding and selection.
        /// </summary>
        private void chbManagerHeaderAdditionalFields_Click(object sender, EventArgs e)
        {
            if (cmbManagerHeaderAdditionalFields.DataSource == null)
            {
                var connection = GetConnection();
                // With no connection the combo stays unbound, and the next click tries again.
                if (connection == null)
                {
                    return;
                }
                var listExtraFieldsForBaseDoc = ExtraFieldConfigReader.Manager.ListTransactionForBaseDoc;
                // Keeps only the entries for the installed product: with PF installed, entries
                // whose text contains "SAP" are dropped, otherwise those containing "PF". For
                // example, entries "A PF", "B SAP" and "C" leave "A PF" and "C" when PF is
                // installed.
                if (connection.IsPFInstalled)
                    listExtraFieldsForBaseDoc.RemoveAll(prp => prp.Value.Contains("SAP"));
                else
                    listExtraFieldsForBaseDoc.RemoveAll(prp => prp.Value.Contains("PF"));

                // ValueMember and DisplayMember are set before DataSource, so the binding picks up
                // both members when the list is attached.
                cmbManagerHeaderAdditionalFields.ValueMember = "Key";
                cmbManagerHeaderAdditionalFields.DisplayMember = "Value";
                cmbManagerHeaderAdditionalFields.DataSource = listExtraFieldsForBaseDoc;
            }
        }

        /// <summary>
        /// The combo and its button follow the checkbox state directly.
        /// </summary>
        private void chbManagerEnableAdditionalHeaderFields_CheckedChanged(object sender, EventArgs e)
        {
            cmbManagerHeaderAdditionalFields.Enabled = chbManagerEnableAdditionalHeaderFields.Checked;
            btnManagerHeaderAddtionalFields.Enabled = chbManagerEnableAdditionalHeaderFields.Checked;
        }
        #endregion

        #region Workflow Manager
        /// <summary>
        /// Turns the user combo and both template buttons on or off together with the Workflow
        /// Manager checkbox.
        /// </summary>
        private void chbManagerWorkflowManagerEnable_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerWorkflowManagerEnable.Checked)
            {
                chbManagerWorkflowManagerEnable.Checked = true;
                cmbManagerWorkflowManagerUsers.Enabled = true;
                btnManagerWorkflowManagerSetTemplateForUser.Enabled = true;
                btnManagerWorkflowManagerLoadTemplateCustomization.Enabled = true;
            }
            else
            {
                cmbManagerWorkflowManagerUsers.Enabled = false;
                btnManagerWorkflowManagerSetTemplateForUser.Enabled = false;
                btnManagerWorkflowManagerLoadTemplateCustomization.Enabled = false;
            }
        }
        /// <summary>
        /// Fills the user combo once from the OUSR table, sorted by user code. Unlike the
        /// transaction combos, the list holds plain strings, so SelectedItem is the user code
        /// itself.
        /// </summary>
        private void cmbManagerWorkflowManagerUsers_CheckedChanged(object sender, EventArgs e)
        {
            if (cmbManagerWorkflowManagerUsers.DataSource == null)
            {
                var connection = GetConnection();
                if (connection == null)
                {
                    return;
                }
                var list = new List<string>();
                // Each returned row adds the USER_CODE value from its header to the list.
                foreach (var item in connection.ExecuteList("SELECT \"USER_CODE\" FROM \"OUSR\" ORDER BY \"USER_CODE\"", out var count))
                {
                    list.Add(item.Header["USER_CODE"]);
                }
                cmbManagerWorkflowManagerUsers.DataSource = list;
            }
        }
        /// <summary>
        /// Stores the template a user picks under a per-user key in the configuration.
        /// </summary>
        private void btnManagerWorkflowManagerSetTemplateForUser_Click(object sender, EventArgs e)
        {
            // With no user list yet, this click only loads the users and returns, so a user must
            // be picked and the button clicked again.
            if (cmbManagerWorkflowManagerUsers.DataSource == null)
            {
                cmbManagerWorkflowManagerUsers_CheckedChanged(null, new EventArgs());
                return;
            }
            var userName = (string)cmbManagerWorkflowManagerUsers.SelectedItem;
            // The current template name comes from _connection, not from the selected user, and is
            // passed to the dialog.
            var templateNameForUser = CylaLia.Base.Managers.WorkflowTemplateManager.Manager.GetTemplateNameForUser(_connection);
            var selectTemplateForUserForm = new SelectTemplateForUserForm(_connection, templateNameForUser);
            selectTemplateForUserForm.ShowDialog();
            if (selectTemplateForUserForm.DialogResult == DialogResult.OK)
            {
                // The key is the user code with a fixed prefix: user "manager" is stored as
                // "TemplateWorkflowUser-manager". Update follows SetValue so the value is written
                // out.
                _configWriter.SetValue("TemplateWorkflowUser-" + userName, selectTemplateForUserForm.GetTemplateName());
                _configWriter.Update();
                MessageBox.Show("Save successfully");
            }

        }

        /// <summary>
        /// Two dialogs run in turn: the workflow editor opens only if a template was chosen with
        /// OK. Any exception from either dialog is shown as a message box instead of leaving the
        /// handler.
        /// </summary>
        private void btnManagerWorkflowManagerLoadTemplateCustomization_Click(object sender, EventArgs e)
        {
            try
            {
                var selectTemplate = new SelectTemplateForm(_connection);
                selectTemplate.ShowDialog();
                if (selectTemplate.DialogResult == DialogResult.OK)
                {
                    var worklowManagerForm = new WorkflowManagerForm(_connection, selectTemplate.TemplateName);
                    worklowManagerForm.ShowDialog();
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
            }
        }
        #endregion

        #region BatchQueueManager
        /// <summary>
        /// Sets the batch queue controls from the saved default settings, and does nothing while
        /// the feature checkbox is unchecked.
        /// </summary>
        private void LoadBehaviorControlFromDefaultSettingsBatchQueueManager()
        {
            if (chbManagerBatchQueueManagerEnable.Checked)
            {

                // When all transactions are enabled there is nothing to select, so the selection
                // button is disabled.
                if (_batchManagerModel.DefaultSettings.AllTransaction)
                {
                    btnManagerBatchQueueManagerSelectTransaction.Enabled = false;
                }
                else
                {
                    btnManagerBatchQueueManagerSelectTransaction.Enabled = true;
                }
                // The combo is filled before the CopyAllWhsAndBin check, so when that flag is set
                // the new list is cleared again and the combo and Load button are disabled.
                LoadDataSourceToCmbManagerBatchQueueManagerTransactions();
                if (_batchManagerModel.DefaultSettings.CopyAllWhsAndBin)
                {
                    btnManagerBatchQueueManagerLoad.Enabled = false;
                    cmbManagerBatchQueueManagerTransactions.Enabled = false;
                    cmbManagerBatchQueueManagerTransactions.DataSource = null;
                }
                else
                {
                    btnManagerBatchQueueManagerLoad.Enabled = true;
                    cmbManagerBatchQueueManagerTransactions.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the transaction combo list from the supported transactions, narrowed to the
        /// enabled ones unless AllTransaction is set. With no connection nothing changes and the
        /// combo keeps its current data source.
        /// </summary>
        private void LoadDataSourceToCmbManagerBatchQueueManagerTransactions()
        {
            if (_connection != null)
            {
                var listSupportedTransaction = BatchManagerSupported.Manager.ListSupportedTransaction;
                // Entries are copied into a new list, so RemoveAll below removes items from this
                // copy and not from ListSupportedTransaction.
                List<KeyValuePair<TransactionWMS, string>> list = new List<KeyValuePair<TransactionWMS, string>>();
                list.AddRange(listSupportedTransaction);
                if (!_batchManagerModel.DefaultSettings.AllTransaction)
                {
                    // Keeps an entry only if its key's name is in ListEnableTransaction. If that
                    // list holds two names, at most those two entries remain, and an empty list
                    // leaves the combo empty.
                    list.RemoveAll(prp => !_batchManagerModel.ListEnableTransaction.Contains(prp.Key.ToString()));
                }
                if (_connection.IsPFInstalled)
                    list.RemoveAll(prp => prp.Value.Contains("SAP"));
                else
                    list.RemoveAll(prp => prp.Value.Contains("PF"));

                cmbManagerBatchQueueManagerTransactions.ValueMember = "Key";
                cmbManagerBatchQueueManagerTransactions.DisplayMember = "Value";
                cmbManagerBatchQueueManagerTransactions.DataSource = list;
            }
        }
        /// <summary>
        /// Unchecking clears the combo's data source, so after rechecking, the list is rebuilt from
        /// the current model settings.
        /// </summary>
        private void chbManagerBatchQueueManagerEnable_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerBatchQueueManagerEnable.Checked)
            {
                btnManagerBatchQueueManagerLoadDefaultSettings.Enabled = true;
                LoadBehaviorControlFromDefaultSettingsBatchQueueManager();
            }
            else
            {
                cmbManagerBatchQueueManagerTransactions.Enabled = false;
                cmbManagerBatchQueueManagerTransactions.DataSource = null;
                btnManagerBatchQueueManagerSelectTransaction.Enabled = false;
                btnManagerBatchQueueManagerLoadDefaultSettings.Enabled = false;
                btnManagerBatchQueueManagerLoad.Enabled = false;
            }
        }

        /// <summary>
        /// Only the null check on the data source prevents reloading. Here _connection is not
        /// checked again after GetConnection, because
        /// LoadDataSourceToCmbManagerBatchQueueManagerTransactions has its own null guard.
        /// </summary>
        private void cmbManagerBatchQueueManagerTransactions_Click(object sender, EventArgs e)
        {
            if (cmbManagerBatchQueueManagerTransactions.DataSource == null)
            {
                if (_connection == null)
                    GetConnection();
                LoadDataSourceToCmbManagerBatchQueueManagerTransactions();
            }
        }

        /// <summary>
        /// Lets the user pick the enabled batch manager transactions from all supported ones, then
        /// saves the choice and rebuilds the combo from it.
        /// </summary>
        private void btnManagerBatchQueueManagerSelectTransaction_Click(object sender, EventArgs e)
        {
            // The second check returns when _connection is still null after the attempt to get
            // one.
            if (_connection == null)
                GetConnection();
            if (_connection == null)
                return;

            var listColumns = new List<Forms.DataStructures.ColumnSelectionData>();
            foreach (var item in BatchManagerSupported.Manager.ListSupportedTransaction)
            {
                // Each column is named with the transaction key's name, the same form the combo
                // filter compares against ListEnableTransaction.
                listColumns.Add(new Forms.DataStructures.ColumnSelectionData(item.Key.ToString(), item.Value, false, false));
            }

            // The same PF/SAP filter as for the combo, applied to the column descriptions.
            if (_connection.IsPFInstalled)
                listColumns.RemoveAll(prp => prp.Description.Contains("SAP"));
            else
                listColumns.RemoveAll(prp => prp.Description.Contains("PF"));

            // The fourth argument passes the currently enabled transactions so they appear already
            // selected. A null tuple means nothing is saved.
            var tuple = ShowColumnsSelection("", "", "Batch Manager Transaction", _batchManagerModel.ListEnableTransaction.ToArray(), null, true, false, "", 665, 570, listColumns, false, true, "", false);
            if (tuple != null)
            {
                // The returned string is split on ';', so "X;Y" becomes ["X", "Y"]. An empty
                // string gives one empty entry, which matches no key.
                _batchManagerModel.ListEnableTransaction = tuple.Item1.Split(';').ToList();
                _batchManagerModel.Save();
                LoadDataSourceToCmbManagerBatchQueueManagerTransactions();
                MessageBox.Show("Save successfully");
            }
        }

        /// <summary>
        /// Opens the default settings editor for the batch manager and then refreshes the control
        /// states from the result.
        /// </summary>
        private void btnManagerBatchQueueManagerLoadDefaultSettings_Click(object sender, EventArgs e)
        {
            if (_connection == null)
                GetConnection();
            if (_connection == null)
                return;
            SettingsForm settingsForm = new SettingsForm(_batchManagerModel.DefaultSettings, true, _connection.IsPFInstalled);
            settingsForm.ShowDialog();
            // The form data is taken and saved whatever the dialog result was. Only the
            // confirmation message depends on OK.
            _batchManagerModel.DefaultSettings = settingsForm.GetDataForm();
            _batchManagerModel.Save();
            LoadBehaviorControlFromDefaultSettingsBatchQueueManager();
            if (settingsForm.DialogResult == DialogResult.OK)
            {
                MessageBox.Show("Save successfully");
            }
        }

        /// <summary>
        /// Opens warehouse selection for the transaction chosen in the combo.
        /// </summary>
        private void btnManagerBatchQueueManagerLoad_Click(object sender, EventArgs e)
        {
            if (cmbManagerBatchQueueManagerTransactions.DataSource == null)
            {
                cmbManagerBatchQueueManagerTransactions_Click(null, EventArgs.Empty);
                return;
            }
            // The data source is read as the list bound by
            // LoadDataSourceToCmbManagerBatchQueueManagerTransactions. A count of zero means
            // filtering left no enabled transaction.
            var list = cmbManagerBatchQueueManagerTransactions.DataSource as List<KeyValuePair<TransactionWMS, string>>;
            if (list.Count == 0)
            {
                MessageBox.Show("You must first selecting transaction." + Environment.NewLine + "Click \"Set Transactions\" or \"Set Default Settings\".");
                return;
            }

            // SelectedValue holds the TransactionWMS key because ValueMember is "Key", and the
            // combo text is used as the dialog's name.
            var transactionToNumber = (TransactionWMS)cmbManagerBatchQueueManagerTransactions.SelectedValue;

            var transactionToNameText = cmbManagerBatchQueueManagerTransactions.Text;
            var warehousesSelectionForm = new WarehousesSelectionForm(new WarehouseSelectionFormModel(GetConnection(), transactionToNumber, _batchManagerModel));
            warehousesSelectionForm.SetNameFormFromTransactionName(transactionToNameText);
            warehousesSelectionForm.ShowDialog();
            if (warehousesSelectionForm.DialogResult == DialogResult.OK)
            {
                MessageBox.Show("Save successfully");
            }
            else
            {
                // On any result other than OK the field is replaced by a new BatchManagerModel
                // built from _connection, so later handlers use that fresh instance instead of the
                // one passed to the dialog.
                _batchManagerModel = new BatchManagerModel(_connection);
            }
        }
        #endregion
        #region Workflow Step Settings
        /// <summary>
        /// Fills the workflow step transaction combo on first click, and only when a connection can
        /// be obtained.
        /// </summary>
        private void cmbManagerWorkflowStepSettingsTransaction_Click(object sender, EventArgs e)
        {
            if (cmbManagerWorkflowStepSettingsTransaction.DataSource == null)
            {
                if (_connection == null)
                    GetConnection();
                if (_connection == null)
                    return;
                LoadDataSourceToCmbManagerWorkflowStepSettingsTransaction();
            }
        }

        /// <summary>
        /// The list from GetListSupportedTransaction is filtered in place with the PF/SAP rule and
        /// then bound.
        /// </summary>
        private void LoadDataSourceToCmbManagerWorkflowStepSettingsTransaction()
        {
            if (_connection != null)
            {
                var listSupportedTransaction = WorkflowStepSettings.Manager.GetListSupportedTransaction();
                if (_connection.IsPFInstalled)
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("SAP"));
                else
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("PF"));
                cmbManagerWorkflowStepSettingsTransaction.ValueMember = "Key";
                cmbManagerWorkflowStepSettingsTransaction.DisplayMember = "Value";
                cmbManagerWorkflowStepSettingsTransaction.DataSource = listSupportedTransaction;
            }
        }

        /// <summary>
        /// Opens the workflow step editor for the selected transaction, with this form as owner.
        /// </summary>
        private void btnManagerWorkflowStepSettingsLoad_Click(object sender, EventArgs e)
        {
            if (cmbManagerWorkflowStepSettingsTransaction.DataSource == null)
            {
                cmbManagerWorkflowStepSettingsTransaction_Click(null, EventArgs.Empty);
                return;
            }
            var transaction = (TransactionWMS)cmbManagerWorkflowStepSettingsTransaction.SelectedValue;
            var workflowForm = new WorkflowStepSettingForm(_connection, transaction);
            workflowForm.ShowDialog(this);
            if (workflowForm.DialogResult == DialogResult.OK)
            {
                // Every key/value pair the dialog returns is written to the configuration, and
                // Update runs once after all of them.
                foreach (var item in workflowForm.ReturnValue())
                {
                    _configWriter.SetValue(item.Key, item.Value);
                }
                _configWriter.Update();
                MessageBox.Show("Save successfully");
            }
        }


        #region PackagingRules
        /// <summary>
        /// Opens the packaging rules form with whatever GetConnection returns. Nothing is saved
        /// here.
        /// </summary>
        private void btnPackagingInstruction_Click(object sender, EventArgs e)
        {
            var packingRuleslForm = new PackagingRulesForm(GetConnection());
            packingRuleslForm.ShowDialog();
        }
        #endregion


        #endregion

        #region CustomQuery
        /// <summary>
        /// The handler reads chbManagerCustomQueryEnabled. Unchecking also clears the combo's data
        /// source, so its list is rebuilt when it is next clicked.
        /// </summary>
        private void chbManagerCustomQueryEnable_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerCustomQueryEnabled.Checked)
            {
                btnManagerCustomQueryLoad.Enabled = true;
                cmbManagerCustomQueryTransaction.Enabled = true;
            }
            else
            {
                btnManagerCustomQueryLoad.Enabled = false;
                cmbManagerCustomQueryTransaction.Enabled = false;
                cmbManagerCustomQueryTransaction.DataSource = null;
            }
        }

        /// <summary>
        /// Loads the custom query transactions on first click, returning early when no connection
        /// is available.
        /// </summary>
        private void cmbManagerCustomQueryTransaction_Click(object sender, EventArgs e)
        {
            if (cmbManagerCustomQueryTransaction.DataSource == null)
            {
                if (_connection == null)
                    GetConnection();
                if (_connection == null)
                    return;
                LoadDataSourceToCmbManagerCustomQueryTransaction();
            }
        }
        /// <summary>
        /// The supported list is requested with the connection, then filtered in place by the
        /// PF/SAP rule before binding.
        /// </summary>
        private void LoadDataSourceToCmbManagerCustomQueryTransaction()
        {
            if (_connection != null)
            {
                var listSupportedTransaction = CustomQuerySupported.Manager.GetListSupportedTransactions(_connection);

                if (_connection.IsPFInstalled)
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("SAP"));
                else
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("PF"));
                cmbManagerCustomQueryTransaction.ValueMember = "Key";
                cmbManagerCustomQueryTransaction.DisplayMember = "Value";
                cmbManagerCustomQueryTransaction.DataSource = listSupportedTransaction;
            }
        }
        /// <summary>
        /// The query types for the selected transaction are looked up and passed to the
        /// configuration form, which gets the connection too. Nothing is written to the
        /// configuration here.
        /// </summary>
        private void btnManagerCustomQueryLoad_Click(object sender, EventArgs e)
        {
            if (cmbManagerCustomQueryTransaction.DataSource == null)
            {
                cmbManagerCustomQueryTransaction_Click(null, EventArgs.Empty);
                return;
            }
            var transaction = (TransactionWMS)cmbManagerCustomQueryTransaction.SelectedValue;
            var listTypeCustomQuery = CustomQuerySupported.Manager.GetQueryListType(transaction);
            var transQueryCofiguration = new CustomQueryTransactionForm(transaction, listTypeCustomQuery, _connection);
            transQueryCofiguration.ShowDialog();
        }
        #endregion
        #region CheckPointValidation
        /// <summary>
        /// Mirrors the custom query toggle for checkpoint validation: the button and combo are
        /// enabled together, and unchecking clears the combo's data source.
        /// </summary>
        private void chbManagerCheckPointValidationEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (chbManagerCheckPointValidationEnabled.Checked)
            {
                btnManagerCheckPointValidationLoad.Enabled = true;
                cmbManagerCheckPointValidationTransaction.Enabled = true;
            }
            else
            {
                btnManagerCheckPointValidationLoad.Enabled = false;
                cmbManagerCheckPointValidationTransaction.Enabled = false;
                cmbManagerCheckPointValidationTransaction.DataSource = null;
            }
        }

        /// <summary>
        /// Loads checkpoint validation transactions on first click once a connection is available.
        /// </summary>
        private void cmbManagerCheckPointValidationTransaction_Click(object sender, EventArgs e)
        {
            if (cmbManagerCheckPointValidationTransaction.DataSource == null)
            {
                if (_connection == null)
                    GetConnection();
                if (_connection == null)
                    return;
                LoadDataSourceToCmbManagerCheckPointValidationTransactio();
            }
        }
        /// <summary>
        /// Unlike the custom query list, the supported list here is requested without a connection.
        /// It is then filtered by the PF/SAP rule.
        /// </summary>
        private void LoadDataSourceToCmbManagerCheckPointValidationTransactio()
        {
            if (_connection != null)
            {
                var listSupportedTransaction = CheckPointValidationSupported.Manager.GetListSupportedTransactions();
                if (_connection.IsPFInstalled)
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("SAP"));
                else
                    listSupportedTransaction.RemoveAll(prp => prp.Value.Contains("PF"));
                cmbManagerCheckPointValidationTransaction.ValueMember = "Key";
                cmbManagerCheckPointValidationTransaction.DisplayMember = "Value";
                cmbManagerCheckPointValidationTransaction.DataSource = listSupportedTransaction;
            }
        }
        /// <summary>
        /// Opens the checkpoint validation settings for the selected transaction and its checkpoint
        /// types.
        /// </summary>
        private void btnManagerCheckPointValidationLoad_Click(object sender, EventArgs e)
        {
            if (cmbManagerCheckPointValidationTransaction.DataSource == null)
            {
                cmbManagerCheckPointValidationTransaction_Click(null, EventArgs.Empty);
                return;
            }
            var transaction = (TransactionWMS)cmbManagerCheckPointValidationTransaction.SelectedValue;
            var listTypeCheckPointValidation = CheckPointValidationSupported.Manager.GetCheckPointListType(transaction);
            var transQueryCofiguration = new CheckPointValidConfigForm(transaction, listTypeCheckPointValidation, _connection);
            transQueryCofiguration.ShowDialog();
        }
        #endregion

        #endregion

        #region Common
        /// <summary>
        /// The address box and its connect button follow the checkbox state.
        /// </summary>
        private void chbCommonWebAdressCTWeightService_CheckedChanged(object sender, EventArgs e)
        {
            tbxCommonWebAdressCTWeightService.Enabled = chbCommonWebAdressCTWeightService.Checked;
            btnCommonConnectCTWeightService.Enabled = chbCommonWebAdressCTWeightService.Checked;
        }



        /// <summary>
        /// Shows three outcomes of the connection test: success, the connection going to
        /// Disconnected, or an exception such as the timeout, whose message is included.
        /// </summary>
        private void btnCommonConnectCTWeightService_Click(object sender, EventArgs e)
        {
            try
            {
                if (ConnectCTWeightService(tbxCommonWebAdressCTWeightService.Text))
                {
                    MessageBox.Show("Connected successfully");
                }
                else
                {
                    MessageBox.Show("Connected fail");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Connected fail. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects to the "WeightHub" hub at the given address and reports whether the connection
        /// reached Connected.
        /// </summary>
        private bool ConnectCTWeightService(string adress)
        {
            adress = adress.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) ? adress : "http://" + adress;
            var hubConnection = new HubConnection(adress);
            // The hub proxy is created before Start, as the SignalR client requires for a hub to
            // be part of the connection.
            var proxy = hubConnection.CreateHubProxy("WeightHub");
            // Start returns without waiting, and the loop below polls State until the connection
            // settles.
            hubConnection.Start();
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // The loop spins on the UI thread until one of three outcomes: Connected breaks out,
            // Disconnected returns false, and more than 10 seconds raises a timeout exception.
            while (hubConnection.State != ConnectionState.Connected)
            {
                if (hubConnection.State == ConnectionState.Disconnected)
                {
                    return false;
                }
                if (stopWatch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    stopWatch.Stop();
                    throw new Exception("Connection timeout");

                }
            }
            // After a successful connection it is stopped and disposed right away, because the
            // connection is only a reachability check.
            stopWatch.Stop();
            hubConnection.Stop();
            hubConnection.Dispose();

            return true;
        }

        #endregion
        #region Form workflow barcode front-end
        /// <summary>
        /// Edits the SQL for the pick order pop-up timer. The parameters offered depend on the
        /// selected checkpoint, and the edited query is saved under the key it was read from.
        /// </summary>
        private void btnPFPickOrderPopUpTimerLoadSQL_Click(object sender, EventArgs e)
        {
            var frm = new QuerySQLForm();
            var query = _configReader.ReadValue("PFPickOrderPopUpTimerSQL");
            // The document series, pick order entry and Mor entry parameters are always offered.
            List<KeyValuePair<string, string>> parAndDes = new List<KeyValuePair<string, string>>();
            parAndDes.Add(Parameters.DocumentSeries);
            parAndDes.Add(Parameters.PFPickOrderDocEntry);
            parAndDes.Add(Parameters.MorDocEntry);
            switch ((CheckPointTimerEnum)cmbPFPickOrderPopUpTimerCheckPoint.SelectedValue)
            {
                // NONE opens no editor, so no query is saved for that choice.
                case CheckPointTimerEnum.NONE:
                    MessageBox.Show("Option not available");
                    return;
                // Item load adds four line-level parameters, giving seven in all.
                case CheckPointTimerEnum.ITEM_LOAD:
                    parAndDes.Add(Parameters.ItemCode);
                    parAndDes.Add(Parameters.WhsCode);
                    parAndDes.Add(Parameters.MorLineNum);
                    parAndDes.Add(Parameters.PFPickOrderLineNum);

                    break;
                // Serial/batch load adds the same four plus Quantity, giving eight in all.
                case CheckPointTimerEnum.SERIAL_BATCH_LOAD:
                    parAndDes.Add(Parameters.ItemCode);
                    parAndDes.Add(Parameters.WhsCode);
                    parAndDes.Add(Parameters.MorLineNum);
                    parAndDes.Add(Parameters.PFPickOrderLineNum);
                    parAndDes.Add(Parameters.Quantity);
                    break;
            }
            frm.SqlQueryText = query;
            // The description tells the user the query must return a "Message" text column first
            // and an int "Interval" column second.
            frm.Description = "Return first column type nvarchar name \"Message\", second type int name \"Interval\" ";
            frm.ParametersAndDescription.AddRange(parAndDes);
            // DialogResult is read after LoadDataForm, and only an OK result saves the query.
            frm.LoadDataForm();
            if (frm.DialogResult == DialogResult.OK)
            {
                _configWriter.SetValue("PFPickOrderPopUpTimerSQL", frm.SqlQueryText);
                _configWriter.Update();
            }
        }

        /// <summary>
        /// The pick receipt version of the pop-up timer SQL editor, with the receipt's document
        /// entry and line number parameters instead of the pick order ones.
        /// </summary>
        private void btnPFPickReceiptPopUpTimerLoadSQL_Click(object sender, EventArgs e)
        {
            var frm = new QuerySQLForm();
            var query = _configReader.ReadValue("PFPickReceiptPopUpTimerSQL");
            List<KeyValuePair<string, string>> parAndDes = new List<KeyValuePair<string, string>>();
            parAndDes.Add(Parameters.DocumentSeries);
            parAndDes.Add(Parameters.PFPickReceiptDocEntry);
            parAndDes.Add(Parameters.MorDocEntry);
            switch ((CheckPointTimerEnum)cmbPFPickReceiptPopUpTimerCheckPoint.SelectedValue)
            {
                case CheckPointTimerEnum.NONE:
                    MessageBox.Show("Option not available");
                    return;
                // Item load gives seven parameters, and serial/batch load below adds Quantity for
                // eight.
                case CheckPointTimerEnum.ITEM_LOAD:
                    parAndDes.Add(Parameters.ItemCode);
                    parAndDes.Add(Parameters.WhsCode);
                    parAndDes.Add(Parameters.MorLineNum);
                    parAndDes.Add(Parameters.PFPickReceiptLineNum);

                    break;
                case CheckPointTimerEnum.SERIAL_BATCH_LOAD:
                    parAndDes.Add(Parameters.ItemCode);
                    parAndDes.Add(Parameters.WhsCode);
                    parAndDes.Add(Parameters.MorLineNum);
                    parAndDes.Add(Parameters.PFPickReceiptLineNum);
                    parAndDes.Add(Parameters.Quantity);
                    break;
            }
            frm.SqlQueryText = query;
            frm.Description = "Return first column type nvarchar name \"Message\", second time interval value type int name \"Interval\" ";
            frm.ParametersAndDescription.AddRange(parAndDes);
            frm.LoadDataForm();
            // The query is saved under "PFPickReceiptPopUpTimerSQL", the same key it was read
            // from.
            if (frm.DialogResult == DialogResult.OK)
            {
                _configWriter.SetValue("PFPickReceiptPopUpTimerSQL", frm.SqlQueryText);
                _configWriter.Update();
            }
        }
        /// <summary>
        /// Returns false only when both the pick order and the pick receipt checkpoints are NONE.
        /// Either combo having any other value enables the pop-up timer.
        /// </summary>
        private bool PopUpTimerEnabled()
        {
            if ((CheckPointTimerEnum)cmbPFPickOrderPopUpTimerCheckPoint.SelectedValue == CheckPointTimerEnum.NONE && (CheckPointTimerEnum)cmbPFPickReceiptPopUpTimerCheckPoint.SelectedValue == CheckPointTimerEnum.NONE)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
