namespace CustomCofiguration.CheckPoinValidation.Forms
{
    partial class CheckPointValidConfigForm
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
            this.pnlCheckBox = new System.Windows.Forms.TableLayoutPanel();
            this.pnlButton = new System.Windows.Forms.TableLayoutPanel();
            this.pnlLabel = new System.Windows.Forms.TableLayoutPanel();
            this.pnlTextBox = new System.Windows.Forms.TableLayoutPanel();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pnlCheckBox
            // 
            this.pnlCheckBox.AutoScroll = true;
            this.pnlCheckBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlCheckBox.Location = new System.Drawing.Point(13, 13);
            this.pnlCheckBox.Name = "pnlLabel";
            this.pnlCheckBox.Size = new System.Drawing.Size(483, 320);
            this.pnlCheckBox.TabIndex = 0;
            this.pnlCheckBox.RowCount = 1;
            this.pnlCheckBox.ColumnCount = 1;
            this.pnlCheckBox.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            this.pnlCheckBox.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 23F));
            this.pnlCheckBox.AutoSize = true;
            // 
            // pnlButton
            // 
            this.pnlButton.AutoScroll = true;
            this.pnlButton.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlButton.Location = new System.Drawing.Point(502, 13);
            this.pnlButton.Name = "pnlLabel";
            this.pnlButton.Size = new System.Drawing.Size(134, 320);
            this.pnlButton.TabIndex = 1;
            this.pnlButton.RowCount = 1;
            this.pnlButton.ColumnCount = 1;
            this.pnlButton.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            this.pnlButton.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 23F));
            this.pnlButton.AutoSize = true;
            // 
            // pnlLabel
            // 
            this.pnlLabel.AutoScroll = true;
            this.pnlLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlLabel.Location = new System.Drawing.Point(642, 12);
            this.pnlLabel.Name = "pnlLabel";
            this.pnlLabel.Size = new System.Drawing.Size(149, 320);
            this.pnlLabel.TabIndex = 2;
            this.pnlLabel.RowCount = 1;
            this.pnlLabel.ColumnCount = 1;
            this.pnlLabel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            this.pnlLabel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 23F));
            this.pnlLabel.AutoSize = true;
            // 
            // pnlTextBox
            // 
            this.pnlTextBox.AutoScroll = true;
            this.pnlTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlTextBox.Location = new System.Drawing.Point(797, 12);
            this.pnlTextBox.Name = "pnlLabel";
            this.pnlTextBox.Size = new System.Drawing.Size(287, 320);
            this.pnlTextBox.TabIndex = 3;
            this.pnlTextBox.RowCount = 1;
            this.pnlTextBox.ColumnCount = 1;
            this.pnlTextBox.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            this.pnlTextBox.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 23F));
            this.pnlTextBox.AutoSize = true;
            //
            // btnSave
            //
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(12, 339);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(536, 46);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(548, 339);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(536, 46);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // CheckPointValidConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1096, 387);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.pnlTextBox);
            this.Controls.Add(this.pnlLabel);
            this.Controls.Add(this.pnlButton);
            this.Controls.Add(this.pnlCheckBox);
            this.Name = "CheckPointValidConfigForm";
            this.Text = "CheckPointValidConfigForm";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel pnlCheckBox;
        private System.Windows.Forms.TableLayoutPanel pnlButton;
        private System.Windows.Forms.TableLayoutPanel pnlLabel;
        private System.Windows.Forms.TableLayoutPanel pnlTextBox;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
    }
}
