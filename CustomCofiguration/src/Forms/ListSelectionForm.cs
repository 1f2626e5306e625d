using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CustomCofiguration.Forms
{
    /// <summary>Lists code/name pairs; OK returns the chosen code, or with Multiline the ticked codes joined by ';'.</summary>
    public class ListSelectionForm : Form
    {
        private ListView lvItems;
        private Button btnOK;
        private Button btnCancel;

        public IEnumerable<KeyValuePair<string, string>> Datasource { get; set; }
        public bool Multiline { get; set; }
        public string Result { get; private set; }

        public ListSelectionForm()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            lvItems.CheckBoxes = Multiline;
            lvItems.MultiSelect = false;
            foreach (var pair in Datasource ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                lvItems.Items.Add(new ListViewItem(new[] { pair.Key, pair.Value }) { Tag = pair.Key });
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            var codes = Multiline
                ? lvItems.CheckedItems.Cast<ListViewItem>().Select(i => (string)i.Tag)
                : lvItems.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag);
            Result = string.Join(";", codes);
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            lvItems = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Location = new Point(12, 12), Size = new Size(460, 360), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Name = "lvItems" };
            lvItems.Columns.Add("Code", 150);
            lvItems.Columns.Add("Name", 280);
            lvItems.DoubleClick += (s, e) => { if (!Multiline) btnOK_Click(s, e); };
            btnOK = new Button { Text = "OK", Location = new Point(316, 380), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Name = "btnOK" };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(397, 380), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Name = "btnCancel" };
            ClientSize = new Size(484, 416);
            Controls.AddRange(new Control[] { lvItems, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Text = "Select";
        }
    }
}
