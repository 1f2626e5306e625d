/*
 * Builds a per-transaction settings dialog with one row per check-point type across four parallel
 * table panels: a caption text box, an enable check box, a Load button and a compare-value text
 * box. The constructor stores the transaction and connection before InitControl, which reads each
 * row's current status and compare value from CheckPointValidationConfigReader.Manager. Every
 * control in a row is named with the enum key, and the handlers parse that name back to the enum
 * to find the row's setting. Load edits and saves the row's SQL at once, while Save writes all
 * statuses and compare values and saves them together.
 */
using CylaLia.Base.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CustomCofiguration.Forms;

namespace CustomCofiguration.CheckPoinValidation.Forms
{
    public partial class CheckPointValidConfigForm : Form
    {
        private TransactionWMS _transaction { get; set; }
        private WMSConnection _conn { get; set; }
        /// <summary>
        /// The fields are assigned before InitControl because it reads stored settings through
        /// _conn and _transaction. InitializeComponent must run first because it creates the panels
        /// the rows go into. The transaction's text is appended to the designer caption.
        /// </summary>
        public CheckPointValidConfigForm(TransactionWMS transaction, List<KeyValuePair<CheckPointTypeEnum, string>> checkPointListType, WMSConnection conn)
        {
            _transaction = transaction;
            _conn = conn;
            InitializeComponent();
            InitControl(checkPointListType);
            this.Text += transaction.ToString();
        }
        /// <summary>
        /// Each pair's Key names every control of its row, and its Value becomes the check box
        /// text. Rows alternate style by index: i = 0, 2, 4 get bold text on dark gray, and odd
        /// rows get regular text on white. An empty list leaves each panel with only its single
        /// designer row.
        /// </summary>
        private void InitControl(List<KeyValuePair<CheckPointTypeEnum, string>> checkPointListType)
        {
            int TopControl = 5;
            int i = 0;
            foreach (var item in checkPointListType)
            {
                FontStyle fontStyle = FontStyle.Regular;
                Color color = Color.White;
                if (i % 2 == 0)
                {
                    fontStyle = FontStyle.Bold;
                    color = Color.DarkGray;
                }
                TextBox txtbox = new TextBox();
                txtbox.Name = item.Key.ToString();
                txtbox.BackColor = color;
                txtbox.BorderStyle = BorderStyle.FixedSingle;
                txtbox.Font = new Font(FontFamily.GenericMonospace, 11, fontStyle);
                txtbox.Width = pnlLabel.Size.Width - 10;
                txtbox.Text = "Compare Value";
                txtbox.Margin = new Padding(4, 4, 4, 4);
                txtbox.AutoSize = true;
                txtbox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                // Controls go in column 0 at row RowCount - 1, and RowCount is raised after each
                // item, so item 0 lands in row 0, item 1 in row 1, and so on.
                pnlLabel.Controls.Add(txtbox, 0, pnlLabel.RowCount - 1);

                CheckBox chk = new CheckBox();
                chk.Text = item.Value.ToString();
                chk.Name = item.Key.ToString();
                chk.Font = new Font(FontFamily.GenericMonospace, 11, fontStyle);
                chk.Location = new Point(5, txtbox.Location.Y);
                chk.Width = pnlCheckBox.Size.Width - 10;
                // The check box starts from the stored status for this key, and the Load button
                // and compare-value box below copy that state as their initial Enabled value.
                chk.Checked = CheckPointValidationConfigReader.Manager.ReadStatusUseValidation(_conn, _transaction, item.Key);
                chk.CheckedChanged += chbEnabledValidation_CheckedChange;
                chk.Margin = new Padding(4, 4, 4, 4);
                chk.AutoSize = true;
                chk.Height = txtbox.Height;
                chk.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                Button btn = new Button();
                btn.Name = item.Key.ToString();
                btn.Text = "Load";
                btn.Location = new Point(5, txtbox.Location.Y);
                btn.Width = pnlButton.Size.Width - 10;
                btn.AutoSize = true;
                btn.Click += btnLoad_Click;
                btn.Enabled = chk.Checked;
                btn.Margin = new Padding(4, 4, 4, 4);
                btn.Height = txtbox.Height;
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                TextBox txtbox_Value = new TextBox();
                txtbox_Value.Name = item.Key.ToString();
                txtbox_Value.Font = new Font(FontFamily.GenericMonospace, 11, fontStyle);
                txtbox_Value.Text = CheckPointValidationConfigReader.Manager.ReadValueCompare(_conn, _transaction, item.Key);
                txtbox_Value.Location = new Point(5, txtbox.Location.Y);
                txtbox_Value.Width = pnlTextBox.Size.Width - 10;
                txtbox_Value.AutoSize = true;
                txtbox_Value.Enabled = chk.Checked;
                txtbox_Value.Margin = new Padding(4, 4, 4, 4);
                txtbox_Value.Height = txtbox.Height;
                txtbox_Value.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                // The button and value box are added once per item in the same order, so the
                // idx-th control of pnlButton and of pnlTextBox belong to the same key.
                // chbEnabledValidation_CheckedChange relies on this pairing.
                pnlButton.Controls.Add(btn, 0, pnlButton.RowCount - 1);
                pnlCheckBox.Controls.Add(chk, 0, pnlCheckBox.RowCount - 1);
                pnlTextBox.Controls.Add(txtbox_Value, 0, pnlTextBox.RowCount - 1);
                pnlLabel.Controls.Add(txtbox, 0, pnlLabel.RowCount - 1);

                pnlCheckBox.RowCount++;
                pnlButton.RowCount++;
                pnlLabel.RowCount++;
                pnlTextBox.RowCount++;

                // Each new row style gets 5/4 of the caption box height by integer division, so a
                // 24-pixel box gives 30.
                pnlCheckBox.RowStyles.Add(new RowStyle(SizeType.AutoSize, txtbox.Height * 5 / 4));
                pnlButton.RowStyles.Add(new RowStyle(SizeType.AutoSize, txtbox.Height * 5 / 4));
                pnlLabel.RowStyles.Add(new RowStyle(SizeType.AutoSize, txtbox.Height * 5 / 4));
                pnlTextBox.RowStyles.Add(new RowStyle(SizeType.AutoSize, txtbox.Height * 5 / 4));

                TopControl += chk.Height * 5 / 4;
                i++;
            }
        }

        /// <summary>
        /// Finds the Load button whose Name matches the toggled check box, takes the value box at
        /// the same index in pnlTextBox, and sets both Enabled values to the check box state,
        /// stopping at the first match. Nothing is persisted here; statuses are written only by
        /// btnSave_Click.
        /// </summary>
        private void chbEnabledValidation_CheckedChange(object sender, EventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            for (int idx = 0; idx < pnlButton.Controls.Count; idx++)
            {
                Button btn = pnlButton.Controls[idx] as Button;
                if (btn.Name.Equals(chk.Name))
                {
                    TextBox txtBox = pnlTextBox.Controls[idx] as TextBox;

                    if (btn != null)
                        btn.Enabled = chk.Checked;
                    if (txtBox != null)
                        txtBox.Enabled = chk.Checked;
                    break;
                }
            }
        }
        /// <summary>
        /// The button Name is the enum name set in InitControl, so Enum.Parse recovers the row's
        /// type. The dialog opens with the stored SQL, the parameters the type supports and a note
        /// on #-prefixed parameters. Only when it ends with OK is the new SQL set and the
        /// configuration saved, independently of the main Save button.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            CheckPointTypeEnum typeEnum = (CheckPointTypeEnum)Enum.Parse(typeof(CheckPointTypeEnum),
                                                                        (sender as Button).Name);
            QuerySQLForm form = new QuerySQLForm();
            form.SqlQueryText = CheckPointValidationConfigReader.Manager.ReadValueSQL(_conn, _transaction, typeEnum);
            form.ParametersAndDescription.AddRange(CheckPointValidationSupported.Manager.GetAvailableParameters(_transaction, typeEnum));
            form.Description = "You can use parameters from UDF with #." + Environment.NewLine +
                                "Example: #U_Value or #Value";
            form.LoadDataForm();

            if (form.DialogResult == DialogResult.OK)
            {
                CheckPointValidationConfigReader.Manager.SetValueSQL(_conn, _transaction, typeEnum, form.SqlQueryText);
                CheckPointValidationConfigReader.Manager.Save(_conn);
            }
        }
        /// <summary>
        /// Writes each check box's status and each value box's text back under the enum parsed from
        /// its Name, then saves once. The as-casts skip any control of another type in either
        /// panel. Because the designer gives btnSave a DialogResult of OK, a modally shown form
        /// closes after this handler returns.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < pnlCheckBox.Controls.Count; i++)
            {
                CheckBox chk = pnlCheckBox.Controls[i] as CheckBox;
                if (chk != null)
                {
                    CheckBox chkBox = chk as CheckBox;
                    CheckPointValidationConfigReader.Manager.SetStatusUseValidation(_conn,
                                                                _transaction,
                                                                (CheckPointTypeEnum)Enum.Parse(typeof(CheckPointTypeEnum), chkBox.Name),
                                                                chkBox.Checked == true);
                }
            }
            for (int i = 0; i < pnlTextBox.Controls.Count; i++)
            {
                TextBox txtBx = pnlTextBox.Controls[i] as TextBox;
                if (txtBx != null)
                {
                    TextBox txtBox = txtBx as TextBox;
                    CheckPointValidationConfigReader.Manager.SetValueCompare(_conn,
                                                                _transaction,
                                                                (CheckPointTypeEnum)(Enum.Parse(typeof(CheckPointTypeEnum), txtBox.Name)),
                                                                txtBox.Text);
                }
            }
            CheckPointValidationConfigReader.Manager.Save(_conn);
            MessageBox.Show("Save successfully");
        }
    }
}
