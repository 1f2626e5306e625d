using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;

namespace CustomCofiguration.Forms
{
    /// <summary>One combo per workflow step setting of a transaction; ReturnValue gives the config keys and chosen values.</summary>
    public class WorkflowStepSettingForm : Form
    {
        private TableLayoutPanel pnlSettings;
        private Button btnSave;
        private Button btnCancel;
        private readonly TransactionWMS _transaction;
        private readonly List<KeyValuePair<string, ComboBox>> _combos = new List<KeyValuePair<string, ComboBox>>();

        public WorkflowStepSettingForm(WMSConnection conn, TransactionWMS transaction)
        {
            _transaction = transaction;
            InitializeComponent();
            Text = "Workflow step settings - " + transaction;
            var reader = new CustomConfigReaderDB(conn, "@CT_WMS_OCCT");
            foreach (var setting in WorkflowStepSettings.Manager.GetListSettings(transaction))
            {
                var key = WorkflowStepSettings.Manager.GetKey(transaction, setting.Key);
                var options = Enum.GetValues(setting.Value).Cast<object>()
                    .Select(v => new KeyValuePair<string, int>(Description(setting.Value, v), Convert.ToInt32(v))).ToList();
                var cmb = new ComboBox { Name = key, DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, DisplayMember = "Key", ValueMember = "Value" };
                pnlSettings.Controls.Add(new Label { Text = setting.Key, AutoSize = true, Anchor = AnchorStyles.Left }, 0, pnlSettings.RowCount - 1);
                pnlSettings.Controls.Add(cmb, 1, pnlSettings.RowCount - 1);
                pnlSettings.RowCount++;
                cmb.BindingContext = BindingContext;
                cmb.DataSource = options;
                if (int.TryParse(reader.ReadValue(key), out int stored))
                    cmb.SelectedValue = stored;
                _combos.Add(new KeyValuePair<string, ComboBox>(key, cmb));
            }
            ClientSize = new Size(Math.Max(396, pnlSettings.PreferredSize.Width + 24), pnlSettings.PreferredSize.Height + 60);
        }

        private static string Description(Type enumType, object value)
        {
            var attr = enumType.GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attr?.Description ?? value.ToString();
        }

        public IEnumerable<KeyValuePair<string, string>> ReturnValue()
        {
            return _combos.Where(c => c.Value.SelectedValue != null)
                .Select(c => new KeyValuePair<string, string>(c.Key, c.Value.SelectedValue.ToString())).ToList();
        }

        private void InitializeComponent()
        {
            pnlSettings = new TableLayoutPanel { Name = "pnlSettings", ColumnCount = 2, RowCount = 1, AutoSize = true, Location = new Point(12, 12), AutoSizeMode = AutoSizeMode.GrowAndShrink };
            btnSave = new Button { Name = "btnSave", Text = "Save", DialogResult = DialogResult.OK, Size = new Size(100, 28), Dock = DockStyle.Left };
            btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 28), Dock = DockStyle.Right };
            var pnlButtons = new Panel { Height = 36, Dock = DockStyle.Bottom, Padding = new Padding(12, 4, 12, 4) };
            pnlButtons.Controls.AddRange(new Control[] { btnSave, btnCancel });
            Controls.Add(pnlSettings);
            Controls.Add(pnlButtons);
            CancelButton = btnCancel;
            MinimumSize = new Size(420, 120);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }
    }
}
