/*
 * Drives the configuration WinForms forms on the test database, then checks what they wrote to
 * @CT_WMS_OCCT and other tables, or what the service-side managers read back. Private handlers and
 * control fields are reached by reflection. Modal dialogs that a handler opens are answered by a
 * WinForms timer, because ShowDialog blocks the caller while it keeps pumping messages. The static
 * constructor provides a display and each instance makes sure the database exists.
 * frmMain.SettingsToSave is shared static state: Save empties it while messages are pumped, and a
 * test that only queues a value clears it itself. The xUnit collection "003" keeps these tests
 * from running in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using CustomCofiguration;
using CustomCofiguration.Dimensions;
using CustomCofiguration.Forms;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Dimensions;
using CylaLia.Base.Managers;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.UDF;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using Xunit;

namespace Backend.Tests
{
    /// <summary>003 Custom Configuration on the test company (C jobs) and the framework rules its options drive; modal dialogs are answered by a timer.</summary>
    [Collection("003")]
    public class CustomConfigurationTests
    {
        /// <summary>
        /// Runs once, before the first test of the class. It returns at once when DISPLAY is
        /// already set.
        /// </summary>
        static CustomConfigurationTests()
        {
            // WinForms needs an X display: without one, start Xvfb (detached) for this run.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            // Through sh, with its streams redirected and a trailing &, the server is left running
            // in the background, so WaitForExit returns as soon as sh exits.
            Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb :93 -screen 0 1280x1024x24 >/dev/null 2>&1 </dev/null &\"") { UseShellExecute = false }).WaitForExit();
            Environment.SetEnvironmentVariable("DISPLAY", ":93");
            // Gives the display server time to accept connections before the first form is
            // created.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// xUnit builds one instance per test, so the schema check runs before every test.
        /// </summary>
        public CustomConfigurationTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Calls a private handler by name with a null sender. A misspelt name makes GetMethod
        /// return null and the call throw. An exception thrown by the handler arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static void Invoke(frmMain form, string handler) =>
            typeof(frmMain).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });

        /// <summary>
        /// Reads a private control field of the form, so tests can set it as a user would.
        /// </summary>
        private static T Control<T>(frmMain form, string field) where T : Control =>
            (T)typeof(frmMain).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        /// Runs action; every modal dialog that opens meanwhile is given to answer.
        private static void WithDialogs(Action action, Action<Form> answer)
        {
            // A WinForms timer ticks on the UI thread, and a modal dialog's own message loop keeps
            // those ticks firing, so answer runs while the dialog is open.
            var timer = new Timer { Interval = 100 };
            // ToList takes a snapshot, since answering can close forms and change OpenForms. Every
            // tick answers every modal form again, so an answer may run more than once on the same
            // form before it closes.
            timer.Tick += (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) answer(f); };
            timer.Start();
            // Stopped in finally, so no later tick can answer another test's dialogs.
            try { action(); } finally { timer.Stop(); timer.Dispose(); }
        }

        [Fact] // C1, C2, C3: an option ticked and saved is in @CT_WMS_OCCT and ticked on reopening; one closed without Save is not
        public void Form_saves_option_and_loads_it_on_reopen()
        {
            var conn = TestDatabase.OpenConnection();
            // Removes both options, so the row count and the null check below start clean.
            TestDatabase.Execute("DELETE FROM \"@CT_WMS_OCCT\" WHERE \"Code\" IN ('GRPOForceManualQty', 'StockTransferForceManualQty')");
            using (var form = new frmMain(conn))
            {
                Control<CheckBox>(form, "chbStockTransferForceManualQty").Checked = true;
                // Closed without Save, so this tick must not be stored.
                form.Close();
            }
            // The baseline for checking that Save adds exactly one row.
            var rows = TestDatabase.Scalar("SELECT COUNT(*) FROM \"@CT_WMS_OCCT\"");
            using (var form = new frmMain(conn))
            {
                Assert.False(Control<CheckBox>(form, "chbStockTransferForceManualQty").Checked);
                Control<CheckBox>(form, "chbGRPOForceManualQty").Checked = true;
                // Confirmation dialogs are answered OK. The loop pumps messages until the queue of
                // settings to save is empty, meaning the write is done.
                WithDialogs(() => { Invoke(form, "btnSave_Click"); while (frmMain.SettingsToSave.Count > 0) Application.DoEvents(); }, f => f.DialogResult = DialogResult.OK);
            }
            Assert.Equal("True", TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'GRPOForceManualQty'"));
            // The edit closed without Save is not written by the later Save, and neither are the values the form loaded.
            Assert.Null(TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'StockTransferForceManualQty'"));
            Assert.Equal((long)rows + 1, TestDatabase.Scalar("SELECT COUNT(*) FROM \"@CT_WMS_OCCT\""));
            using (var form = new frmMain(conn))
                Assert.True(Control<CheckBox>(form, "chbGRPOForceManualQty").Checked);
        }

        [Fact] // C4: the project picker lists the company's projects and puts the chosen code in the box
        public void Project_picker_lists_projects()
        {
            // ON CONFLICT DO NOTHING lets a rerun insert the same projects without failing.
            TestDatabase.Execute("INSERT INTO \"OPRJ\" (\"PrjCode\", \"PrjName\") VALUES ('FW-P1', 'Project one'), ('FW-P2', 'Project two') ON CONFLICT DO NOTHING");
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                string[] listed = null;
                // The answer records every listed code, selects FW-P2 and presses OK. If no dialog
                // opens, listed stays null and the Contains check fails.
                WithDialogs(() => Invoke(form, "btnGRPODefaultProject_Click"), f =>
                {
                    var lv = f.Controls.OfType<ListView>().Single();
                    listed = lv.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                    lv.Items.Cast<ListViewItem>().Single(i => i.Text == "FW-P2").Selected = true;
                    f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                });
                Assert.Contains("FW-P1", listed);
                Assert.Equal("FW-P2", Control<TextBox>(form, "tbxGRPODefaultProject").Text);
            }
        }

        [Fact] // C12: an SQL hook is written to @CT_WMS_OCCT when its editor is saved
        public void Sql_hook_is_saved()
        {
            using (var form = new frmMain(TestDatabase.OpenConnection()))
                WithDialogs(() => Invoke(form, "btnCommonBlockManualChangeQuantity_Click"), f =>
                {
                    // The editor's controls are found by Name, not by position.
                    f.Controls.OfType<TextBox>().Single(t => t.Name == "tbxQuery").Text = "SELECT 'True'";
                    f.Controls.OfType<Button>().Single(b => b.Name == "btnSave").PerformClick();
                });
            Assert.Equal("SELECT 'True'", TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'CommonBlockManualChangeQuantitySQL'"));
        }

        [Fact] // C10, C11: the label-server and weight-service tests fail when nothing answers at the address set
        public void Connection_tests_fail_when_nothing_answers()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once, so nothing
            // answers there.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            int free = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                Control<TextBox>(form, "tbxCommonWebAdressCTLabel").Text = "http://127.0.0.1:" + free + "/";
                // The label-server test returns false instead of throwing.
                Assert.False((bool)typeof(frmMain).GetMethod("TestConnectCTLabel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null));
                bool connected;
                // The weight-service connect may throw instead of returning. Through reflection
                // that exception arrives as TargetInvocationException and counts as not connected.
                try { connected = (bool)typeof(frmMain).GetMethod("ConnectCTWeightService", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { "127.0.0.1:" + free }); }
                catch (TargetInvocationException) { connected = false; }
                Assert.False(connected);
            }
        }

        /// <summary>
        /// Sets each option, then saves them all with one SaveConfig and returns the same
        /// connection. The options stay stored for later tests.
        /// </summary>
        private static WMSConnection WithOptions(params (string Key, string Value)[] options)
        {
            var conn = TestDatabase.OpenConnection();
            foreach (var o in options) conn.SetConfig(o.Key, o.Value);
            conn.SaveConfig();
            return conn;
        }

        [Fact] // C21: a custom query switched on decides which scanned values pass (its Code column, @ScannerValue filled); switched off, all pass
        public void Custom_query_checks_scanned_value()
        {
            // The SQL returns the scanned value as Code only when it starts with SU and the item
            // code matches 'I''1'. The item code's quote checks that @ItemCode is filled in
            // correctly.
            var conn = WithOptions(("ManagerCustomQueryEnabled", "True"), (CustomQueryConfigReader.Key(TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, "Use"), "True"),
                (CustomQueryConfigReader.Key(TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, "SQL"), "SELECT '@ScannerValue' AS \"Code\" WHERE '@ScannerValue' LIKE 'SU%' AND '@ItemCode' = 'I''1'"));
            var item = new BusinessItem();
            item["ItemCode"] = "I'1";
            // SU1 matches 'SU%', so the query returns a Code and the value passes.
            Assert.True(CustomQueryManager.Manager.ValidScannerValue("SU1", conn, null, TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, item));
            // X1 does not match, so the query returns no row and the value is refused.
            Assert.False(CustomQueryManager.Manager.ValidScannerValue("X1", conn, null, TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, item));
            // No query is switched on for Return with AddRecord, so any value passes.
            Assert.True(CustomQueryManager.Manager.ValidScannerValue("X1", conn, null, TransactionWMS.Return, QueryTypeEnum.AddRecord, item));
        }

        [Fact] // C22: a check-point validation whose result differs from the compare value stops the transaction with the query's message
        public void Check_point_validation_stops_with_message()
        {
            var conn = WithOptions(("ManagerCheckPointValidationEnabled", "True"));
            var config = CheckPointValidationConfigReader.Manager;
            config.SetStatusUseValidation(conn, TransactionWMS.GoodsIssue, CheckPointTypeEnum.OnLine, true);
            config.SetValueCompare(conn, TransactionWMS.GoodsIssue, CheckPointTypeEnum.OnLine, "OK");
            // The first column is compared with "OK" and the second is the message used when they
            // differ.
            config.SetValueSQL(conn, TransactionWMS.GoodsIssue, CheckPointTypeEnum.OnLine, "SELECT CASE WHEN @Quantity > 5 THEN 'NO' ELSE 'OK' END, 'Too many'");
            config.Save(conn);
            var line = new SubBusinessItemContainer();
            line["Quantity"] = 3;
            // Quantity 3 is not more than 5, so the query gives OK, which equals the compare
            // value, and nothing is thrown.
            CheckPointValidationManager.Manager.ExecuteValidation(conn, null, TransactionWMS.GoodsIssue, CheckPointTypeEnum.OnLine, null, null, line);
            line["Quantity"] = 7;
            // Quantity 7 is more than 5, so the query gives NO and the query's own message is
            // thrown.
            Assert.Equal("Too many", Assert.Throws<Exception>(() => CheckPointValidationManager.Manager.ExecuteValidation(conn, null, TransactionWMS.GoodsIssue, CheckPointTypeEnum.OnLine, null, null, line)).Message);
        }

        [Fact] // C18: with the batch queue manager on for a transaction, a batch other than the first received asks first
        public void Batch_queue_asks_for_a_later_batch()
        {
            // Two batches of FW-BQ1, OLD received before NEW, with 1 of each in FW-BQW.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"") VALUES ('FW-BQ1'); INSERT INTO ""OWHS"" (""WhsCode"") VALUES ('FW-BQW');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (9870101, 'FW-BQ1', 1, 'OLD', '2026-01-01'), (9870102, 'FW-BQ1', 2, 'NEW', '2026-02-01');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('FW-BQ1', 1, 'FW-BQW', 9870101, 1), ('FW-BQ1', 2, 'FW-BQW', 9870102, 1)");
            var conn = WithOptions(("ManagerBatchQueueManagerEnable", "True"));
            // The queue manager is enabled for GoodsIssue only.
            var model = new BatchManagerModel(conn) { ListEnableTransaction = { "GoodsIssue" } };
            model.Save();
            // OLD is the first received, so no message is raised.
            Assert.False(BatchManager.Manager.CheckBatchQueue(conn, null, null, TransactionWMS.GoodsIssue, "FW-BQ1", "OLD", false, "FW-BQW").StatusReturnMessage);
            // NEW is a later batch, so the check asks first.
            Assert.True(BatchManager.Manager.CheckBatchQueue(conn, null, null, TransactionWMS.GoodsIssue, "FW-BQ1", "NEW", false, "FW-BQW").StatusReturnMessage);
            // The same scan with the flag argument set raises no message.
            Assert.False(BatchManager.Manager.CheckBatchQueue(conn, null, null, TransactionWMS.GoodsIssue, "FW-BQ1", "NEW", true, "FW-BQW").StatusReturnMessage);
            // PickList is not in the enabled list, so no message is raised.
            Assert.False(BatchManager.Manager.CheckBatchQueue(conn, null, null, TransactionWMS.PickList, "FW-BQ1", "NEW", false, "FW-BQW").StatusReturnMessage);
        }

        /// <summary>
        /// Like Invoke, but for the handler of any form type.
        /// </summary>
        private static void Click(Form form, string handler) =>
            form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });

        [Fact] // C15: the UDF manager lists the table's user fields; those chosen make the transaction show its UDF button
        public void Udf_manager_choice_shows_the_udf_button()
        {
            // The field is stored without a prefix, and the manager lists it as U_FWC15Field.
            TestDatabase.Execute("INSERT INTO \"CUFD\" (\"TableID\", \"FieldID\", \"AliasID\", \"Descr\") VALUES ('OIGE', 9870015, 'FWC15Field', 'C15 field')");
            var conn = WithOptions(("UDFEnableUDFManager", "True"));
            // Before any field is chosen, GoodsIssue shows no UDF button.
            Assert.False(UDFConfigReader.ShowUDFButton(conn, UDFConfigReader.ConfigTransactionType.GoodsIssue));
            using (var form = new CustomCofiguration.Forms.UDFManagerForm("GoodsIssue", "GoodsIssue", conn))
            {
                var list = form.Controls.OfType<CheckedListBox>().Single();
                // The list items are KeyValuePairs, so the key is searched for. If it is missing,
                // the index is −1 and SetItemChecked throws.
                list.SetItemChecked(list.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(i => i.Key == "U_FWC15Field"), true);
                Click(form, "btnSave_Click");
            }
            // A new connection reads the saved choice.
            Assert.True(UDFConfigReader.ShowUDFButton(TestDatabase.OpenConnection(), UDFConfigReader.ConfigTransactionType.GoodsIssue));
        }

        [Fact] // C20: the packaging rules grid replaces the stored rules (values as parameters)
        public void Packaging_rules_are_saved()
        {
            using (var form = new CustomCofiguration.PackagingSettings.PackagingRulesForm(TestDatabase.OpenConnection()))
            {
                var grid = form.Controls.OfType<DataGridView>().Single();
                // The card code holds a quote to check that values are sent as parameters. The
                // five cells follow the grid's column order.
                grid.Rows.Add("FW-C'20", "", "I20", "BOX", "L1");
                // The save message is simply closed.
                WithDialogs(() => Click(form, "btnSave_Click"), f => f.Close());
            }
            // The doubled quote in this literal matches the stored FW-C'20.
            Assert.Equal("BOX", TestDatabase.Scalar("SELECT \"U_PackId\" FROM \"@CT_WMS_OPCR\" WHERE \"U_CardCode\" = 'FW-C''20'"));
        }

        [Fact] // C13: the transactions ticked in the semaphore list are saved ';'-joined under ManagerSemaphorTransactions
        public void Semaphore_transactions_are_saved()
        {
            using (var form = new frmMain(TestDatabase.OpenConnection()))
                WithDialogs(() => Invoke(form, "btnManagerSemaphorLoad_Click"), f =>
                {
                    // A dialog with no grid, the save message, is just closed.
                    var grid = f.Controls.OfType<DataGridView>().SingleOrDefault();
                    if (grid == null) { f.Close(); return; }
                    foreach (DataGridViewRow row in grid.Rows)
                        row.Cells["colDisplay"].Value = row.Cells["colName"].Value.ToString() == "Delivery" || row.Cells["colName"].Value.ToString() == "PickList";
                    f.Controls.OfType<Button>().Single(b => b.Name == "btnOK").PerformClick();
                });
            // The saved value joins the ticked names with ';' in grid order.
            Assert.Equal("Delivery;PickList", TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'ManagerSemaphorTransactions'"));
        }

        /// Answers a list picker: ticks (or selects) the wanted codes, adds every listed code to listed, presses OK.
        private static Action<Form> Pick(List<string> listed, params string[] wanted) => f =>
        {
            var lv = f.Controls.OfType<ListView>().Single();
            listed.AddRange(lv.Items.Cast<ListViewItem>().Select(i => i.Text));
            // Both Checked and Selected are set, so the same answer works for check lists and
            // plain selection lists.
            foreach (var i in lv.Items.Cast<ListViewItem>().Where(i => wanted.Contains(i.Text))) i.Checked = i.Selected = true;
            f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        };

        /// Answers a column picker by ticking Display on the named columns; any other dialog (the save message) is closed.
        private static Action<Form> Tick(params string[] names) => f =>
        {
            // Returns after closing, so the grid lookup never runs on a message box.
            if (!(f is ColumnSelectionForm)) { f.Close(); return; }
            foreach (DataGridViewRow row in f.Controls.OfType<DataGridView>().Single().Rows)
                if (names.Contains((string)row.Cells["colName"].Value)) row.Cells["colDisplay"].Value = true;
            f.Controls.OfType<Button>().Single(b => b.Name == "btnOK").PerformClick();
        };

        /// Answers an SQL editor with sql and Save; any other dialog (the save message) is closed.
        private static void Sql(Form f, string sql)
        {
            // Any other dialog is closed, so one answer serves both the editor and the message
            // that follows its save.
            if (!(f is QuerySQLForm)) { f.Close(); return; }
            f.Controls.OfType<TextBox>().Single(t => t.Name == "tbxQuery").Text = sql;
            f.Controls.OfType<Button>().Single(b => b.Name == "btnSave").PerformClick();
        }

        /// <summary>
        /// Passes the button as sender. One handler serves two buttons in the extra-field test, and
        /// the sender decides which setting is edited.
        /// </summary>
        private static void Press(frmMain form, string handler, string button) =>
            typeof(frmMain).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { Control<Button>(form, button), EventArgs.Empty });

        [Fact] // C5, C6, C7: the partner picker lists valid partners only and gives the ticked codes ';'-joined; the warehouse and dispatch-control field pickers fill their boxes
        public void Pickers_fill_partners_warehouses_and_scan_field()
        {
            // FW-BP3 has validFor 'N', so the partner picker must leave it out.
            TestDatabase.Execute(@"INSERT INTO ""OCRD"" (""CardCode"", ""validFor"") VALUES ('FW-BP1', 'Y'), ('FW-BP2', 'Y'), ('FW-BP3', 'N');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('FW-W6', 'C6');
                INSERT INTO ""CUFD"" (""TableID"", ""FieldID"", ""AliasID"", ""Descr"") VALUES ('@CT_WMS_OVDA', 9870007, 'FWC7Field', 'C7 field')");
            // listed gathers the codes shown by all three pickers.
            var listed = new List<string>();
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                WithDialogs(() => Invoke(form, "btnCommonVerifyPartNubersBPs_Click"), Pick(listed, "FW-BP1", "FW-BP2"));
                Assert.Equal("FW-BP1;FW-BP2", Control<TextBox>(form, "tbxCommonVarifyPartnumberBPs").Text);
                Assert.DoesNotContain("FW-BP3", listed);
                // The warehouse picker fills its box with the single chosen code.
                WithDialogs(() => Invoke(form, "btnSUFIFOAuthorizationOnlyWhs_Click"), Pick(listed, "FW-W6"));
                Assert.Equal("FW-W6", Control<TextBox>(form, "tbxSUFIFOAuthorizationOnlyWhs").Text);
                WithDialogs(() => Invoke(form, "btnDispatchControlExtraVieldOfScan_Click"), Pick(listed, "FWC7Field"));
                // This picker gives the field name without the U_ prefix.
                Assert.Equal("FWC7Field", Control<TextBox>(form, "tbxDispatchControlExtraVieldOfScan").Text);
            }
        }

        [Fact] // C8, C9: the SU user fields are offered as required fields on pick receipt and as the field a barcode key fills ("key,field")
        public void Su_field_pickers_fill_their_settings()
        {
            // An SU table user field that both pickers below should offer.
            TestDatabase.Execute("INSERT INTO \"CUFD\" (\"TableID\", \"FieldID\", \"AliasID\", \"Descr\") VALUES ('@CT_WMS_OSTU', 9870008, 'FWC8Field', 'C8 field')");
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                WithDialogs(() => Invoke(form, "btnPfPickReceiptSURequiredFields_Click"), Tick("U_FWC8Field"));
                // Unlike the dispatch-control picker, this one keeps the U_ prefix.
                Assert.Equal("U_FWC8Field", Control<TextBox>(form, "tbxPFSURequiredFields").Text);
                WithDialogs(() => Invoke(form, "btnSUBarCodeExtraFieldScanSUInfo_Click"), f =>
                {
                    f.Controls.OfType<ComboBox>().Single(c => c.Name == "cmbIdentifier").Text = "10";
                    f.Controls.OfType<ComboBox>().Single(c => c.Name == "cmbField").SelectedValue = "U_FWC8Field";
                    f.Controls.OfType<Button>().Single(b => b.Name == "btnOK").PerformClick();
                });
                // The identifier and the field are saved as "key,field".
                Assert.Equal("10,U_FWC8Field", Control<TextBox>(form, "tbxSUBarCodeExtraFieldScanSUInfo").Text);
            }
        }

        [Fact] // C14: the ERP line fields ticked for a document type are saved at once under SAPLineFields-{document}; the switch is saved and read back
        public void Line_fields_are_saved_per_document()
        {
            var conn = TestDatabase.OpenConnection();
            // Removes the switch, so the later read shows that this Save wrote it.
            TestDatabase.Execute("DELETE FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'ManagerEnableAdditionalSapLineFields'");
            using (var form = new frmMain(conn))
            {
                Control<ComboBox>(form, "cmbManagerSapLineFields").SelectedValue = "ORPD";
                // Ticks FreeText and ProjectCode for ORPD. The save message is closed by Tick.
                WithDialogs(() => Invoke(form, "btnManagerSapLineFields_Click"), Tick("FreeText", "ProjectCode"));
                Control<CheckBox>(form, "chbManagerSapLineFields").Checked = true;
                WithDialogs(() => { Invoke(form, "btnSave_Click"); while (frmMain.SettingsToSave.Count > 0) Application.DoEvents(); }, f => f.DialogResult = DialogResult.OK);
            }
            Assert.Equal("FreeText;ProjectCode", TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'SAPLineFields-ORPD'"));
            // The service-side manager reads the switch as on.
            Assert.True(new SAPLineFieldsManager().Enabled(conn));
            using (var form = new frmMain(conn))
                Assert.True(Control<CheckBox>(form, "chbManagerSapLineFields").Checked);
        }

        [Fact] // C16, C23: the line extra-field, header-field and dimension SQL editors save where the service reads them
        public void Extra_field_header_and_dimension_sql_are_saved()
        {
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                // The combo's click handler runs first, as a user's click would, before a
                // transaction is chosen.
                Invoke(form, "cmbManagerExtraFieldSQLInMainListItemOnTransaction_Click");
                Control<ComboBox>(form, "cmbManagerExtraFieldSQLInMainListItemOnTransaction").SelectedValue = "DispatchSingle";
                // With the second button as sender, the query is kept as slot 2 of DispatchSingle.
                WithDialogs(() => Press(form, "btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click", "btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo"), f => Sql(f, "SELECT 'C16'"));
                Invoke(form, "chbManagerHeaderAdditionalFields_Click");
                Control<ComboBox>(form, "cmbManagerHeaderAdditionalFields").SelectedValue = "Return";
                // The same handler with the header button as sender stores slot 3 of Return.
                WithDialogs(() => Press(form, "btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click", "btnManagerHeaderAddtionalFields"), f => Sql(f, "SELECT 'H16'"));
                Control<ComboBox>(form, "cmbManagerEnableDimensionsSQL").SelectedValue = TransactionWMS.Pick;
                bool opened = false;
                // The first tick clicks Dimension2 through BeginInvoke, so the click, which opens
                // the SQL editor, runs after this tick returns. opened stops later ticks from
                // clicking again, and OK closes the dimensions form only once no editor is open.
                WithDialogs(() => Invoke(form, "btnManagerEnableDimensionsSQLLoad_Click"), f =>
                {
                    if (!(f is DimensionsForm)) Sql(f, "SELECT 'D23'");
                    else if (!opened) { opened = true; var b = (Button)f.Controls.Find("Dimension2", true).Single(); f.BeginInvoke((Action)b.PerformClick); }
                    else if (!Application.OpenForms.OfType<QuerySQLForm>().Any()) f.DialogResult = DialogResult.OK;
                });
            }
            var conn = TestDatabase.OpenConnection();
            // Each service-side reader returns the SQL its editor saved.
            Assert.Equal("SELECT 'C16'", ExtraFieldConfigReader.Manager.GetSQLQueryForTransaction(conn, TransactionWMS.DispatchSingle, 2));
            Assert.Equal("SELECT 'H16'", ExtraFieldConfigReader.Manager.GetSQLQueryForTransaction(conn, TransactionWMS.Return, 3));
            Assert.Equal("SELECT 'D23'", DimensionsManager.Manager.GetSQLValue(conn, TransactionWMS.Pick, DimensionsTypeEnum.Dimension2));
        }

        [Fact] // C17: a workflow template chosen for a user is saved under TemplateWorkflowUser-{user}
        public void Workflow_template_is_set_for_user()
        {
            // The template folder must exist for the picker to list FW-C17.
            Directory.CreateDirectory(Path.Combine(WorkflowTemplateManager.Manager.TemplatesFolder, "FW-C17"));
            TestDatabase.Execute("INSERT INTO \"OUSR\" (\"USERID\", \"USER_CODE\") VALUES (9870017, 'fw-c17')");
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                // Runs once before a user is chosen, then again below with fw-c17 selected, when
                // the template picker is answered.
                Invoke(form, "btnManagerWorkflowManagerSetTemplateForUser_Click");
                Control<ComboBox>(form, "cmbManagerWorkflowManagerUsers").SelectedItem = "fw-c17";
                WithDialogs(() => Invoke(form, "btnManagerWorkflowManagerSetTemplateForUser_Click"), f =>
                {
                    // Other dialogs are closed, so only the template picker is answered.
                    if (!(f is SelectTemplateForm)) { f.Close(); return; }
                    f.Controls.OfType<ListBox>().Single().SelectedItem = "FW-C17";
                    f.Controls.OfType<Button>().Single(b => b.Name == "btnOK").PerformClick();
                });
            }
            Assert.Equal("FW-C17", TestDatabase.Scalar("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'TemplateWorkflowUser-fw-c17'"));
        }

        [Fact] // C19: a workflow step setting chosen for a transaction is saved as its option's number and read by the service
        public void Workflow_step_setting_is_saved()
        {
            using (var form = new frmMain(TestDatabase.OpenConnection()))
            {
                Invoke(form, "cmbManagerWorkflowStepSettingsTransaction_Click");
                Control<ComboBox>(form, "cmbManagerWorkflowStepSettingsTransaction").SelectedValue = TransactionWMS.PickList;
                WithDialogs(() => Invoke(form, "btnManagerWorkflowStepSettingsLoad_Click"), f =>
                {
                    if (!(f is WorkflowStepSettingForm)) { f.Close(); return; }
                    ((ComboBox)f.Controls.Find("WorkflowStep_PickList_ShowBatchStatus", true).Single()).SelectedValue = (int)SwitchEnum.On;
                    ((Button)f.Controls.Find("btnSave", true).Single()).PerformClick();
                });
            }
            // The service reads the saved number as ShowBatchStatus on for PickList.
            Assert.True(WorkflowStepSettings.Manager.GetValueShowBatchStatus(TestDatabase.OpenConnection(), TransactionWMS.PickList));
        }

        [Fact] // C24: the batch copy field list shows the stored choice; another choice is queued for Save under the key the service reads
        public void Batch_copy_field_shows_stored_choice()
        {
            // The stored choice, 1, should appear when the form loads.
            using (var form = new frmMain(WithOptions(("ScanningGeneralScanningGeneralCopyFieldBatchToEnum", "1"))))
            {
                var cmb = Control<ComboBox>(form, "cmbScanningGeneralCopyFieldBatchToEnum");
                Invoke(form, "cmbScanningGeneralCopyFieldBatchToEnum_Click");
                // After the click handler, the combo shows the stored 1.
                Assert.Equal(1, cmb.SelectedValue);
                cmb.SelectedValue = 0;
                // The new choice is only queued, as the string "0" under the key the service
                // reads. It is not written to the database.
                Assert.Equal("0", frmMain.SettingsToSave["ScanningGeneralScanningGeneralCopyFieldBatchToEnum"]);
            }
            // The queue is static, so it is cleared here to keep a later Save from writing this
            // choice.
            frmMain.SettingsToSave.Clear();
        }
    }
}
