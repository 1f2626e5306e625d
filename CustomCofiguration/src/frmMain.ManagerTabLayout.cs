/*
 * Lays out the Manager tab and the main form, wiring setting controls to
 * CustomConfigSettingChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {

        #region Initialize Component

        /// <summary>
        /// Ends setup by resuming tab-page layouts and calling EndInit on several numeric inputs.
        /// </summary>
        private void InitializeComponentPart5()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.tbpManager.Controls.Add(this.btnManagerBatchQueueManagerSelectTransaction);
            this.tbpManager.Controls.Add(this.lblManagerWorkflowStepSettings);
            this.tbpManager.Controls.Add(this.cmbManagerWorkflowStepSettingsTransaction);
            this.tbpManager.Controls.Add(this.btnManagerWorkflowStepSettingsLoad);
            this.tbpManager.Controls.Add(this.chbManagerCustomQueryEnabled);
            this.tbpManager.Controls.Add(this.cmbManagerCustomQueryTransaction);
            this.tbpManager.Controls.Add(this.btnManagerCustomQueryLoad);
            this.tbpManager.Controls.Add(this.chbManagerCheckPointValidationEnabled);
            this.tbpManager.Controls.Add(this.cmbManagerCheckPointValidationTransaction);
            this.tbpManager.Controls.Add(this.btnManagerCheckPointValidationLoad);
            this.tbpManager.Controls.Add(this.chbManagerPackageInstructionConstantCountLayer);
            this.tbpManager.Controls.Add(this.numManagerPackageInstructionConstanCountLayer);
            this.tbpManager.Controls.Add(this.chbManagerEnableDimensionsSQL);
            this.tbpManager.Controls.Add(this.cmbManagerEnableDimensionsSQL);
            this.tbpManager.Controls.Add(this.btnManagerEnableDimensionsSQLLoad);
            this.tbpManager.Location = new System.Drawing.Point(4, 22);
            this.tbpManager.Name = "tbpManager";
            this.tbpManager.Padding = new System.Windows.Forms.Padding(3);
            this.tbpManager.Size = new System.Drawing.Size(1144, 487);
            this.tbpManager.TabIndex = 0;
            this.tbpManager.Text = "Manager";
            this.tbpManager.UseVisualStyleBackColor = true;
            // 
            // btnPackagingInstruction
            // 
            this.btnPackagingInstruction.Location = new System.Drawing.Point(434, 403);
            this.btnPackagingInstruction.Name = "btnPackagingInstruction";
            this.btnPackagingInstruction.Size = new System.Drawing.Size(155, 23);
            this.btnPackagingInstruction.TabIndex = 39;
            this.btnPackagingInstruction.Text = "Packaging Instruction";
            this.btnPackagingInstruction.UseVisualStyleBackColor = true;
            this.btnPackagingInstruction.Click += new System.EventHandler(this.btnPackagingInstruction_Click);
            // 
            // chbManagerEnableAdditionalHeaderFields
            // 
            this.chbManagerEnableAdditionalHeaderFields.AutoSize = true;
            this.chbManagerEnableAdditionalHeaderFields.Location = new System.Drawing.Point(6, 324);
            this.chbManagerEnableAdditionalHeaderFields.Name = "ManagerEnableBaseDocHeaderInfoSQL";
            this.chbManagerEnableAdditionalHeaderFields.Size = new System.Drawing.Size(211, 17);
            this.chbManagerEnableAdditionalHeaderFields.TabIndex = 36;
            this.chbManagerEnableAdditionalHeaderFields.Text = "Enable base document header remarks";
            this.chbManagerEnableAdditionalHeaderFields.UseVisualStyleBackColor = true;
            this.chbManagerEnableAdditionalHeaderFields.CheckedChanged += new System.EventHandler(this.chbManagerEnableAdditionalHeaderFields_CheckedChanged);
            this.chbManagerEnableAdditionalHeaderFields.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerHeaderAdditionalFields
            // 
            this.cmbManagerHeaderAdditionalFields.DisplayMember = "Value";
            this.cmbManagerHeaderAdditionalFields.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerHeaderAdditionalFields.Enabled = false;
            this.cmbManagerHeaderAdditionalFields.FormattingEnabled = true;
            this.cmbManagerHeaderAdditionalFields.Location = new System.Drawing.Point(286, 322);
            this.cmbManagerHeaderAdditionalFields.Name = "cmbManagerHeaderAdditionalFields";
            this.cmbManagerHeaderAdditionalFields.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerHeaderAdditionalFields.TabIndex = 37;
            this.cmbManagerHeaderAdditionalFields.ValueMember = "Key";
            this.cmbManagerHeaderAdditionalFields.Click += new System.EventHandler(this.chbManagerHeaderAdditionalFields_Click);
            // 
            // btnManagerHeaderAddtionalFields
            // 
            this.btnManagerHeaderAddtionalFields.Enabled = false;
            this.btnManagerHeaderAddtionalFields.Location = new System.Drawing.Point(598, 320);
            this.btnManagerHeaderAddtionalFields.Name = "btnManagerHeaderAddtionalFields";
            this.btnManagerHeaderAddtionalFields.Size = new System.Drawing.Size(123, 23);
            this.btnManagerHeaderAddtionalFields.TabIndex = 38;
            this.btnManagerHeaderAddtionalFields.Tag = "3";
            this.btnManagerHeaderAddtionalFields.Text = "Load";
            this.btnManagerHeaderAddtionalFields.UseVisualStyleBackColor = true;
            this.btnManagerHeaderAddtionalFields.Click += new System.EventHandler(this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click);
            // 
            // numCommonConnectionPoolCleanupPeriod
            // 
            this.numCommonConnectionPoolCleanupPeriod.Location = new System.Drawing.Point(286, 296);
            this.numCommonConnectionPoolCleanupPeriod.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.numCommonConnectionPoolCleanupPeriod.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numCommonConnectionPoolCleanupPeriod.Name = "CommonReleaseConnectionCleanupTimespan";
            this.numCommonConnectionPoolCleanupPeriod.Size = new System.Drawing.Size(130, 20);
            this.numCommonConnectionPoolCleanupPeriod.TabIndex = 35;
            this.numCommonConnectionPoolCleanupPeriod.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.numCommonConnectionPoolCleanupPeriod.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(6, 296);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(199, 13);
            this.label19.TabIndex = 34;
            this.label19.Text = "Cleanup connection pool every (minutes)";
            // 
            // numCommonReleaseConnectionIdleTime
            // 
            this.numCommonReleaseConnectionIdleTime.Location = new System.Drawing.Point(286, 270);
            this.numCommonReleaseConnectionIdleTime.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.numCommonReleaseConnectionIdleTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numCommonReleaseConnectionIdleTime.Name = "CommonReleaseConnectionIdleTime";
            this.numCommonReleaseConnectionIdleTime.Size = new System.Drawing.Size(130, 20);
            this.numCommonReleaseConnectionIdleTime.TabIndex = 33;
            this.numCommonReleaseConnectionIdleTime.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.numCommonReleaseConnectionIdleTime.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(6, 274);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(210, 13);
            this.label18.TabIndex = 32;
            this.label18.Text = "Close inactive WMS session after (minutes)";
            // 
            // chbManagerSapLineFields
            // 
            this.chbManagerSapLineFields.AutoSize = true;
            this.chbManagerSapLineFields.Location = new System.Drawing.Point(6, 87);
            this.chbManagerSapLineFields.Name = "ManagerEnableAdditionalSapLineFields";
            this.chbManagerSapLineFields.Size = new System.Drawing.Size(129, 17);
            this.chbManagerSapLineFields.TabIndex = 29;
            this.chbManagerSapLineFields.Text = "Enable SAP line fields";
            this.chbManagerSapLineFields.UseVisualStyleBackColor = true;
            this.chbManagerSapLineFields.CheckedChanged += new System.EventHandler(this.chbManagerSapLineFields_CheckedChanged);
            this.chbManagerSapLineFields.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerSapLineFields
            // 
            this.cmbManagerSapLineFields.DisplayMember = "Value";
            this.cmbManagerSapLineFields.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerSapLineFields.Enabled = false;
            this.cmbManagerSapLineFields.FormattingEnabled = true;
            this.cmbManagerSapLineFields.Location = new System.Drawing.Point(286, 85);
            this.cmbManagerSapLineFields.Name = "cmbManagerSapLineFields";
            this.cmbManagerSapLineFields.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerSapLineFields.TabIndex = 30;
            this.cmbManagerSapLineFields.ValueMember = "Key";
            // 
            // btnManagerSapLineFields
            // 
            this.btnManagerSapLineFields.Enabled = false;
            this.btnManagerSapLineFields.Location = new System.Drawing.Point(598, 83);
            this.btnManagerSapLineFields.Name = "btnManagerSapLineFields";
            this.btnManagerSapLineFields.Size = new System.Drawing.Size(123, 23);
            this.btnManagerSapLineFields.TabIndex = 31;
            this.btnManagerSapLineFields.Text = "Load";
            this.btnManagerSapLineFields.UseVisualStyleBackColor = true;
            this.btnManagerSapLineFields.Click += new System.EventHandler(this.btnManagerSapLineFields_Click);
            // 
            // cmbUDFSelectTransaction
            // 
            this.cmbUDFSelectTransaction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbUDFSelectTransaction.FormattingEnabled = true;
            this.cmbUDFSelectTransaction.Location = new System.Drawing.Point(286, 31);
            this.cmbUDFSelectTransaction.Name = "cmbUDFSelectTransaction";
            this.cmbUDFSelectTransaction.Size = new System.Drawing.Size(303, 21);
            this.cmbUDFSelectTransaction.TabIndex = 26;
            this.cmbUDFSelectTransaction.Click += new System.EventHandler(this.cmbUDFSelectTransaction_Click);
            // 
            // chbUDFEnableUDFManager
            // 
            this.chbUDFEnableUDFManager.AutoSize = true;
            this.chbUDFEnableUDFManager.Location = new System.Drawing.Point(6, 33);
            this.chbUDFEnableUDFManager.Name = "UDFEnableUDFManager";
            this.chbUDFEnableUDFManager.Size = new System.Drawing.Size(129, 17);
            this.chbUDFEnableUDFManager.TabIndex = 10;
            this.chbUDFEnableUDFManager.Text = "Enable UDF Manager";
            this.chbUDFEnableUDFManager.UseVisualStyleBackColor = true;
            this.chbUDFEnableUDFManager.CheckedChanged += new System.EventHandler(this.chbUDFEnableUDFManager_CheckedChanged);
            this.chbUDFEnableUDFManager.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // btnUDFLoad
            // 
            this.btnUDFLoad.Location = new System.Drawing.Point(598, 29);
            this.btnUDFLoad.Name = "btnUDFLoad";
            this.btnUDFLoad.Size = new System.Drawing.Size(123, 23);
            this.btnUDFLoad.TabIndex = 28;
            this.btnUDFLoad.Text = "Load";
            this.btnUDFLoad.UseVisualStyleBackColor = true;
            this.btnUDFLoad.Click += new System.EventHandler(this.btnUDFLoad_Click);
            // 
            // chbManagerWorkflowManagerEnable
            // 
            this.chbManagerWorkflowManagerEnable.AutoSize = true;
            this.chbManagerWorkflowManagerEnable.Location = new System.Drawing.Point(6, 115);
            this.chbManagerWorkflowManagerEnable.Name = "ManagerWorkflowEnable";
            this.chbManagerWorkflowManagerEnable.Size = new System.Drawing.Size(197, 17);
            this.chbManagerWorkflowManagerEnable.TabIndex = 10;
            this.chbManagerWorkflowManagerEnable.Text = "Enable Interface Design Manager";
            this.chbManagerWorkflowManagerEnable.UseVisualStyleBackColor = true;
            this.chbManagerWorkflowManagerEnable.CheckedChanged += new System.EventHandler(this.chbManagerWorkflowManagerEnable_CheckedChanged);
            this.chbManagerWorkflowManagerEnable.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerWorkflowManagerUsers
            // 
            this.cmbManagerWorkflowManagerUsers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerWorkflowManagerUsers.Enabled = false;
            this.cmbManagerWorkflowManagerUsers.FormattingEnabled = true;
            this.cmbManagerWorkflowManagerUsers.Location = new System.Drawing.Point(286, 112);
            this.cmbManagerWorkflowManagerUsers.Name = "cmbManagerWorkflowManagerUsers";
            this.cmbManagerWorkflowManagerUsers.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerWorkflowManagerUsers.TabIndex = 26;
            this.cmbManagerWorkflowManagerUsers.Click += new System.EventHandler(this.cmbManagerWorkflowManagerUsers_CheckedChanged);
            // 
            // btnManagerWorkflowManagerSetTemplateForUser
            // 
            this.btnManagerWorkflowManagerSetTemplateForUser.Enabled = false;
            this.btnManagerWorkflowManagerSetTemplateForUser.Location = new System.Drawing.Point(598, 110);
            this.btnManagerWorkflowManagerSetTemplateForUser.Name = "btnManagerWorkflowManagerSetTemplateForUser";
            this.btnManagerWorkflowManagerSetTemplateForUser.Size = new System.Drawing.Size(123, 23);
            this.btnManagerWorkflowManagerSetTemplateForUser.TabIndex = 28;
            this.btnManagerWorkflowManagerSetTemplateForUser.Text = "Set Template";
            this.btnManagerWorkflowManagerSetTemplateForUser.UseVisualStyleBackColor = true;
            this.btnManagerWorkflowManagerSetTemplateForUser.Click += new System.EventHandler(this.btnManagerWorkflowManagerSetTemplateForUser_Click);
            // 
            // btnManagerWorkflowManagerLoadTemplateCustomization
            // 
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Enabled = false;
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Location = new System.Drawing.Point(727, 110);
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Name = "btnManagerWorkflowManagerLoadTemplateCustomization";
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Size = new System.Drawing.Size(123, 23);
            this.btnManagerWorkflowManagerLoadTemplateCustomization.TabIndex = 28;
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Text = "Load Designer";
            this.btnManagerWorkflowManagerLoadTemplateCustomization.UseVisualStyleBackColor = true;
            this.btnManagerWorkflowManagerLoadTemplateCustomization.Click += new System.EventHandler(this.btnManagerWorkflowManagerLoadTemplateCustomization_Click);
            // 
            // chbManagerSemaphorEnable
            // 
            this.chbManagerSemaphorEnable.AutoSize = true;
            this.chbManagerSemaphorEnable.Location = new System.Drawing.Point(6, 196);
            this.chbManagerSemaphorEnable.Name = "ManagerSemaphorEnable";
            this.chbManagerSemaphorEnable.Size = new System.Drawing.Size(116, 17);
            this.chbManagerSemaphorEnable.TabIndex = 10;
            this.chbManagerSemaphorEnable.Text = "Enable Semaphore";
            this.chbManagerSemaphorEnable.UseVisualStyleBackColor = true;
            this.chbManagerSemaphorEnable.CheckedChanged += new System.EventHandler(this.chbManagerSemaphorEnable_CheckedChanged);
            this.chbManagerSemaphorEnable.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // btnManagerSemaphorLoad
            // 
            this.btnManagerSemaphorLoad.Enabled = false;
            this.btnManagerSemaphorLoad.Location = new System.Drawing.Point(286, 193);
            this.btnManagerSemaphorLoad.Name = "btnManagerSemaphorLoad";
            this.btnManagerSemaphorLoad.Size = new System.Drawing.Size(180, 23);
            this.btnManagerSemaphorLoad.TabIndex = 28;
            this.btnManagerSemaphorLoad.Text = "Load";
            this.btnManagerSemaphorLoad.UseVisualStyleBackColor = true;
            this.btnManagerSemaphorLoad.Click += new System.EventHandler(this.btnManagerSemaphorLoad_Click);
            // 
            // chbManagerSemaphorWaitTime
            // 
            this.chbManagerSemaphorWaitTime.AutoSize = true;
            this.chbManagerSemaphorWaitTime.Enabled = false;
            this.chbManagerSemaphorWaitTime.Location = new System.Drawing.Point(6, 224);
            this.chbManagerSemaphorWaitTime.Name = "ManagerSemaphorWaitTimeEnable";
            this.chbManagerSemaphorWaitTime.Size = new System.Drawing.Size(152, 17);
            this.chbManagerSemaphorWaitTime.TabIndex = 11;
            this.chbManagerSemaphorWaitTime.Text = "Document reservation time";
            this.chbManagerSemaphorWaitTime.CheckedChanged += new System.EventHandler(this.chbManagerSemaphorWaitTime_CheckedChanged);
            this.chbManagerSemaphorWaitTime.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // numManagerSemaphorWaitTime
            // 
            this.numManagerSemaphorWaitTime.Enabled = false;
            this.numManagerSemaphorWaitTime.Location = new System.Drawing.Point(286, 224);
            this.numManagerSemaphorWaitTime.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.numManagerSemaphorWaitTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numManagerSemaphorWaitTime.Name = "ManagerSemaphorWaitTimeValue";
            this.numManagerSemaphorWaitTime.Size = new System.Drawing.Size(94, 20);
            this.numManagerSemaphorWaitTime.TabIndex = 9;
            this.numManagerSemaphorWaitTime.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numManagerSemaphorWaitTime.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest
            // 
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.AutoSize = true;
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Enabled = false;
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Location = new System.Drawing.Point(6, 249);
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Name = "ManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest";
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Size = new System.Drawing.Size(304, 17);
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.TabIndex = 11;
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Text = "Semaphor - Show only first free Inventory Transfer Request";
            this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled
            // 
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.AutoSize = true;
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Location = new System.Drawing.Point(6, 60);
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Name = "ManagerExtraFieldSQLInMainListItemOnTransaction";
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Size = new System.Drawing.Size(257, 17);
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.TabIndex = 10;
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Text = "Extra SQL fields on Main List Items";
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.UseVisualStyleBackColor = true;
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.CheckedChanged += new System.EventHandler(this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled_CheckedChanged);
            this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerExtraFieldSQLInMainListItemOnTransaction
            // 
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.Enabled = false;
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.FormattingEnabled = true;
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.Location = new System.Drawing.Point(286, 58);
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.Name = "cmbManagerExtraFieldSQLInMainListItemOnTransaction";
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.TabIndex = 26;
            this.cmbManagerExtraFieldSQLInMainListItemOnTransaction.Click += new System.EventHandler(this.cmbManagerExtraFieldSQLInMainListItemOnTransaction_Click);
            // 
            // btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne
            // 
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Enabled = false;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Location = new System.Drawing.Point(598, 56);
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Name = "btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Size = new System.Drawing.Size(123, 23);
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.TabIndex = 28;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Tag = "1";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Text = "Load One";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.UseVisualStyleBackColor = true;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne.Click += new System.EventHandler(this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click);
            // 
            // btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo
            // 
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Enabled = false;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Location = new System.Drawing.Point(727, 56);
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Name = "btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Size = new System.Drawing.Size(123, 23);
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.TabIndex = 28;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Tag = "2";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Text = "Load Two";
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.UseVisualStyleBackColor = true;
            this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo.Click += new System.EventHandler(this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoad_Click);
            // 
            // chbManagerBatchQueueManagerEnable
            // 
            this.chbManagerBatchQueueManagerEnable.AutoSize = true;
            this.chbManagerBatchQueueManagerEnable.Location = new System.Drawing.Point(6, 170);
            this.chbManagerBatchQueueManagerEnable.Name = "ManagerBatchQueueManagerEnable";
            this.chbManagerBatchQueueManagerEnable.Size = new System.Drawing.Size(200, 17);
            this.chbManagerBatchQueueManagerEnable.TabIndex = 0;
            this.chbManagerBatchQueueManagerEnable.Text = "Enable Batch Management Manager";
            this.chbManagerBatchQueueManagerEnable.CheckedChanged += new System.EventHandler(this.chbManagerBatchQueueManagerEnable_CheckedChanged);
            this.chbManagerBatchQueueManagerEnable.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerBatchQueueManagerTransactions
            // 
            this.cmbManagerBatchQueueManagerTransactions.DisplayMember = "Value";
            this.cmbManagerBatchQueueManagerTransactions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerBatchQueueManagerTransactions.Enabled = false;
            this.cmbManagerBatchQueueManagerTransactions.Location = new System.Drawing.Point(286, 166);
            this.cmbManagerBatchQueueManagerTransactions.Name = "cmbManagerBatchQueueManagerTransactions";
            this.cmbManagerBatchQueueManagerTransactions.Size = new System.Drawing.Size(180, 21);
            this.cmbManagerBatchQueueManagerTransactions.TabIndex = 0;
            this.cmbManagerBatchQueueManagerTransactions.ValueMember = "Key";
            this.cmbManagerBatchQueueManagerTransactions.Click += new System.EventHandler(this.cmbManagerBatchQueueManagerTransactions_Click);
            // 
            // btnManagerBatchQueueManagerLoad
            // 
            this.btnManagerBatchQueueManagerLoad.Enabled = false;
            this.btnManagerBatchQueueManagerLoad.Location = new System.Drawing.Point(469, 164);
            this.btnManagerBatchQueueManagerLoad.Name = "btnManagerBatchQueueManagerLoad";
            this.btnManagerBatchQueueManagerLoad.Size = new System.Drawing.Size(120, 23);
            this.btnManagerBatchQueueManagerLoad.TabIndex = 0;
            this.btnManagerBatchQueueManagerLoad.Text = "Load";
            this.btnManagerBatchQueueManagerLoad.UseVisualStyleBackColor = true;
            this.btnManagerBatchQueueManagerLoad.Click += new System.EventHandler(this.btnManagerBatchQueueManagerLoad_Click);
            // 
            // btnManagerBatchQueueManagerLoadDefaultSettings
            // 
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Enabled = false;
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Location = new System.Drawing.Point(727, 164);
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Name = "btnManagerBatchQueueManagerLoadDefaultSettings";
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Size = new System.Drawing.Size(123, 23);
            this.btnManagerBatchQueueManagerLoadDefaultSettings.TabIndex = 0;
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Text = "Set Default Settings";
            this.btnManagerBatchQueueManagerLoadDefaultSettings.UseVisualStyleBackColor = true;
            this.btnManagerBatchQueueManagerLoadDefaultSettings.Click += new System.EventHandler(this.btnManagerBatchQueueManagerLoadDefaultSettings_Click);
            // 
            // btnManagerBatchQueueManagerSelectTransaction
            // 
            this.btnManagerBatchQueueManagerSelectTransaction.Enabled = false;
            this.btnManagerBatchQueueManagerSelectTransaction.Location = new System.Drawing.Point(598, 164);
            this.btnManagerBatchQueueManagerSelectTransaction.Name = "btnManagerBatchQueueManagerSelectTransaction";
            this.btnManagerBatchQueueManagerSelectTransaction.Size = new System.Drawing.Size(123, 23);
            this.btnManagerBatchQueueManagerSelectTransaction.TabIndex = 0;
            this.btnManagerBatchQueueManagerSelectTransaction.Text = "Set Transactions";
            this.btnManagerBatchQueueManagerSelectTransaction.UseVisualStyleBackColor = true;
            this.btnManagerBatchQueueManagerSelectTransaction.Click += new System.EventHandler(this.btnManagerBatchQueueManagerSelectTransaction_Click);
            // 
            // lblManagerWorkflowStepSettings
            // 
            this.lblManagerWorkflowStepSettings.AutoSize = true;
            this.lblManagerWorkflowStepSettings.Location = new System.Drawing.Point(6, 7);
            this.lblManagerWorkflowStepSettings.Name = "lblManagerWorkflowStepSettings";
            this.lblManagerWorkflowStepSettings.Size = new System.Drawing.Size(118, 13);
            this.lblManagerWorkflowStepSettings.TabIndex = 34;
            this.lblManagerWorkflowStepSettings.Text = "Workflow Steps Settings";
            // 
            // cmbManagerWorkflowStepSettingsTransaction
            // 
            this.cmbManagerWorkflowStepSettingsTransaction.DisplayMember = "Value";
            this.cmbManagerWorkflowStepSettingsTransaction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerWorkflowStepSettingsTransaction.Location = new System.Drawing.Point(286, 4);
            this.cmbManagerWorkflowStepSettingsTransaction.Name = "cmbManagerWorkflowStepSettingsTransaction";
            this.cmbManagerWorkflowStepSettingsTransaction.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerWorkflowStepSettingsTransaction.TabIndex = 0;
            this.cmbManagerWorkflowStepSettingsTransaction.ValueMember = "Key";
            this.cmbManagerWorkflowStepSettingsTransaction.Click += new System.EventHandler(this.cmbManagerWorkflowStepSettingsTransaction_Click);
            // 
            // btnManagerWorkflowStepSettingsLoad
            // 
            this.btnManagerWorkflowStepSettingsLoad.Location = new System.Drawing.Point(598, 2);
            this.btnManagerWorkflowStepSettingsLoad.Name = "btnManagerWorkflowStepSettingsLoad";
            this.btnManagerWorkflowStepSettingsLoad.Size = new System.Drawing.Size(123, 23);
            this.btnManagerWorkflowStepSettingsLoad.TabIndex = 0;
            this.btnManagerWorkflowStepSettingsLoad.Text = "Load";
            this.btnManagerWorkflowStepSettingsLoad.UseVisualStyleBackColor = true;
            this.btnManagerWorkflowStepSettingsLoad.Click += new System.EventHandler(this.btnManagerWorkflowStepSettingsLoad_Click);
            // 
            // chbManagerCustomQueryEnabled
            // 
            this.chbManagerCustomQueryEnabled.AutoSize = true;
            this.chbManagerCustomQueryEnabled.Location = new System.Drawing.Point(6, 351);
            this.chbManagerCustomQueryEnabled.Name = "ManagerCustomQueryEnabled";
            this.chbManagerCustomQueryEnabled.Size = new System.Drawing.Size(173, 17);
            this.chbManagerCustomQueryEnabled.TabIndex = 0;
            this.chbManagerCustomQueryEnabled.Text = "Enable Custom Query Manager";
            this.chbManagerCustomQueryEnabled.CheckedChanged += new System.EventHandler(this.chbManagerCustomQueryEnable_CheckedChanged);
            this.chbManagerCustomQueryEnabled.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerCustomQueryTransaction
            // 
            this.cmbManagerCustomQueryTransaction.DisplayMember = "Value";
            this.cmbManagerCustomQueryTransaction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerCustomQueryTransaction.Enabled = false;
            this.cmbManagerCustomQueryTransaction.Location = new System.Drawing.Point(286, 349);
            this.cmbManagerCustomQueryTransaction.Name = "cmbManagerCustomQueryTransaction";
            this.cmbManagerCustomQueryTransaction.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerCustomQueryTransaction.TabIndex = 0;
            this.cmbManagerCustomQueryTransaction.ValueMember = "Key";
            this.cmbManagerCustomQueryTransaction.Click += new System.EventHandler(this.cmbManagerCustomQueryTransaction_Click);
            // 
            // btnManagerCustomQueryLoad
            // 
            this.btnManagerCustomQueryLoad.Enabled = false;
            this.btnManagerCustomQueryLoad.Location = new System.Drawing.Point(598, 348);
            this.btnManagerCustomQueryLoad.Name = "btnManagerCustomQueryLoad";
            this.btnManagerCustomQueryLoad.Size = new System.Drawing.Size(123, 23);
            this.btnManagerCustomQueryLoad.TabIndex = 0;
            this.btnManagerCustomQueryLoad.Text = "Load";
            this.btnManagerCustomQueryLoad.UseVisualStyleBackColor = true;
            this.btnManagerCustomQueryLoad.Click += new System.EventHandler(this.btnManagerCustomQueryLoad_Click);
            // 
            // chbManagerCheckPointValidationEnabled
            // 
            this.chbManagerCheckPointValidationEnabled.AutoSize = true;
            this.chbManagerCheckPointValidationEnabled.Location = new System.Drawing.Point(6, 378);
            this.chbManagerCheckPointValidationEnabled.Name = "ManagerCheckPointValidationEnabled";
            this.chbManagerCheckPointValidationEnabled.Size = new System.Drawing.Size(169, 17);
            this.chbManagerCheckPointValidationEnabled.TabIndex = 0;
            this.chbManagerCheckPointValidationEnabled.Text = "Enable Check Point Validation";
            this.chbManagerCheckPointValidationEnabled.CheckedChanged += new System.EventHandler(this.chbManagerCheckPointValidationEnabled_CheckedChanged);
            this.chbManagerCheckPointValidationEnabled.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerCheckPointValidationTransaction
            // 
            this.cmbManagerCheckPointValidationTransaction.DisplayMember = "Value";
            this.cmbManagerCheckPointValidationTransaction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerCheckPointValidationTransaction.Enabled = false;
            this.cmbManagerCheckPointValidationTransaction.Location = new System.Drawing.Point(286, 376);
            this.cmbManagerCheckPointValidationTransaction.Name = "cmbManagerCheckPointValidationTransaction";
            this.cmbManagerCheckPointValidationTransaction.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerCheckPointValidationTransaction.TabIndex = 0;
            this.cmbManagerCheckPointValidationTransaction.ValueMember = "Key";
            this.cmbManagerCheckPointValidationTransaction.Click += new System.EventHandler(this.cmbManagerCheckPointValidationTransaction_Click);
            // 
            // btnManagerCheckPointValidationLoad
            // 
            this.btnManagerCheckPointValidationLoad.Enabled = false;
            this.btnManagerCheckPointValidationLoad.Location = new System.Drawing.Point(598, 375);
            this.btnManagerCheckPointValidationLoad.Name = "btnManagerCheckPointValidationLoad";
            this.btnManagerCheckPointValidationLoad.Size = new System.Drawing.Size(123, 23);
            this.btnManagerCheckPointValidationLoad.TabIndex = 0;
            this.btnManagerCheckPointValidationLoad.Text = "Load";
            this.btnManagerCheckPointValidationLoad.UseVisualStyleBackColor = true;
            this.btnManagerCheckPointValidationLoad.Click += new System.EventHandler(this.btnManagerCheckPointValidationLoad_Click);
            // 
            // chbManagerPackageInstructionConstantCountLayer
            // 
            this.chbManagerPackageInstructionConstantCountLayer.AutoSize = true;
            this.chbManagerPackageInstructionConstantCountLayer.Location = new System.Drawing.Point(6, 407);
            this.chbManagerPackageInstructionConstantCountLayer.Name = "ManagerPackageInstructionConstantCountLayerChecked";
            this.chbManagerPackageInstructionConstantCountLayer.Size = new System.Drawing.Size(226, 17);
            this.chbManagerPackageInstructionConstantCountLayer.TabIndex = 0;
            this.chbManagerPackageInstructionConstantCountLayer.Text = "Package Instruction Constant Count Layer";
            this.chbManagerPackageInstructionConstantCountLayer.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // numManagerPackageInstructionConstanCountLayer
            // 
            this.numManagerPackageInstructionConstanCountLayer.Location = new System.Drawing.Point(286, 405);
            this.numManagerPackageInstructionConstanCountLayer.Maximum = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.numManagerPackageInstructionConstanCountLayer.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numManagerPackageInstructionConstanCountLayer.Name = "ManagerPackageInstructionContantCountLayerValue";
            this.numManagerPackageInstructionConstanCountLayer.Size = new System.Drawing.Size(130, 20);
            this.numManagerPackageInstructionConstanCountLayer.TabIndex = 33;
            this.numManagerPackageInstructionConstanCountLayer.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numManagerPackageInstructionConstanCountLayer.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbManagerEnableDimensionsSQL
            // 
            this.chbManagerEnableDimensionsSQL.AutoSize = true;
            this.chbManagerEnableDimensionsSQL.Location = new System.Drawing.Point(6, 141);
            this.chbManagerEnableDimensionsSQL.Name = "ManagerEnableDimensionsSQL";
            this.chbManagerEnableDimensionsSQL.Size = new System.Drawing.Size(140, 17);
            this.chbManagerEnableDimensionsSQL.TabIndex = 29;
            this.chbManagerEnableDimensionsSQL.Text = "Enable SQL Dimensions";
            this.chbManagerEnableDimensionsSQL.UseVisualStyleBackColor = true;
            this.chbManagerEnableDimensionsSQL.CheckedChanged += new System.EventHandler(this.chbManagerEnableDimensionsSQL_CheckedChanged);
            this.chbManagerEnableDimensionsSQL.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // cmbManagerEnableDimensionsSQL
            // 
            this.cmbManagerEnableDimensionsSQL.DisplayMember = "Value";
            this.cmbManagerEnableDimensionsSQL.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbManagerEnableDimensionsSQL.Enabled = false;
            this.cmbManagerEnableDimensionsSQL.FormattingEnabled = true;
            this.cmbManagerEnableDimensionsSQL.Location = new System.Drawing.Point(286, 139);
            this.cmbManagerEnableDimensionsSQL.Name = "cmbManagerEnableDimensionsSQL";
            this.cmbManagerEnableDimensionsSQL.Size = new System.Drawing.Size(303, 21);
            this.cmbManagerEnableDimensionsSQL.TabIndex = 30;
            this.cmbManagerEnableDimensionsSQL.ValueMember = "Key";
            // 
            // btnManagerEnableDimensionsSQLLoad
            // 
            this.btnManagerEnableDimensionsSQLLoad.Enabled = false;
            this.btnManagerEnableDimensionsSQLLoad.Location = new System.Drawing.Point(598, 137);
            this.btnManagerEnableDimensionsSQLLoad.Name = "btnManagerEnableDimensionsSQLLoad";
            this.btnManagerEnableDimensionsSQLLoad.Size = new System.Drawing.Size(123, 23);
            this.btnManagerEnableDimensionsSQLLoad.TabIndex = 31;
            this.btnManagerEnableDimensionsSQLLoad.Text = "Load";
            this.btnManagerEnableDimensionsSQLLoad.UseVisualStyleBackColor = true;
            this.btnManagerEnableDimensionsSQLLoad.Click += new System.EventHandler(this.btnManagerEnableDimensionsSQLLoad_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1171, 570);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnSave);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "WMS Custom Configuration";
            this.tabControl1.ResumeLayout(false);
            this.tbpGRPO.ResumeLayout(false);
            this.tbpGRPO.PerformLayout();
            this.tbpGoodsReceipt.ResumeLayout(false);
            this.tbpGoodsReceipt.PerformLayout();
            this.tbpST.ResumeLayout(false);
            this.tbpST.PerformLayout();
            this.tbpDelivery.ResumeLayout(false);
            this.tbpDelivery.PerformLayout();
            this.tbpPickAndPack.ResumeLayout(false);
            this.tbpPickAndPack.PerformLayout();
            this.tbpDispatchControl.ResumeLayout(false);
            this.tbpDispatchControl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDispatchControlVDANumberOfScan)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDispatchControlPackageCodeNumberOfScan)).EndInit();
            this.tbpGoodsissue.ResumeLayout(false);
            this.tbpGoodsissue.PerformLayout();
            this.tbpSU.ResumeLayout(false);
            this.tbpSU.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSUCodeLength)).EndInit();
            this.tbpCommon.ResumeLayout(false);
            this.tbpCommon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCommonVDANumberOfScan)).EndInit();
            this.tbpScanningGeneral.ResumeLayout(false);
            this.tbpScanningGeneral.PerformLayout();
            this.tbpBatches.ResumeLayout(false);
            this.tbpBatches.PerformLayout();
            this.tbpStockCounting.ResumeLayout(false);
            this.tbpStockCounting.PerformLayout();
            this.tbpReturn.ResumeLayout(false);
            this.tbpReturn.PerformLayout();
            this.tbpReturnPO.ResumeLayout(false);
            this.tbpReturnPO.PerformLayout();
            this.tbpProduction.ResumeLayout(false);
            this.tbcProduction.ResumeLayout(false);
            this.tbpPickReceipt.ResumeLayout(false);
            this.tbpPickReceipt.PerformLayout();
            this.tbpPickOrder.ResumeLayout(false);
            this.tbpPickOrder.PerformLayout();
            this.tbpSAPProductionReceipt.ResumeLayout(false);
            this.tbpSAPProductionReceipt.PerformLayout();
            this.tbpSAPProductionIssue.ResumeLayout(false);
            this.tbpSAPProductionIssue.PerformLayout();
            this.tbpSerialization.ResumeLayout(false);
            this.tbpSerialization.PerformLayout();
            this.tbpManager.ResumeLayout(false);
            this.tbpManager.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCommonConnectionPoolCleanupPeriod)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCommonReleaseConnectionIdleTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numManagerSemaphorWaitTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numManagerPackageInstructionConstanCountLayer)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
