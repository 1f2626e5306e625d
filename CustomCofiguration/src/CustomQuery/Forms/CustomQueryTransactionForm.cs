/*
 * Builds the custom query dialog for one transaction, with a row per query type across three table
 * panels: a caption label, a Load button and a "Use custom query" check box. The check boxes start
 * from CustomQueryConfigReader.Manager and are named with the enum key, which the handlers parse
 * back to find the row's type. Load opens CustomQuerySQLForm for that type's view model and passes
 * the inverse of the row's current check state. Save writes all check states and saves them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CustomQuery.Configuration;

namespace CustomCofiguration.CustomQuery.Forms
{
    public partial class CustomQueryTransactionForm : Form
    {
        private TransactionWMS _transaction { get; set; }
        private WMSConnection _conn { get; set; }
        /// <summary>
        /// The connection and transaction are set before InitControl because the check boxes read
        /// their stored statuses through them. The transaction text completes the designer caption
        /// "Custom Query Manager - ".
        /// </summary>
        public CustomQueryTransactionForm(TransactionWMS transaction, List<KeyValuePair<QueryTypeEnum, string>> queryListType, WMSConnection conn)
        {
            _transaction = transaction;
            _conn = conn;
            InitializeComponent();
            InitControl(queryListType);
            this.Text += transaction.ToString();
        }
        /// <summary>
        /// Rows alternate as in the check-point form: even indexes get bold text on dark gray, and
        /// odd indexes get regular text on white. Each control is placed at row RowCount - 1 before
        /// RowCount is raised, so item n lands in row n. Labels carry no Name; only the buttons and
        /// check boxes are keyed by the enum name.
        /// </summary>
        private void InitControl(List<KeyValuePair<QueryTypeEnum, string>> queryListType)
        {
            int TopControl = 5;
            int i = 0;

            foreach (var item in queryListType)
            {
                FontStyle fontStyle = FontStyle.Regular;
                Color color = Color.White;
                if (i % 2 == 0)
                {
                    fontStyle = FontStyle.Bold;
                    color = Color.DarkGray;
                }
                Label lbl = new Label();
                lbl.BackColor = color;
                lbl.BorderStyle = BorderStyle.FixedSingle;
                lbl.Font = new Font(FontFamily.GenericMonospace, 11, fontStyle);
                lbl.AutoSize = true;
                lbl.Width = pnlLabels.Size.Width - 10;
                lbl.Text = item.Value;
                lbl.TextAlign = ContentAlignment.MiddleLeft;
                lbl.Margin = new Padding(4, 4, 4, 4);
                lbl.Location = new System.Drawing.Point(pnlLabels.Location.X, TopControl);
                lbl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;

                pnlLabels.Controls.Add(lbl, 0, pnlLabels.RowCount - 1);

                CheckBox chk = new CheckBox();
                chk.Text = "Use custom query";
                chk.Name = item.Key.ToString();
                chk.Font = new Font(FontFamily.GenericMonospace, 11, fontStyle);
                chk.Checked = CustomQueryConfigReader.Manager.ReadStatusUseDefaultQueryType(_conn, _transaction, item.Key);
                chk.Margin = new Padding(4, 4, 4, 4);
                chk.Location = new Point(pnlCheckboxs.Location.X, lbl.Location.Y);
                chk.Width = pnlCheckboxs.Width - 10;
                chk.Height = lbl.Height;
                chk.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;

                Button btn = new Button();
                btn.Name = item.Key.ToString();
                btn.Text = "Load";
                btn.Width = pnlButtons.Size.Width - 10;
                btn.AutoSize = true;
                btn.Click += btnLoad_Click;
                btn.Margin = new Padding(4, 4, 4, 4);
                btn.Location = new Point(pnlButtons.Location.X, lbl.Location.Y);
                btn.Height = lbl.Height;
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                pnlButtons.Controls.Add(btn, 0, pnlButtons.RowCount - 1);
                pnlCheckboxs.Controls.Add(chk, 0, pnlCheckboxs.RowCount - 1);

                pnlLabels.RowCount++;
                pnlButtons.RowCount++;
                pnlCheckboxs.RowCount++;


                // The row style height is 5/4 of the label height by integer division; for
                // example, 20 gives 25.
                pnlLabels.RowStyles.Add(new RowStyle(SizeType.AutoSize, lbl.Height * 5 / 4));
                pnlButtons.RowStyles.Add(new RowStyle(SizeType.AutoSize, lbl.Height * 5 / 4));
                pnlCheckboxs.RowStyles.Add(new RowStyle(SizeType.AutoSize, lbl.Height * 5 / 4));

                TopControl += lbl.Height * 5 / 4;
                i++;
            }
        }
        /// <summary>
        /// The check box is looked up at click time, so the flag reflects unsaved toggles: a
        /// checked row passes false and an unchecked row passes true. The dialog is shown modally,
        /// and its result is not read here.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            CustomQuerySQLForm form = new CustomQuerySQLForm(CustomQuerySupported.Manager.GetViewModel(_conn, _transaction, (QueryTypeEnum)Enum.Parse(typeof(QueryTypeEnum), (sender as Button).Name)), _conn, !IsCheckBoxSelected((sender as Button).Name));
            form.ShowDialog();
        }
        /// <summary>
        /// Only check box states are saved here; the as-cast skips any other control. The designer
        /// gives btnSave a DialogResult of OK, so a modally shown form closes after this runs.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < pnlCheckboxs.Controls.Count; i++)
            {
                CheckBox chk = pnlCheckboxs.Controls[i] as CheckBox;
                if (chk != null)
                {
                    CheckBox chkBox = chk as CheckBox;
                    CustomQueryConfigReader.Manager.SetStatusUseDefaultQueryType(_conn,
                                                                _transaction,
                                                                (QueryTypeEnum)Enum.Parse(typeof(QueryTypeEnum), chkBox.Name),
                                                                chkBox.Checked == true);
                }
            }
            CustomQueryConfigReader.Manager.Save(_conn);
            MessageBox.Show("Save successfully");
        }
        /// <summary>
        /// Matches by Name ignoring case and returns the first match's Checked state, or false if
        /// no check box has that name.
        /// </summary>
        private bool IsCheckBoxSelected(string name)
        {
            for (int i = 0; i < pnlCheckboxs.Controls.Count; i++)
            {
                CheckBox chk = pnlCheckboxs.Controls[i] as CheckBox;
                if (chk != null && chk.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return chk.Checked;
                }
            }
            return false;
        }
    }
}
