using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CylaLia.Connection;
using CustomCofiguration.Forms.DataStructures;

namespace CustomCofiguration.Forms
{
    /// <summary>Grid of columns (name, description) where the user ticks which are displayed and which are searched.</summary>
    public class ColumnSelectionForm : Form
    {
        private DataGridView dgvColumns;
        private Button btnOK;
        private Button btnCancel;

        public bool ShowSearch { get; set; } = true;
        public bool ShowDisplay { get; set; } = true;
        public bool ShowNameColumn { get; set; } = true;
        public bool ShowDescColumn { get; set; } = true;
        public List<ColumnSelectionData> DefaultColumns { get; } = new List<ColumnSelectionData>();
        public List<ColumnSelectionData> ColumnsUDFNoShow { get; } = new List<ColumnSelectionData>();
        public WMSConnection Connection { get; set; }
        public string TableName { get; set; }
        public string OverwriteSearchNameCol { get; set; }
        public List<ColumnSelectionData> DataColumns { get; } = new List<ColumnSelectionData>();
        public IEnumerable<string> DisplayFields => DataColumns.Where(c => c.Display).Select(c => c.Name);
        public IEnumerable<string> SearchFields => DataColumns.Where(c => c.Search).Select(c => c.Name);

        public ColumnSelectionForm()
        {
            InitializeComponent();
        }

        /// <summary>Builds DataColumns: the default columns, then the table's user fields (U_...) less the ones not to show.</summary>
        public void LoadDataForm()
        {
            DataColumns.Clear();
            foreach (var col in DefaultColumns.Where(c => !string.IsNullOrEmpty(c.Name)))
            {
                if (!DataColumns.Any(c => c.Name == col.Name))
                    DataColumns.Add(col);
            }
            if (Connection != null && !string.IsNullOrEmpty(TableName))
            {
                var noShow = ColumnsUDFNoShow.Select(c => c.Name).ToList();
                var udfs = Connection.ExecuteList("SELECT \"AliasID\", \"Descr\" FROM \"CUFD\" WHERE \"TableID\" = @TableID ORDER BY \"FieldID\"",
                    new Dictionary<string, object> { { "TableID", TableName } }, out int count);
                foreach (var udf in udfs)
                {
                    string name = "U_" + udf.Header["AliasID"];
                    if (!noShow.Contains(name) && !noShow.Contains(udf.Header["AliasID"]) && !DataColumns.Any(c => c.Name == name))
                        DataColumns.Add(new ColumnSelectionData(name, udf.Header["Descr"], false, false));
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            dgvColumns.Columns["colName"].Visible = ShowNameColumn;
            dgvColumns.Columns["colDesc"].Visible = ShowDescColumn;
            dgvColumns.Columns["colDisplay"].Visible = ShowDisplay;
            dgvColumns.Columns["colSearch"].Visible = ShowSearch;
            if (!string.IsNullOrEmpty(OverwriteSearchNameCol))
                dgvColumns.Columns["colSearch"].HeaderText = OverwriteSearchNameCol;
            foreach (var col in DataColumns)
            {
                dgvColumns.Rows.Add(col.Name, col.Description, col.Display, col.Search);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            dgvColumns.EndEdit();
            for (int i = 0; i < DataColumns.Count; i++)
            {
                DataColumns[i].Display = Convert.ToBoolean(dgvColumns.Rows[i].Cells["colDisplay"].Value);
                DataColumns[i].Search = Convert.ToBoolean(dgvColumns.Rows[i].Cells["colSearch"].Value);
            }
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            dgvColumns = new DataGridView { Name = "dgvColumns", AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, Location = new Point(12, 12), Size = new Size(560, 400), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            dgvColumns.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "Name", ReadOnly = true });
            dgvColumns.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDesc", HeaderText = "Description", ReadOnly = true });
            dgvColumns.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colDisplay", HeaderText = "Display", FillWeight = 40 });
            dgvColumns.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colSearch", HeaderText = "Search", FillWeight = 40 });
            btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(416, 420), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(497, 420), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            ClientSize = new Size(584, 456);
            Controls.AddRange(new Control[] { dgvColumns, btnOK, btnCancel });
            CancelButton = btnCancel;
            ShowInTaskbar = false;
            Text = "Columns";
        }
    }
}
