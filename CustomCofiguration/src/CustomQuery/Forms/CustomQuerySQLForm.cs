/*
 * A dialog for editing one custom SQL query and its list of filter parameters, with side panels
 * showing reference data from a CustomQueryModel. The constructor stores the model, connection and
 * view flag, builds the controls, then Init fills every panel from the model. In view-only mode
 * editing is disabled and the default query and filters are shown instead of the stored ones. Save
 * stages the query text and the ";"-joined filter list through CustomQueryConfigReader.Manager and
 * then writes them. Test fills the query's parameters with empty values and runs it on the
 * connection to report any SQL error.
 */
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Resources;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.SQL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CustomCofiguration.CustomQuery.Forms
{
    public class CustomQuerySQLForm : Form
    {
        IContainer components;
        Button btnSave;
        Button btnClean;
        Button btnCopyFromDefault;
        Button btnTestSQLQuery;
        Button btnCancel;
        RichTextBox tbxQuery;
        Panel pnlRequiredFields;
        Panel pnlBindFields;
        Panel pnlAvailableParameters;
        Panel pnlFilter;
        Panel pnlPossitionFields;
        Label lblRequiredFieldsTitle;
        Label lblAvailableFieldsTitle;
        Label lblFilterTitle;
        Label lblFieldsPositionTitle;
        Label lblBindFieldTitle;
        Label lblRequiredFieldContent;
        Label lblBindFieldContent;
        Label lblAvailableFieldsContent;
        ListBox lsBoxFilterParameters;
        TextBox tbxFilterParameter;
        Button btnFilterAddParameter;
        Button btnFilterRemoveParameter;
        Label lblFieldPositionLeft;
        Label lblFieldPositionRight;

        /// <summary>
        /// Source of all displayed data, and of the TransactionWMS, QueryTypeEnum and ResourceName
        /// keys that Save and Copy from default use to find the right entries.
        /// </summary>
        private CustomQueryModel _model { get; set; }
        /// <summary>
        /// Used to save the configuration, to build the test query with empty parameters, and to
        /// run that test.
        /// </summary>
        private WMSConnection _conn { get; set; }
        /// <summary>
        /// When true, LoadFormOnlyView disables every editing control and shows defaults.
        /// </summary>
        private bool _onlyView { get; set; }
        public CustomQuerySQLForm(CustomQueryModel model, WMSConnection conn, bool onlyView)
        {
            this._model = model;
            this._conn = conn;
            this._onlyView = onlyView;
            // The model and connection are assigned before Init, because Init reads them to fill
            // the controls.
            InitializeComponent();
            Init();
        }
        /// <summary>
        /// LoadFormOnlyView is called last, because it replaces the query text and filter list that
        /// the earlier loads set.
        /// </summary>
        void Init()
        {
            LoadDataToRequiredPanel();
            LoadDataToAvailablePanel();
            LoadDataToBindFied();
            LoadDataToTextSQL();
            LoadDataToFilterParameters(_model.FilterParameters);
            LoadDataToFieldPosition();

            if (_onlyView)
            {
                LoadFormOnlyView();
            }
        }
        void LoadDataToRequiredPanel()
        {
            StringBuilder result = new StringBuilder();
            // Each entry becomes one line of a quoted key, a dash and the value, so key Qty with
            // value Quantity shows as "Qty" - Quantity. An empty dictionary leaves the label
            // blank.
            foreach (KeyValuePair<string, string> keyPair in _model.RequiredFields)
            {
                result.AppendLine("\"" + keyPair.Key + "\" - " + keyPair.Value);
            }

            lblRequiredFieldContent.Text = result.ToString();
        }
        void LoadDataToAvailablePanel()
        {
            StringBuilder result = new StringBuilder();
            // Same layout as the required fields, but each line is indented by two spaces.
            foreach (KeyValuePair<string, string> keyPair in _model.AvailableParameters)
            {
                result.AppendLine("  \"" + keyPair.Key + "\" - " + keyPair.Value);
            }

            lblAvailableFieldsContent.Text = result.ToString();
        }
        void LoadDataToBindFied()
        {
            // The bind field is shown exactly as stored, with no quoting.
            lblBindFieldContent.Text = _model.BindField;
        }
        void LoadDataToTextSQL()
        {
            // The editor starts with the stored SQL, not the default resource query.
            tbxQuery.Text = _model.SQLValue;
        }
        /// <summary>
        /// The existing entries are cleared first, so calling this again replaces the list instead
        /// of appending. parameters must not be null.
        /// </summary>
        void LoadDataToFilterParameters(string[] parameters)
        {
            lsBoxFilterParameters.Items.Clear();

            foreach (string parameter in parameters)
            {
                lsBoxFilterParameters.Items.Add(parameter);
            }
        }
        void LoadDataToFieldPosition()
        {
            StringBuilder left = new StringBuilder();
            StringBuilder right = new StringBuilder();

            // Odd numbers go to the left column and even numbers to the right. With 5 fields, the
            // left shows Field1, Field3, Field5 and the right shows Field2, Field4. Zero gives two
            // empty labels.
            for (int i = 1; i <= _model.CountAvailableFields; i++)
            {
                if (i % 2 != 0)
                    left.AppendLine("Field" + i);
                else
                    right.AppendLine("Field" + i);
            }

            lblFieldPositionLeft.Text = left.ToString();
            lblFieldPositionRight.Text = right.ToString();

        }
        void LoadFormOnlyView()
        {
            // Only editing controls are disabled, so Cancel still closes the dialog.
            this.tbxQuery.Enabled = false;
            this.btnSave.Enabled = false;
            this.btnClean.Enabled = false;
            this.btnCopyFromDefault.Enabled = false;
            this.btnTestSQLQuery.Enabled = false;
            this.lsBoxFilterParameters.Enabled = false;
            this.tbxFilterParameter.Enabled = false;
            this.btnFilterAddParameter.Enabled = false;
            this.btnFilterRemoveParameter.Enabled = false;
            // Read-only mode then shows the default query and default filter parameters, replacing
            // the stored ones loaded by Init. This must run after the earlier loads, or they would
            // overwrite it.
            btnCopyFromDefault_Click(null, EventArgs.Empty);
        }
        #region Events
        /// <summary>
        /// Entries are keyed by the model's TransactionWMS and QueryTypeEnum, so only this query
        /// type's configuration changes.
        /// </summary>
        void btnSave_Click(object sender, EventArgs e)
        {
            CustomQueryConfigReader.Manager.SetValueSQL(_conn, _model.TransactionWMS, _model.QueryTypeEnum, tbxQuery.Text);
            // Both values are staged first, and the single Save call writes them together. btnSave
            // carries DialogResult.OK, so the dialog closes after this handler returns.
            CustomQueryConfigReader.Manager.SetFilterParameters(_conn, _model.TransactionWMS, _model.QueryTypeEnum, LsBoxFilterStringValue());
            CustomQueryConfigReader.Manager.Save(_conn);

            // The message is shown before the dialog closes, so the user must dismiss it first.
            MessageBox.Show("Save successfully");
        }
        void btnClean_Click(object sender, EventArgs e)
        {
            // Only the query text is cleared. The filter list and stored values stay as they are
            // until Save.
            tbxQuery.Text = "";
        }
        void btnCopyFromDefault_Click(object sender, EventArgs e)
        {
            // This overwrites unsaved edits without asking. Nothing is stored until Save.
            tbxQuery.Text = QueryResourceManager.GetResource(_model.ResourceName);
            // The default filters come from FilterParameters.Manager and replace the whole list,
            // through the Clear in LoadDataToFilterParameters.
            LoadDataToFilterParameters(FilterParameters.Manager.GetFilterParameters(_model.TransactionWMS, _model.QueryTypeEnum));
        }
        void btnTestSQLQuery_Click(object sender, EventArgs e)
        {
            // A query of only whitespace passes this check and is sent to the test run.
            if (String.IsNullOrEmpty(tbxQuery.Text))
            {
                MessageBox.Show("Error - Query cannot be empty");
                return;
            }

            string errorMessage = "";
            // Filling the parameters with empty values can leave a dangling "ORDER BY ," in the
            // query. That is rewritten before the test run so it does not fail on syntax alone.
            string query = ReplaceWrongSQLStatment(SQLTools.Manager.GetSQLQueryWithEmptyParameters(_conn, tbxQuery.Text));
            // TestExecuteQuery returns false and fills errorMessage when the run fails. Testing
            // never saves anything.
            if (!_conn.TestExecuteQuery(query, out errorMessage))
            {
                MessageBox.Show("Error - " + errorMessage);
                return;
            }
            MessageBox.Show("Sucessfully executed");
        }
        void btnFilterAddParameter_Click(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(tbxFilterParameter.Text))
            {
                // The entry is added as typed, without trimming or duplicate checks.
                lsBoxFilterParameters.Items.Add(tbxFilterParameter.Text);
                // The input box is cleared so the next entry can be typed. An empty box adds
                // nothing.
                tbxFilterParameter.Text = "";
            }
        }
        void btnFilterRemoveParameter_Click(object sender, EventArgs e)
        {
            // Items.Remove deletes the first equal string. With duplicate entries, that may not be
            // the row the user selected.
            lsBoxFilterParameters.Items.Remove(lsBoxFilterParameters.SelectedItem);
        }

        #endregion
        string LsBoxFilterStringValue()
        {
            List<string> result = new List<string>();
            // Items are read in list order and turned into strings, so the saved order matches
            // what the user sees.
            foreach (var item in lsBoxFilterParameters.Items)
            {
                result.Add(item.ToString());
            }

            // The entries are stored as one ";"-separated string. An empty list gives an empty
            // string.
            return String.Join(";", result);
        }
        string ReplaceWrongSQLStatment(string query)
        {
            // Only this exact spacing is matched. "ORDER BY  ," or a newline before the comma is
            // left unchanged.
            return query.Replace("ORDER BY ,", "ORDER BY");
        }
        /// <summary>
        /// The components container is disposed only when it was created. base.Dispose then
        /// releases the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the layout: the query editor on the left, five stacked information panels on the
        /// right, and the action buttons along the bottom. Save carries DialogResult.OK and Cancel
        /// carries DialogResult.Cancel, so either one closes the dialog when it is shown modally.
        /// SuspendLayout and ResumeLayout group the changes so layout runs once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSave = new System.Windows.Forms.Button();
            this.btnClean = new System.Windows.Forms.Button();
            this.btnCopyFromDefault = new System.Windows.Forms.Button();
            this.btnTestSQLQuery = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tbxQuery = new System.Windows.Forms.RichTextBox();
            this.pnlRequiredFields = new System.Windows.Forms.Panel();
            this.lblRequiredFieldContent = new System.Windows.Forms.Label();
            this.lblRequiredFieldsTitle = new System.Windows.Forms.Label();
            this.pnlBindFields = new System.Windows.Forms.Panel();
            this.lblBindFieldContent = new System.Windows.Forms.Label();
            this.lblBindFieldTitle = new System.Windows.Forms.Label();
            this.pnlAvailableParameters = new System.Windows.Forms.Panel();
            this.lblAvailableFieldsContent = new System.Windows.Forms.Label();
            this.lblAvailableFieldsTitle = new System.Windows.Forms.Label();
            this.pnlFilter = new System.Windows.Forms.Panel();
            this.lblFilterTitle = new System.Windows.Forms.Label();
            this.lsBoxFilterParameters = new System.Windows.Forms.ListBox();
            this.tbxFilterParameter = new System.Windows.Forms.TextBox();
            this.btnFilterAddParameter = new System.Windows.Forms.Button();
            this.btnFilterRemoveParameter = new System.Windows.Forms.Button();
            this.pnlPossitionFields = new System.Windows.Forms.Panel();
            this.lblFieldsPositionTitle = new System.Windows.Forms.Label();
            this.lblFieldPositionLeft = new System.Windows.Forms.Label();
            this.lblFieldPositionRight = new System.Windows.Forms.Label();
            this.pnlRequiredFields.SuspendLayout();
            this.pnlBindFields.SuspendLayout();
            this.pnlAvailableParameters.SuspendLayout();
            this.pnlFilter.SuspendLayout();
            this.pnlPossitionFields.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(12, 724);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(226, 70);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnClean
            // 
            this.btnClean.Location = new System.Drawing.Point(237, 724);
            this.btnClean.Name = "btnClean";
            this.btnClean.Size = new System.Drawing.Size(154, 70);
            this.btnClean.TabIndex = 5;
            this.btnClean.Text = "Clean";
            this.btnClean.UseVisualStyleBackColor = true;
            this.btnClean.Click += new System.EventHandler(this.btnClean_Click);
            // 
            // btnCopyFromDefault
            // 
            this.btnCopyFromDefault.Location = new System.Drawing.Point(390, 724);
            this.btnCopyFromDefault.Name = "btnCopyFromDefault";
            this.btnCopyFromDefault.Size = new System.Drawing.Size(144, 70);
            this.btnCopyFromDefault.TabIndex = 6;
            this.btnCopyFromDefault.Text = "Copy from default";
            this.btnCopyFromDefault.UseVisualStyleBackColor = true;
            this.btnCopyFromDefault.Click += new System.EventHandler(this.btnCopyFromDefault_Click);
            // 
            // btnTestSQLQuery
            // 
            this.btnTestSQLQuery.Location = new System.Drawing.Point(533, 724);
            this.btnTestSQLQuery.Name = "btnTestSQLQuery";
            this.btnTestSQLQuery.Size = new System.Drawing.Size(189, 70);
            this.btnTestSQLQuery.TabIndex = 7;
            this.btnTestSQLQuery.Text = "Test SQL Query";
            this.btnTestSQLQuery.UseVisualStyleBackColor = true;
            this.btnTestSQLQuery.Click += new System.EventHandler(this.btnTestSQLQuery_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(721, 724);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(193, 70);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // tbxQuery
            // 
            this.tbxQuery.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.tbxQuery.Location = new System.Drawing.Point(12, 15);
            this.tbxQuery.Name = "tbxQuery";
            this.tbxQuery.Size = new System.Drawing.Size(902, 703);
            this.tbxQuery.TabIndex = 9;
            this.tbxQuery.Text = "";
            // 
            // pnlRequiredFields
            // 
            this.pnlRequiredFields.BackColor = System.Drawing.Color.OrangeRed;
            this.pnlRequiredFields.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlRequiredFields.Controls.Add(this.lblRequiredFieldContent);
            this.pnlRequiredFields.Controls.Add(this.lblRequiredFieldsTitle);
            this.pnlRequiredFields.ForeColor = System.Drawing.Color.White;
            this.pnlRequiredFields.Location = new System.Drawing.Point(920, 13);
            this.pnlRequiredFields.Name = "pnlRequiredFields";
            this.pnlRequiredFields.Size = new System.Drawing.Size(556, 100);
            this.pnlRequiredFields.TabIndex = 10;
            // 
            // lblRequiredFieldContent
            // 
            this.lblRequiredFieldContent.AutoSize = true;
            this.lblRequiredFieldContent.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.lblRequiredFieldContent.Location = new System.Drawing.Point(5, 33);
            this.lblRequiredFieldContent.Name = "lblRequiredFieldContent";
            this.lblRequiredFieldContent.Size = new System.Drawing.Size(0, 17);
            this.lblRequiredFieldContent.TabIndex = 1;
            // 
            // lblRequiredFieldsTitle
            // 
            this.lblRequiredFieldsTitle.BackColor = System.Drawing.Color.Lavender;
            this.lblRequiredFieldsTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblRequiredFieldsTitle.Font = new System.Drawing.Font("Courier New", 14F, System.Drawing.FontStyle.Bold);
            this.lblRequiredFieldsTitle.ForeColor = System.Drawing.Color.Black;
            this.lblRequiredFieldsTitle.Location = new System.Drawing.Point(0, 0);
            this.lblRequiredFieldsTitle.Name = "lblRequiredFieldsTitle";
            this.lblRequiredFieldsTitle.Size = new System.Drawing.Size(555, 24);
            this.lblRequiredFieldsTitle.TabIndex = 0;
            this.lblRequiredFieldsTitle.Text = "Required Fields";
            // 
            // pnlBindFields
            // 
            this.pnlBindFields.BackColor = System.Drawing.Color.DarkGreen;
            this.pnlBindFields.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlBindFields.Controls.Add(this.lblBindFieldContent);
            this.pnlBindFields.Controls.Add(this.lblBindFieldTitle);
            this.pnlBindFields.ForeColor = System.Drawing.Color.White;
            this.pnlBindFields.Location = new System.Drawing.Point(920, 113);
            this.pnlBindFields.Name = "pnlBindFields";
            this.pnlBindFields.Size = new System.Drawing.Size(556, 57);
            this.pnlBindFields.TabIndex = 11;
            // 
            // lblBindFieldContent
            // 
            this.lblBindFieldContent.AutoSize = true;
            this.lblBindFieldContent.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.lblBindFieldContent.Location = new System.Drawing.Point(5, 30);
            this.lblBindFieldContent.Name = "lblBindFieldContent";
            this.lblBindFieldContent.Size = new System.Drawing.Size(0, 19);
            this.lblBindFieldContent.TabIndex = 1;
            // 
            // lblBindFieldTitle
            // 
            this.lblBindFieldTitle.BackColor = System.Drawing.Color.Lavender;
            this.lblBindFieldTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblBindFieldTitle.Font = new System.Drawing.Font("Courier New", 14F, System.Drawing.FontStyle.Bold);
            this.lblBindFieldTitle.ForeColor = System.Drawing.Color.Black;
            this.lblBindFieldTitle.Location = new System.Drawing.Point(0, 0);
            this.lblBindFieldTitle.Name = "lblBindFieldTitle";
            this.lblBindFieldTitle.Size = new System.Drawing.Size(555, 24);
            this.lblBindFieldTitle.TabIndex = 0;
            this.lblBindFieldTitle.Text = "Bind Field";
            // 
            // pnlAvailableParameters
            // 
            this.pnlAvailableParameters.BackColor = System.Drawing.Color.DodgerBlue;
            this.pnlAvailableParameters.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlAvailableParameters.Controls.Add(this.lblAvailableFieldsContent);
            this.pnlAvailableParameters.Controls.Add(this.lblAvailableFieldsTitle);
            this.pnlAvailableParameters.ForeColor = System.Drawing.Color.White;
            this.pnlAvailableParameters.Location = new System.Drawing.Point(920, 170);
            this.pnlAvailableParameters.Name = "pnlAvailableParameters";
            this.pnlAvailableParameters.Size = new System.Drawing.Size(556, 329);
            this.pnlAvailableParameters.TabIndex = 12;
            // 
            // lblAvailableFieldsContent
            // 
            this.lblAvailableFieldsContent.AutoSize = true;
            this.lblAvailableFieldsContent.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.lblAvailableFieldsContent.Location = new System.Drawing.Point(5, 33);
            this.lblAvailableFieldsContent.Name = "lblAvailableFieldsContent";
            this.lblAvailableFieldsContent.Size = new System.Drawing.Size(0, 17);
            this.lblAvailableFieldsContent.TabIndex = 1;
            // 
            // lblAvailableFieldsTitle
            // 
            this.lblAvailableFieldsTitle.BackColor = System.Drawing.Color.Lavender;
            this.lblAvailableFieldsTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblAvailableFieldsTitle.Font = new System.Drawing.Font("Courier New", 14F, System.Drawing.FontStyle.Bold);
            this.lblAvailableFieldsTitle.ForeColor = System.Drawing.Color.Black;
            this.lblAvailableFieldsTitle.Location = new System.Drawing.Point(0, 0);
            this.lblAvailableFieldsTitle.Name = "lblAvailableFieldsTitle";
            this.lblAvailableFieldsTitle.Size = new System.Drawing.Size(555, 24);
            this.lblAvailableFieldsTitle.TabIndex = 0;
            this.lblAvailableFieldsTitle.Text = "Available parameters";
            // 
            // pnlFilter
            // 
            this.pnlFilter.BackColor = System.Drawing.Color.Yellow;
            this.pnlFilter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlFilter.Controls.Add(this.lblFilterTitle);
            this.pnlFilter.Controls.Add(this.lsBoxFilterParameters);
            this.pnlFilter.Controls.Add(this.tbxFilterParameter);
            this.pnlFilter.Controls.Add(this.btnFilterAddParameter);
            this.pnlFilter.Controls.Add(this.btnFilterRemoveParameter);
            this.pnlFilter.Location = new System.Drawing.Point(920, 499);
            this.pnlFilter.Name = "pnlFilter";
            this.pnlFilter.Size = new System.Drawing.Size(556, 143);
            this.pnlFilter.TabIndex = 13;
            // 
            // lblFilterTitle
            // 
            this.lblFilterTitle.BackColor = System.Drawing.Color.Lavender;
            this.lblFilterTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblFilterTitle.Font = new System.Drawing.Font("Courier New", 14F, System.Drawing.FontStyle.Bold);
            this.lblFilterTitle.ForeColor = System.Drawing.Color.Black;
            this.lblFilterTitle.Location = new System.Drawing.Point(0, 0);
            this.lblFilterTitle.Name = "lblFilterTitle";
            this.lblFilterTitle.Size = new System.Drawing.Size(555, 24);
            this.lblFilterTitle.TabIndex = 0;
            this.lblFilterTitle.Text = "Filter parameters";
            // 
            // lsBoxFilterParameters
            // 
            this.lsBoxFilterParameters.BackColor = System.Drawing.Color.Azure;
            this.lsBoxFilterParameters.Font = new System.Drawing.Font("Arial", 12F);
            this.lsBoxFilterParameters.FormattingEnabled = true;
            this.lsBoxFilterParameters.ItemHeight = 18;
            this.lsBoxFilterParameters.Location = new System.Drawing.Point(0, 24);
            this.lsBoxFilterParameters.Name = "lsBoxFilterParameters";
            this.lsBoxFilterParameters.ScrollAlwaysVisible = true;
            this.lsBoxFilterParameters.Size = new System.Drawing.Size(300, 112);
            this.lsBoxFilterParameters.TabIndex = 1;
            // 
            // tbxFilterParameter
            // 
            this.tbxFilterParameter.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold);
            this.tbxFilterParameter.Location = new System.Drawing.Point(310, 34);
            this.tbxFilterParameter.Name = "tbxFilterParameter";
            this.tbxFilterParameter.Size = new System.Drawing.Size(235, 26);
            this.tbxFilterParameter.TabIndex = 2;
            // 
            // btnFilterAddParameter
            // 
            this.btnFilterAddParameter.Location = new System.Drawing.Point(310, 70);
            this.btnFilterAddParameter.Name = "btnFilterAddParameter";
            this.btnFilterAddParameter.Size = new System.Drawing.Size(235, 30);
            this.btnFilterAddParameter.TabIndex = 5;
            this.btnFilterAddParameter.Text = "Add parameter";
            this.btnFilterAddParameter.UseVisualStyleBackColor = true;
            this.btnFilterAddParameter.Click += new System.EventHandler(this.btnFilterAddParameter_Click);
            // 
            // btnFilterRemoveParameter
            // 
            this.btnFilterRemoveParameter.Location = new System.Drawing.Point(310, 105);
            this.btnFilterRemoveParameter.Name = "btnFilterRemoveParameter";
            this.btnFilterRemoveParameter.Size = new System.Drawing.Size(235, 30);
            this.btnFilterRemoveParameter.TabIndex = 5;
            this.btnFilterRemoveParameter.Text = "Remove parameter";
            this.btnFilterRemoveParameter.UseVisualStyleBackColor = true;
            this.btnFilterRemoveParameter.Click += new System.EventHandler(this.btnFilterRemoveParameter_Click);
            // 
            // pnlPossitionFields
            // 
            this.pnlPossitionFields.BackColor = System.Drawing.Color.Gray;
            this.pnlPossitionFields.Controls.Add(this.lblFieldsPositionTitle);
            this.pnlPossitionFields.Controls.Add(this.lblFieldPositionLeft);
            this.pnlPossitionFields.Controls.Add(this.lblFieldPositionRight);
            this.pnlPossitionFields.Location = new System.Drawing.Point(920, 644);
            this.pnlPossitionFields.Name = "pnlPossitionFields";
            this.pnlPossitionFields.Size = new System.Drawing.Size(556, 150);
            this.pnlPossitionFields.TabIndex = 14;
            // 
            // lblFieldsPositionTitle
            // 
            this.lblFieldsPositionTitle.BackColor = System.Drawing.Color.Lavender;
            this.lblFieldsPositionTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblFieldsPositionTitle.Font = new System.Drawing.Font("Courier New", 14F, System.Drawing.FontStyle.Bold);
            this.lblFieldsPositionTitle.ForeColor = System.Drawing.Color.Black;
            this.lblFieldsPositionTitle.Location = new System.Drawing.Point(0, 0);
            this.lblFieldsPositionTitle.Name = "lblFieldsPositionTitle";
            this.lblFieldsPositionTitle.Size = new System.Drawing.Size(555, 24);
            this.lblFieldsPositionTitle.TabIndex = 0;
            this.lblFieldsPositionTitle.Text = "Fields position";
            // 
            // lblFieldPositionLeft
            // 
            this.lblFieldPositionLeft.AutoSize = true;
            this.lblFieldPositionLeft.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblFieldPositionLeft.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblFieldPositionLeft.ForeColor = System.Drawing.Color.White;
            this.lblFieldPositionLeft.Location = new System.Drawing.Point(10, 33);
            this.lblFieldPositionLeft.Name = "lblFieldPositionLeft";
            this.lblFieldPositionLeft.Size = new System.Drawing.Size(2, 26);
            this.lblFieldPositionLeft.TabIndex = 1;
            // 
            // lblFieldPositionRight
            // 
            this.lblFieldPositionRight.AutoSize = true;
            this.lblFieldPositionRight.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblFieldPositionRight.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblFieldPositionRight.ForeColor = System.Drawing.Color.White;
            this.lblFieldPositionRight.Location = new System.Drawing.Point(450, 33);
            this.lblFieldPositionRight.Name = "lblFieldPositionRight";
            this.lblFieldPositionRight.Size = new System.Drawing.Size(2, 26);
            this.lblFieldPositionRight.TabIndex = 1;
            this.lblFieldPositionRight.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // CustomQuerySQLForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1488, 800);
            this.Controls.Add(this.pnlPossitionFields);
            this.Controls.Add(this.pnlFilter);
            this.Controls.Add(this.pnlAvailableParameters);
            this.Controls.Add(this.pnlBindFields);
            this.Controls.Add(this.pnlRequiredFields);
            this.Controls.Add(this.tbxQuery);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnTestSQLQuery);
            this.Controls.Add(this.btnCopyFromDefault);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnClean);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "CustomQuerySQLForm";
            this.ShowIcon = false;
            this.Text = "Custom Query SQL Form";
            this.pnlRequiredFields.ResumeLayout(false);
            this.pnlRequiredFields.PerformLayout();
            this.pnlBindFields.ResumeLayout(false);
            this.pnlBindFields.PerformLayout();
            this.pnlAvailableParameters.ResumeLayout(false);
            this.pnlAvailableParameters.PerformLayout();
            this.pnlFilter.ResumeLayout(false);
            this.pnlFilter.PerformLayout();
            this.pnlPossitionFields.ResumeLayout(false);
            this.pnlPossitionFields.PerformLayout();
            this.ResumeLayout(false);

        }
    }

}
