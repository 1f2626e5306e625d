/*
 * Builds a dialog with one row per DimensionsTypeEnum value, each pairing a label showing the
 * value's description with an "Open SQL" button named after the value. Clicking a button maps its
 * name back to the enum value and loads the SQL stored for the connection, transaction and type
 * through DimensionsManager.Manager. That SQL is edited in QuerySQLForm with a parameter list that
 * depends on the transaction. The query is saved as soon as that form reports OK, separately from
 * this dialog's own Save and Cancel buttons, which only set its DialogResult. The constructor
 * stores the connection and transaction before building controls, because the rows and the click
 * handler rely on them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CylaLia.Base.Dimensions;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.ExtraFieldSQL;
using CylaLia.WebAPI.Model;
using CustomCofiguration.Forms;


namespace CustomCofiguration.Dimensions {
    public class DimensionsForm : System.Windows.Forms.Form {
        System.ComponentModel.IContainer components = null;
        private TableLayoutPanel pnlControl;
        /// <summary>
        /// Selects which stored SQL set is read and written, and whether BaseDocEntry is offered as
        /// a parameter.
        /// </summary>
        private TransactionWMS transactionWMS { get; set; }
        private WMSConnection conn { get; set; }
        private Button btnSave;
        private Button btnCancel;
        public DimensionsForm(WMSConnection conn, TransactionWMS transactionWMS){
            this.transactionWMS = transactionWMS;
            this.conn = conn;
            InitializeComponent();
            Init();
        }

        private void Init() {
           

            int top = 5;
            // Each row is placed at index RowCount - 1 before RowCount grows. With three enum
            // values, rows 0, 1 and 2 are filled and RowCount ends at 4, leaving one empty
            // auto-sized row.
            foreach (DimensionsTypeEnum dimensionType in Enum.GetValues(typeof(DimensionsTypeEnum)))
            {
                pnlControl.Controls.Add(PreparingLabelControl(15, top, EnumUtils<DimensionsTypeEnum>.GetDescription(dimensionType)), 0, pnlControl.RowCount - 1);
               pnlControl.Controls.Add(PreparingButtonControl(189,top-3, dimensionType.ToString(), "Open SQL", btnLoadSQL),1,pnlControl.RowCount -1);

                pnlControl.RowCount++;
                pnlControl.RowStyles.Add(new RowStyle(SizeType.AutoSize, 24f));
                top += 25;
            }
            // Runs after all rows exist, so the buttons sit 8 pixels below the panel's final
            // preferred height.
            btnSave.Top = btnCancel.Top = pnlControl.Top + pnlControl.PreferredSize.Height + 8;

        }


        private Label PreparingLabelControl(int x, int y,string text) {
            Label lbl = new Label();
            lbl.AutoSize = true;
            lbl.Size = new System.Drawing.Size(135, 13);
            lbl.TabIndex = 0;
            lbl.Text = text;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Margin = new Padding(4, 4, 4, 4);
            this.Controls.Add(lbl);
            return lbl;
        }

        private Button PreparingButtonControl(int x, int y, string name ,string text, EventHandler click) {
            Button btn = new Button();
            btn.Size = new Size(120, 22);
            // The name carries the enum value's name, which btnLoadSQL parses back with FromName,
            // so it must stay equal to dimensionType.ToString().
            btn.Name = name;
            btn.Text = text;
            btn.Click += click;
            btn.AutoSize = true;
            btn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;


            this.Controls.Add(btn);

            return btn;
        }

        void btnLoadSQL(object sender, EventArgs e)
        {
            List<KeyValuePair<string,string>> parameters = new List<KeyValuePair<string, string>>();

            parameters.Add(Parameters.SapObjType);
            parameters.Add(Parameters.ItemCode);
            parameters.Add(Parameters.WhsCode);
            // Only these transaction kinds add BaseDocEntry to the parameters offered in the query
            // editor.
            if(transactionWMS == TransactionWMS.PickListReceipt || transactionWMS == TransactionWMS.VendorReturns || transactionWMS == TransactionWMS.CustomerReturns || transactionWMS == TransactionWMS.Pick|| transactionWMS == TransactionWMS.ProductionReceipt)
            {
                parameters.Add(Parameters.BaseDocEntry);
            }
            DimensionsTypeEnum type = EnumUtils<DimensionsTypeEnum>.FromName((sender as Button).Name);
            QuerySQLForm form = new QuerySQLForm();
            form.SqlQueryText = DimensionsManager.Manager.GetSQLValue(conn, transactionWMS, type);
            form.ParametersAndDescription.AddRange(parameters);
            form.LoadDataForm();
            // Only an OK result writes the edited text back; any other result skips the save.
            if(form.DialogResult == DialogResult.OK)
                DimensionsManager.Manager.SaveSQLValue(conn, transactionWMS, type,form.SqlQueryText);


        }

        

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.pnlControl = new System.Windows.Forms.TableLayoutPanel();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pnlControl
            // 
            this.pnlControl.Location = new System.Drawing.Point(12, 13);
            this.pnlControl.Name = "pnlControl";
            this.pnlControl.Size = new System.Drawing.Size(322, 179);
            this.pnlControl.AutoSize = true;
            this.pnlControl.ColumnCount = 2;
            this.pnlControl.RowCount = 1;
            pnlControl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            pnlControl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            pnlControl.RowStyles.Add(new RowStyle(SizeType.AutoSize, 24f));

            this.pnlControl.TabIndex = 0;
            // 
            // btnSave
            // 
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(12, 200);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(158, 30);
            this.btnSave.TabIndex = 1;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(174, 200);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(158, 30);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;

            //
            //Form
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(338, 238);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.pnlControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "DimensionsForm";
            this.ShowIcon = false;
            this.Text = "Dimensions";
            this.AutoSize = true;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
