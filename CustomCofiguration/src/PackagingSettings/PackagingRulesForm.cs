using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CylaLia.Connection;

namespace CustomCofiguration.PackagingSettings
{
    /// <summary>Packaging rules (@CT_WMS_OPCR): which pack instruction and logistic boxes a customer, ship-to and item use.</summary>
    public class PackagingRulesForm : Form
    {
        private static readonly string[] Fields = { "U_CardCode", "U_CardLocation", "U_ItemCode", "U_PackId", "U_LogBoxes" };
        private DataGridView dgvRules;
        private Button btnSave;
        private Button btnClose;
        private readonly WMSConnection _conn;

        public PackagingRulesForm(WMSConnection conn)
        {
            _conn = conn;
            InitializeComponent();
            foreach (var row in conn.ExecuteList("SELECT \"U_CardCode\", \"U_CardLocation\", \"U_ItemCode\", \"U_PackId\", \"U_LogBoxes\" FROM \"@CT_WMS_OPCR\" ORDER BY \"U_CardCode\", \"U_CardLocation\", \"U_ItemCode\"", out int count))
            {
                dgvRules.Rows.Add(Array.ConvertAll(Fields, f => (object)row.Header[f]));
            }
        }

        /// <summary>Replaces the stored rules with the rows of the grid.</summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            dgvRules.EndEdit();
            _conn.ExecuteNonquery("DELETE FROM \"@CT_WMS_OPCR\"", new Dictionary<string, object>());
            int code = 0;
            foreach (DataGridViewRow row in dgvRules.Rows)
            {
                if (row.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["U_CardCode"].Value)))
                    continue;
                code++;
                var parameters = new Dictionary<string, object> { { "Code", code.ToString() }, { "Name", code.ToString() } };
                foreach (var f in Fields)
                    parameters[f] = Convert.ToString(row.Cells[f].Value) ?? "";
                _conn.ExecuteNonquery("INSERT INTO \"@CT_WMS_OPCR\" (\"Code\", \"Name\", \"U_CardCode\", \"U_CardLocation\", \"U_ItemCode\", \"U_PackId\", \"U_LogBoxes\") VALUES (@Code, @Name, @U_CardCode, @U_CardLocation, @U_ItemCode, @U_PackId, @U_LogBoxes)", parameters);
            }
            MessageBox.Show("Save successfully");
        }

        private void InitializeComponent()
        {
            dgvRules = new DataGridView { Name = "dgvRules", Location = new Point(12, 12), Size = new Size(660, 360), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            dgvRules.Columns.Add("U_CardCode", "Customer");
            dgvRules.Columns.Add("U_CardLocation", "Ship-to");
            dgvRules.Columns.Add("U_ItemCode", "Item");
            dgvRules.Columns.Add("U_PackId", "Pack instruction");
            dgvRules.Columns.Add("U_LogBoxes", "Logistic boxes");
            btnSave = new Button { Name = "btnSave", Text = "Save", Location = new Point(516, 380), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnSave.Click += btnSave_Click;
            btnClose = new Button { Name = "btnClose", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(597, 380), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            ClientSize = new Size(684, 416);
            Controls.AddRange(new Control[] { dgvRules, btnSave, btnClose });
            CancelButton = btnClose;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Text = "Packaging Rules";
        }
    }
}
