namespace CustomCofiguration.CustomQuery.Forms
{
    partial class CustomQueryTransactionForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlLabels = new System.Windows.Forms.TableLayoutPanel();
            this.pnlButtons = new System.Windows.Forms.TableLayoutPanel();
            this.pnlCheckboxs = new System.Windows.Forms.TableLayoutPanel();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pnlLabels
            // 
            this.pnlLabels.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlLabels.Location = new System.Drawing.Point(12, 12);
            this.pnlLabels.Name = "pnlLabels";
            this.pnlLabels.Size = new System.Drawing.Size(785, 687);
            this.pnlLabels.TabIndex = 0;
            this.pnlLabels.AutoSize = true;
            this.pnlLabels.ColumnCount = 1;
            this.pnlLabels.RowCount = 1;
            this.pnlLabels.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pnlLabels.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 20F));
            // 
            // pnlButtons
            // 
            this.pnlButtons.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlButtons.Location = new System.Drawing.Point(803, 12);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new System.Drawing.Size(189, 687);
            this.pnlButtons.TabIndex = 1;
            this.pnlButtons.AutoSize = true;
            this.pnlButtons.ColumnCount = 1;
            this.pnlButtons.RowCount = 1;
            this.pnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pnlButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 20F));
            // 
            // pnlCheckboxs
            // 
            this.pnlCheckboxs.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlCheckboxs.Location = new System.Drawing.Point(998, 12);
            this.pnlCheckboxs.Name = "pnlCheckboxs";
            this.pnlCheckboxs.Size = new System.Drawing.Size(181, 687);
            this.pnlCheckboxs.TabIndex = 1;
            this.pnlCheckboxs.AutoSize = true;
            this.pnlCheckboxs.ColumnCount = 1;
            this.pnlCheckboxs.RowCount = 1;
            this.pnlCheckboxs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pnlCheckboxs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 20F));
            //
            // btnSave
            //
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(12, 705);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(580, 50);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(599, 705);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(580, 50);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // CustomQueryTransactionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1191, 758);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.pnlLabels);
            this.Controls.Add(this.pnlButtons);
            this.Controls.Add(this.pnlCheckboxs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "CustomQueryTransactionForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Custom Query Manager - ";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel pnlLabels;
        private System.Windows.Forms.TableLayoutPanel pnlButtons;
        private System.Windows.Forms.TableLayoutPanel pnlCheckboxs;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
    }
}
