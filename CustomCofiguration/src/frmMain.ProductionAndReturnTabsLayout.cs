/*
 * Lays out the return, production and serialization settings tabs, wiring most controls' change
 * events to CustomConfigSettingChanged.
 */
using System;
using System.Windows.Forms;

namespace CustomCofiguration
{
    public partial class frmMain
    {
        private void InitializeComponentPart4()
        {
            chbStockCountingAfterUpdateLineMarkAsCounted.TabIndex = 25;
            chbStockCountingAfterUpdateLineMarkAsCounted.Text = "Mark updated rows as counted during Stock Counting";
            chbStockCountingAfterUpdateLineMarkAsCounted.UseVisualStyleBackColor = true;
            chbStockCountingAfterUpdateLineMarkAsCounted.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbStockCountingCheckAutomaticallyChooseBinForBatch
            // 
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.AutoSize = true;
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.Location = new System.Drawing.Point(6, 99);
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.Name = "StockCountingCheckAutomaticallyChooseBinForBatch";
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.Size = new System.Drawing.Size(358, 17);
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.TabIndex = 8;
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.Text = "Stock Counting: automatically choose Bin Location on Batch scanning";
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.UseVisualStyleBackColor = true;
            this.chbStockCountingCheckAutomaticallyChooseBinForBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // tbpReturn
            // 
            this.tbpReturn.Controls.Add(this.lblReturnSelectWorkflowItemDetailsReturn);
            this.tbpReturn.Controls.Add(this.cmbReturnSelectWorkflowItemDetailsReturn);
            this.tbpReturn.Controls.Add(this.lblReturnAutoSelectLocationToReturn);
            this.tbpReturn.Controls.Add(this.cmbReturnAutoSelectLocationToReturn);
            this.tbpReturn.Controls.Add(this.chbReturnEnableAddingItemDifferentWarehouse);
            this.tbpReturn.Controls.Add(this.chbReturnForceManualQty);
            this.tbpReturn.Controls.Add(this.chbReturnScanDocNumDelivery);
            this.tbpReturn.Controls.Add(this.chbReturnItemOnlyFromBaseDocument);
            this.tbpReturn.Controls.Add(this.chbReturnNewReturnCustomerWarehouse);
            this.tbpReturn.Controls.Add(this.chbReturnShowCostDimensions);
            this.tbpReturn.Location = new System.Drawing.Point(4, 22);
            this.tbpReturn.Name = "tbpReturn";
            this.tbpReturn.Padding = new System.Windows.Forms.Padding(3);
            this.tbpReturn.Size = new System.Drawing.Size(1144, 487);
            this.tbpReturn.TabIndex = 0;
            this.tbpReturn.Text = "Return";
            this.tbpReturn.UseVisualStyleBackColor = true;
            // 
            // lblReturnSelectWorkflowItemDetailsReturn
            // 
            this.lblReturnSelectWorkflowItemDetailsReturn.AutoSize = true;
            this.lblReturnSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(3, 6);
            this.lblReturnSelectWorkflowItemDetailsReturn.Name = "lblReturnSelectWorkflowItemDetailsReturn";
            this.lblReturnSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(243, 13);
            this.lblReturnSelectWorkflowItemDetailsReturn.TabIndex = 24;
            this.lblReturnSelectWorkflowItemDetailsReturn.Text = "After picking Item, auto return to:";
            // 
            // cmbReturnSelectWorkflowItemDetailsReturn
            // 
            this.cmbReturnSelectWorkflowItemDetailsReturn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReturnSelectWorkflowItemDetailsReturn.FormattingEnabled = true;
            this.cmbReturnSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(268, 3);
            this.cmbReturnSelectWorkflowItemDetailsReturn.Name = "ReturnSelectWorkflowItemDetailsReturn";
            this.cmbReturnSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(284, 21);
            this.cmbReturnSelectWorkflowItemDetailsReturn.TabIndex = 26;
            this.cmbReturnSelectWorkflowItemDetailsReturn.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // lblReturnAutoSelectLocationToReturn
            // 
            this.lblReturnAutoSelectLocationToReturn.AutoSize = true;
            this.lblReturnAutoSelectLocationToReturn.Location = new System.Drawing.Point(3, 32);
            this.lblReturnAutoSelectLocationToReturn.Name = "lblReturnAutoSelectLocationToReturn";
            this.lblReturnAutoSelectLocationToReturn.Size = new System.Drawing.Size(233, 13);
            this.lblReturnAutoSelectLocationToReturn.TabIndex = 24;
            this.lblReturnAutoSelectLocationToReturn.Text = "Default Bin Location for Return document items:";
            // 
            // cmbReturnAutoSelectLocationToReturn
            // 
            this.cmbReturnAutoSelectLocationToReturn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReturnAutoSelectLocationToReturn.FormattingEnabled = true;
            this.cmbReturnAutoSelectLocationToReturn.Location = new System.Drawing.Point(268, 29);
            this.cmbReturnAutoSelectLocationToReturn.Name = "ReturnAutoSelectLocationToReturn";
            this.cmbReturnAutoSelectLocationToReturn.Size = new System.Drawing.Size(284, 21);
            this.cmbReturnAutoSelectLocationToReturn.TabIndex = 26;
            this.cmbReturnAutoSelectLocationToReturn.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnEnableAddingItemDifferentWarehouse
            // 
            this.chbReturnEnableAddingItemDifferentWarehouse.AutoSize = true;
            this.chbReturnEnableAddingItemDifferentWarehouse.Location = new System.Drawing.Point(6, 99);
            this.chbReturnEnableAddingItemDifferentWarehouse.Name = "ReturnEnableAddingItemDifferentWarehouse";
            this.chbReturnEnableAddingItemDifferentWarehouse.Size = new System.Drawing.Size(249, 17);
            this.chbReturnEnableAddingItemDifferentWarehouse.TabIndex = 35;
            this.chbReturnEnableAddingItemDifferentWarehouse.Text = "Enable adding Items from different Warehouses";
            this.chbReturnEnableAddingItemDifferentWarehouse.UseVisualStyleBackColor = true;
            this.chbReturnEnableAddingItemDifferentWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnForceManualQty
            // 
            this.chbReturnForceManualQty.AutoSize = true;
            this.chbReturnForceManualQty.Location = new System.Drawing.Point(6, 76);
            this.chbReturnForceManualQty.Name = "ReturnForceManualQty";
            this.chbReturnForceManualQty.Size = new System.Drawing.Size(130, 17);
            this.chbReturnForceManualQty.TabIndex = 25;
            this.chbReturnForceManualQty.Text = "Force manual quantity confirmation";
            this.chbReturnForceManualQty.UseVisualStyleBackColor = true;
            this.chbReturnForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnScanDocNumDelivery
            // 
            this.chbReturnScanDocNumDelivery.AutoSize = true;
            this.chbReturnScanDocNumDelivery.Location = new System.Drawing.Point(6, 53);
            this.chbReturnScanDocNumDelivery.Name = "ReturnScanDocNumDelivery";
            this.chbReturnScanDocNumDelivery.Size = new System.Drawing.Size(228, 17);
            this.chbReturnScanDocNumDelivery.TabIndex = 25;
            this.chbReturnScanDocNumDelivery.Text = "Scan DocNum on Delivery selection window";
            this.chbReturnScanDocNumDelivery.UseVisualStyleBackColor = true;
            this.chbReturnScanDocNumDelivery.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnItemOnlyFromBaseDocument
            // 
            this.chbReturnItemOnlyFromBaseDocument.AutoSize = true;
            this.chbReturnItemOnlyFromBaseDocument.Location = new System.Drawing.Point(6, 122);
            this.chbReturnItemOnlyFromBaseDocument.Name = "ReturnItemOnlyFromBaseDocument";
            this.chbReturnItemOnlyFromBaseDocument.Size = new System.Drawing.Size(207, 17);
            this.chbReturnItemOnlyFromBaseDocument.TabIndex = 25;
            this.chbReturnItemOnlyFromBaseDocument.Text = "Return Items only from base document";
            this.chbReturnItemOnlyFromBaseDocument.UseVisualStyleBackColor = true;
            // 
            // chbReturnNewReturnCustomerWarehouse
            // 
            this.chbReturnNewReturnCustomerWarehouse.AutoSize = true;
            this.chbReturnNewReturnCustomerWarehouse.Location = new System.Drawing.Point(6, 145);
            this.chbReturnNewReturnCustomerWarehouse.Name = "ReturnNewReturnCustomerWarehouse";
            this.chbReturnNewReturnCustomerWarehouse.Size = new System.Drawing.Size(207, 17);
            this.chbReturnNewReturnCustomerWarehouse.TabIndex = 25;
            this.chbReturnNewReturnCustomerWarehouse.Text = "New Return: Customer-Warehouse workflow";
            this.chbReturnNewReturnCustomerWarehouse.UseVisualStyleBackColor = true;
            this.chbReturnNewReturnCustomerWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnShowCostDimensions
            // 
            this.chbReturnShowCostDimensions.AutoSize = true;
            this.chbReturnShowCostDimensions.Location = new System.Drawing.Point(6, 168);
            this.chbReturnShowCostDimensions.Name = "ReturnShowCostDimensions";
            this.chbReturnShowCostDimensions.Size = new System.Drawing.Size(134, 17);
            this.chbReturnShowCostDimensions.TabIndex = 24;
            this.chbReturnShowCostDimensions.Text = "Show Cost Dimensions";
            this.chbReturnShowCostDimensions.UseVisualStyleBackColor = true;
            this.chbReturnShowCostDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // tbpReturnPO
            // 
            this.tbpReturnPO.Controls.Add(this.lblReturnPOSelectWorkflowItemDetailsReturn);
            this.tbpReturnPO.Controls.Add(this.cmbReturnPOSelectWorkflowItemDetailsReturn);
            this.tbpReturnPO.Controls.Add(this.chbReturnPOEnableAddingItemDifferentWarehouse);
            this.tbpReturnPO.Controls.Add(this.chbReturnPOForceManualQty);
            this.tbpReturnPO.Controls.Add(this.chbReturnPOScanDocNumGoodsReceiptPO);
            this.tbpReturnPO.Controls.Add(this.chbReturnPOItemOnlyFromBaseDocument);
            this.tbpReturnPO.Controls.Add(this.chbReturnPONewReturnSupplierWarehouse);
            this.tbpReturnPO.Controls.Add(this.chbReturnPOShowCostDimensions);
            this.tbpReturnPO.Location = new System.Drawing.Point(4, 22);
            this.tbpReturnPO.Name = "tbpReturnPO";
            this.tbpReturnPO.Padding = new System.Windows.Forms.Padding(3);
            this.tbpReturnPO.Size = new System.Drawing.Size(1144, 487);
            this.tbpReturnPO.TabIndex = 0;
            this.tbpReturnPO.Text = "Return GRPO";
            this.tbpReturnPO.UseVisualStyleBackColor = true;
            // 
            // lblReturnPOSelectWorkflowItemDetailsReturn
            // 
            this.lblReturnPOSelectWorkflowItemDetailsReturn.AutoSize = true;
            this.lblReturnPOSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(3, 6);
            this.lblReturnPOSelectWorkflowItemDetailsReturn.Name = "lblReturnPOSelectWorkflowItemDetailsReturn";
            this.lblReturnPOSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(243, 13);
            this.lblReturnPOSelectWorkflowItemDetailsReturn.TabIndex = 24;
            this.lblReturnPOSelectWorkflowItemDetailsReturn.Text = "After picking, auto return to:";
            // 
            // cmbReturnPOSelectWorkflowItemDetailsReturn
            // 
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.FormattingEnabled = true;
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(280, 3);
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.Name = "ReturnPOSelectWorkflowItemDetailsReturn";
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(220, 21);
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.TabIndex = 26;
            this.cmbReturnPOSelectWorkflowItemDetailsReturn.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnPOEnableAddingItemDifferentWarehouse
            // 
            this.chbReturnPOEnableAddingItemDifferentWarehouse.AutoSize = true;
            this.chbReturnPOEnableAddingItemDifferentWarehouse.Location = new System.Drawing.Point(6, 76);
            this.chbReturnPOEnableAddingItemDifferentWarehouse.Name = "ReturnPOEnableAddingItemDifferentWarehouse";
            this.chbReturnPOEnableAddingItemDifferentWarehouse.Size = new System.Drawing.Size(249, 17);
            this.chbReturnPOEnableAddingItemDifferentWarehouse.TabIndex = 35;
            this.chbReturnPOEnableAddingItemDifferentWarehouse.Text = "Enable adding Items from different Warehouses";
            this.chbReturnPOEnableAddingItemDifferentWarehouse.UseVisualStyleBackColor = true;
            this.chbReturnPOEnableAddingItemDifferentWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnPOForceManualQty
            // 
            this.chbReturnPOForceManualQty.AutoSize = true;
            this.chbReturnPOForceManualQty.Location = new System.Drawing.Point(6, 53);
            this.chbReturnPOForceManualQty.Name = "ReturnPOForceManualQty";
            this.chbReturnPOForceManualQty.Size = new System.Drawing.Size(130, 17);
            this.chbReturnPOForceManualQty.TabIndex = 25;
            this.chbReturnPOForceManualQty.Text = "Force manual quantity confirmation";
            this.chbReturnPOForceManualQty.UseVisualStyleBackColor = true;
            this.chbReturnPOForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnPOScanDocNumGoodsReceiptPO
            // 
            this.chbReturnPOScanDocNumGoodsReceiptPO.AutoSize = true;
            this.chbReturnPOScanDocNumGoodsReceiptPO.Location = new System.Drawing.Point(6, 30);
            this.chbReturnPOScanDocNumGoodsReceiptPO.Name = "ReturnPOScanDocNumGoodsReceiptPO";
            this.chbReturnPOScanDocNumGoodsReceiptPO.Size = new System.Drawing.Size(279, 17);
            this.chbReturnPOScanDocNumGoodsReceiptPO.TabIndex = 25;
            this.chbReturnPOScanDocNumGoodsReceiptPO.Text = "Scan DocNum on Goods Receipt PO selection window";
            this.chbReturnPOScanDocNumGoodsReceiptPO.UseVisualStyleBackColor = true;
            this.chbReturnPOScanDocNumGoodsReceiptPO.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnPOItemOnlyFromBaseDocument
            // 
            this.chbReturnPOItemOnlyFromBaseDocument.AutoSize = true;
            this.chbReturnPOItemOnlyFromBaseDocument.Location = new System.Drawing.Point(6, 99);
            this.chbReturnPOItemOnlyFromBaseDocument.Name = "ReturnPOItemOnlyFromBaseDocument";
            this.chbReturnPOItemOnlyFromBaseDocument.Size = new System.Drawing.Size(207, 17);
            this.chbReturnPOItemOnlyFromBaseDocument.TabIndex = 0;
            this.chbReturnPOItemOnlyFromBaseDocument.Text = "Return Items only from base document";
            this.chbReturnPOItemOnlyFromBaseDocument.UseVisualStyleBackColor = true;
            // 
            // chbReturnPONewReturnSupplierWarehouse
            // 
            this.chbReturnPONewReturnSupplierWarehouse.AutoSize = true;
            this.chbReturnPONewReturnSupplierWarehouse.Location = new System.Drawing.Point(6, 122);
            this.chbReturnPONewReturnSupplierWarehouse.Name = "ReturnPONewReturnSupplierWarehouse";
            this.chbReturnPONewReturnSupplierWarehouse.Size = new System.Drawing.Size(207, 17);
            this.chbReturnPONewReturnSupplierWarehouse.TabIndex = 0;
            this.chbReturnPONewReturnSupplierWarehouse.Text = "New Return PO: Supplier-Warehouse workflow";
            this.chbReturnPONewReturnSupplierWarehouse.UseVisualStyleBackColor = true;
            this.chbReturnPONewReturnSupplierWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbReturnPOShowCostDimensions
            // 
            this.chbReturnPOShowCostDimensions.AutoSize = true;
            this.chbReturnPOShowCostDimensions.Location = new System.Drawing.Point(6, 145);
            this.chbReturnPOShowCostDimensions.Name = "ReturnPOShowCostDimensions";
            this.chbReturnPOShowCostDimensions.Size = new System.Drawing.Size(134, 17);
            this.chbReturnPOShowCostDimensions.TabIndex = 24;
            this.chbReturnPOShowCostDimensions.Text = "Show Cost Dimensions";
            this.chbReturnPOShowCostDimensions.UseVisualStyleBackColor = true;
            this.chbReturnPOShowCostDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            //
            // tbpProduction
            //
            this.tbpProduction.Controls.Add(this.tbcProduction);
            this.tbpProduction.Location = new System.Drawing.Point(4, 22);
            this.tbpProduction.Name = "tbpProduction";
            this.tbpProduction.Padding = new System.Windows.Forms.Padding(3);
            this.tbpProduction.Size = new System.Drawing.Size(1144, 487);
            this.tbpProduction.TabIndex = 0;
            this.tbpProduction.Text = "Production";
            this.tbpProduction.UseVisualStyleBackColor = true;
            // 
            // tbcProduction
            // 
            this.tbcProduction.Controls.Add(this.tbpPickReceipt);
            this.tbcProduction.Controls.Add(this.tbpPickOrder);
            this.tbcProduction.Controls.Add(this.tbpSAPProductionReceipt);
            this.tbcProduction.Controls.Add(this.tbpSAPProductionIssue);
            this.tbcProduction.Location = new System.Drawing.Point(0, 0);
            this.tbcProduction.Name = "tbcProduction";
            this.tbcProduction.SelectedIndex = 0;
            this.tbcProduction.Size = new System.Drawing.Size(1148, 487);
            this.tbcProduction.TabIndex = 7;

            // 
            // tbpPickReceipt
            // 
            this.tbpPickReceipt.Controls.Add(this.btnPfPickReceiptSURequiredFields);
            this.tbpPickReceipt.Controls.Add(this.tbxPFSURequiredFields);
            this.tbpPickReceipt.Controls.Add(this.chbPFAutoReceiptFromProductionOnSuccesfullScan);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptAlwaysDefaultBin);
            this.tbpPickReceipt.Controls.Add(this.cmbPFPickReceiptSUDefaulltAction);
            this.tbpPickReceipt.Controls.Add(this.label13);
            this.tbpPickReceipt.Controls.Add(this.chbPFEnableReceiptFromProductionOnDataLvl);
            this.tbpPickReceipt.Controls.Add(this.chbPickReceiptShowOnlyPickedItems);
            this.tbpPickReceipt.Controls.Add(this.chbNoBatchGen);
            this.tbpPickReceipt.Controls.Add(this.chbPFCopyAvailableQuantitiesPickReceipt);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch);
            this.tbpPickReceipt.Controls.Add(this.lblPickReceiptPickBatchExtraFieldSqlQuery);
            this.tbpPickReceipt.Controls.Add(this.btnPickReceiptPickBatchExtraFieldSqlQuery);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptShowOnlyFinalGoodItem);
            this.tbpPickReceipt.Controls.Add(this.chbPFBlockCreationNewPickReceipts);
            this.tbpPickReceipt.Controls.Add(this.chbPFPickReceiptScanDocNumBaseDocument);
            this.tbpPickReceipt.Controls.Add(this.lblPFPickReceiptPopUpTimer);
            this.tbpPickReceipt.Controls.Add(this.cmbPFPickReceiptPopUpTimerCheckPoint);
            this.tbpPickReceipt.Controls.Add(this.btnPFPickReceiptPopUpTimerLoadSQL);
            this.tbpPickReceipt.Location = new System.Drawing.Point(4, 22);
            this.tbpPickReceipt.Name = "tbpPickReceipt";
            this.tbpPickReceipt.Size = new System.Drawing.Size(1140, 461);
            this.tbpPickReceipt.TabIndex = 7;
            this.tbpPickReceipt.Text = "PF Pick Receipt";
            this.tbpPickReceipt.UseVisualStyleBackColor = true;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(3, 7);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(153, 13);
            this.label13.TabIndex = 36;
            this.label13.Text = "Pick Receipt SU default action";
            // 
            // cmbPFPickReceiptSUDefaulltAction
            // 
            this.cmbPFPickReceiptSUDefaulltAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPFPickReceiptSUDefaulltAction.FormattingEnabled = true;
            this.cmbPFPickReceiptSUDefaulltAction.Location = new System.Drawing.Point(218, 4);
            this.cmbPFPickReceiptSUDefaulltAction.Name = "PFPickReceiptSUDefaultAction";
            this.cmbPFPickReceiptSUDefaulltAction.Size = new System.Drawing.Size(184, 21);
            this.cmbPFPickReceiptSUDefaulltAction.TabIndex = 37;
            this.cmbPFPickReceiptSUDefaulltAction.SelectedIndexChanged += new System.EventHandler(this.cmbPFPickReceiptSUDefaulltAction_SelectedIndexChanged);
            this.cmbPFPickReceiptSUDefaulltAction.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            this.tbxPFSURequiredFields.Enabled = false;
            this.tbxPFSURequiredFields.Location = new System.Drawing.Point(408, 4);
            this.tbxPFSURequiredFields.Name = "PFPickReceiptDefaultSUActionFields";
            this.tbxPFSURequiredFields.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            this.tbxPFSURequiredFields.Size = new System.Drawing.Size(120, 20);
            this.tbxPFSURequiredFields.TabIndex = 40;
            this.btnPfPickReceiptSURequiredFields.Location = new System.Drawing.Point(534, 3);
            this.btnPfPickReceiptSURequiredFields.Name = "btnPfPickReceiptSURequiredFields";
            this.btnPfPickReceiptSURequiredFields.Size = new System.Drawing.Size(23, 23);
            this.btnPfPickReceiptSURequiredFields.TabIndex = 41;
            this.btnPfPickReceiptSURequiredFields.Text = "-";
            this.btnPfPickReceiptSURequiredFields.UseVisualStyleBackColor = true;
            this.btnPfPickReceiptSURequiredFields.Click += new System.EventHandler(this.btnPfPickReceiptSURequiredFields_Click);
            // 
            // lblPFPickReceiptPopUpTimer
            // 
            this.lblPFPickReceiptPopUpTimer.AutoSize = true;
            this.lblPFPickReceiptPopUpTimer.Location = new System.Drawing.Point(3, 30);
            this.lblPFPickReceiptPopUpTimer.Name = "lblPFPickReceiptPopUpTimer";
            this.lblPFPickReceiptPopUpTimer.Size = new System.Drawing.Size(205, 13);
            this.lblPFPickReceiptPopUpTimer.TabIndex = 15;
            this.lblPFPickReceiptPopUpTimer.Text = "PF Pick Receipt PopUp Timer checkpoint";
            // 
            // cmbPFPickReceiptPopUpTimerCheckPoint
            // 
            this.cmbPFPickReceiptPopUpTimerCheckPoint.DisplayMember = "Key";
            this.cmbPFPickReceiptPopUpTimerCheckPoint.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPFPickReceiptPopUpTimerCheckPoint.FormattingEnabled = true;
            this.cmbPFPickReceiptPopUpTimerCheckPoint.Location = new System.Drawing.Point(218, 27);
            this.cmbPFPickReceiptPopUpTimerCheckPoint.Name = "PFPickReceiptPopUpTimerCheckPoint";
            this.cmbPFPickReceiptPopUpTimerCheckPoint.Size = new System.Drawing.Size(184, 21);
            this.cmbPFPickReceiptPopUpTimerCheckPoint.TabIndex = 36;
            this.cmbPFPickReceiptPopUpTimerCheckPoint.ValueMember = "Value";
            this.cmbPFPickReceiptPopUpTimerCheckPoint.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // btnPFPickReceiptPopUpTimerLoadSQL
            // 
            this.btnPFPickReceiptPopUpTimerLoadSQL.Location = new System.Drawing.Point(408, 27);
            this.btnPFPickReceiptPopUpTimerLoadSQL.Name = "btnPFPickReceiptPopUpTimerLoadSQL";
            this.btnPFPickReceiptPopUpTimerLoadSQL.Size = new System.Drawing.Size(149, 23);
            this.btnPFPickReceiptPopUpTimerLoadSQL.TabIndex = 28;
            this.btnPFPickReceiptPopUpTimerLoadSQL.Text = "Load";
            this.btnPFPickReceiptPopUpTimerLoadSQL.UseVisualStyleBackColor = true;
            this.btnPFPickReceiptPopUpTimerLoadSQL.Click += new System.EventHandler(this.btnPFPickReceiptPopUpTimerLoadSQL_Click);

            // 
            // lblPickReceiptPickBatchExtraFieldSqlQuery
            // 
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.AutoSize = true;
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.Location = new System.Drawing.Point(3, 53);
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.Name = "lblPickReceiptPickBatchExtraFieldSqlQuery";
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.Size = new System.Drawing.Size(300, 13);
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.TabIndex = 24;
            this.lblPickReceiptPickBatchExtraFieldSqlQuery.Text = "Show extra SQL query field on Pick Receipt - Pick Batch WorkFlow";
            // 
            // btnPickReceiptPickBatchExtraFieldSqlQuery
            // 
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.Location = new System.Drawing.Point(408, 50);
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.Name = "btnPickReceiptPickBatchExtraFieldSqlQuery";
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.Size = new System.Drawing.Size(149, 23);
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.TabIndex = 28;
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.Text = "Load";
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.UseVisualStyleBackColor = true;
            this.btnPickReceiptPickBatchExtraFieldSqlQuery.Click += new System.EventHandler(this.btnPickReceiptPickBatchExtraFieldSqlQuery_Click);
            // 
            // chbNoBatchGen
            // 
            this.chbNoBatchGen.AutoSize = true;
            this.chbNoBatchGen.Location = new System.Drawing.Point(6, 80);
            this.chbNoBatchGen.Name = "DoNotGenBatchOnPickReceiptOnSave";
            this.chbNoBatchGen.Size = new System.Drawing.Size(314, 17);
            this.chbNoBatchGen.TabIndex = 9;
            this.chbNoBatchGen.Text = "No automatic Batch generation on saving Pick Receipt";
            this.chbNoBatchGen.UseVisualStyleBackColor = true;
            this.chbNoBatchGen.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch
            // 
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.AutoSize = true;
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.Location = new System.Drawing.Point(6, 103);
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.Name = "PFPickReceiptCleanBatchAndQuantityAfterPickBatch";
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.Size = new System.Drawing.Size(281, 17);
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.TabIndex = 46;
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.Text = "Pick Receipt: clear Batch and quantity box after receipt";
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPickReceiptShowOnlyPickedItems
            // 
            this.chbPickReceiptShowOnlyPickedItems.AutoSize = true;
            this.chbPickReceiptShowOnlyPickedItems.Location = new System.Drawing.Point(6, 126);
            this.chbPickReceiptShowOnlyPickedItems.Name = "PickReceiptShowOnlyPickedItems";
            this.chbPickReceiptShowOnlyPickedItems.Size = new System.Drawing.Size(138, 17);
            this.chbPickReceiptShowOnlyPickedItems.TabIndex = 10;
            this.chbPickReceiptShowOnlyPickedItems.Text = "Show only picked Items";
            this.chbPickReceiptShowOnlyPickedItems.UseVisualStyleBackColor = true;
            this.chbPickReceiptShowOnlyPickedItems.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            //chbPFEnableReceiptFromProductionOnDataLvl
            // 
            this.chbPFEnableReceiptFromProductionOnDataLvl.AutoSize = true;
            this.chbPFEnableReceiptFromProductionOnDataLvl.Location = new System.Drawing.Point(6, 149);
            this.chbPFEnableReceiptFromProductionOnDataLvl.Name = "PFEnableReceiptFromProductionOnDataLvl";
            this.chbPFEnableReceiptFromProductionOnDataLvl.Size = new System.Drawing.Size(282, 17);
            this.chbPFEnableReceiptFromProductionOnDataLvl.TabIndex = 35;
            this.chbPFEnableReceiptFromProductionOnDataLvl.Text = "Enable receipt only from production on data entry level";
            this.chbPFEnableReceiptFromProductionOnDataLvl.UseVisualStyleBackColor = true;
            this.chbPFEnableReceiptFromProductionOnDataLvl.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFAutoReceiptFromProductionOnSuccesfullScan
            // 
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.AutoSize = true;
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.Location = new System.Drawing.Point(6, 172);
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.Name = "PFPickReceiptTryReceiptOnSucsessfulScan";
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.Size = new System.Drawing.Size(246, 17);
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.TabIndex = 39;
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.Text = "Try receipt from production on successful scan";
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.UseVisualStyleBackColor = true;
            this.chbPFAutoReceiptFromProductionOnSuccesfullScan.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFCopyAvailableQuantitiesPickReceipt
            // 
            this.chbPFCopyAvailableQuantitiesPickReceipt.AutoSize = true;
            this.chbPFCopyAvailableQuantitiesPickReceipt.Location = new System.Drawing.Point(6, 195);
            this.chbPFCopyAvailableQuantitiesPickReceipt.Name = "PFCopyAvailableQuantitiesPickReceipt";
            this.chbPFCopyAvailableQuantitiesPickReceipt.Size = new System.Drawing.Size(292, 17);
            this.chbPFCopyAvailableQuantitiesPickReceipt.TabIndex = 10;
            this.chbPFCopyAvailableQuantitiesPickReceipt.Text = "Copy available quantities to Quantity box in Pick Receipt";
            this.chbPFCopyAvailableQuantitiesPickReceipt.UseVisualStyleBackColor = true;
            this.chbPFCopyAvailableQuantitiesPickReceipt.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptAlwaysDefaultBin
            // 
            this.chbPFPickReceiptAlwaysDefaultBin.AutoSize = true;
            this.chbPFPickReceiptAlwaysDefaultBin.Location = new System.Drawing.Point(6, 218);
            this.chbPFPickReceiptAlwaysDefaultBin.Name = "PFPickReceiptAlwaysToDefaultBin";
            this.chbPFPickReceiptAlwaysDefaultBin.Size = new System.Drawing.Size(239, 17);
            this.chbPFPickReceiptAlwaysDefaultBin.TabIndex = 38;
            this.chbPFPickReceiptAlwaysDefaultBin.Text = "Receipt From Production always to default Bin";
            this.chbPFPickReceiptAlwaysDefaultBin.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptAlwaysDefaultBin.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch
            // 
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.AutoSize = true;
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.Location = new System.Drawing.Point(6, 241);
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.Name = "PFPickReceiptReturnToDocDetailsWhenSaveOneBatch";
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.Size = new System.Drawing.Size(371, 17);
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.TabIndex = 10;
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.Text = "Pick Receipt - Return to main Document Details window after Batch receipt";
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptCreateNewPickListWhenAddNewMOR
            // 
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.AutoSize = true;
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.Location = new System.Drawing.Point(6, 264);
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.Name = "PFPickReceiptCreateNewPickListWhenAddNewMOR";
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.Size = new System.Drawing.Size(268, 17);
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.TabIndex = 10;
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.Text = "Create new Pick List when each new MOR is added";
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptCreateNewPickListWhenAddNewMOR.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch
            // 
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.AutoSize = true;
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Location = new System.Drawing.Point(6, 287);
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Name = "PFPickReceiptDontUpdatePickListEachTimeWhenPickBatch";
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Size = new System.Drawing.Size(258, 17);
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.TabIndex = 10;
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Text = "Don't update Pick List each time a Batch is picked";
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptShowOnlyFinalGoodItem
            // 
            this.chbPFPickReceiptShowOnlyFinalGoodItem.AutoSize = true;
            this.chbPFPickReceiptShowOnlyFinalGoodItem.Location = new System.Drawing.Point(6, 310);
            this.chbPFPickReceiptShowOnlyFinalGoodItem.Name = "PFPickReceiptShowOnlyFinalGoodItem";
            this.chbPFPickReceiptShowOnlyFinalGoodItem.Size = new System.Drawing.Size(152, 17);
            this.chbPFPickReceiptShowOnlyFinalGoodItem.TabIndex = 46;
            this.chbPFPickReceiptShowOnlyFinalGoodItem.Text = "Show only Final Good Item";
            this.chbPFPickReceiptShowOnlyFinalGoodItem.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptShowOnlyFinalGoodItem.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFBlockCreationNewPickReceipts
            // 
            this.chbPFBlockCreationNewPickReceipts.AutoSize = true;
            this.chbPFBlockCreationNewPickReceipts.Location = new System.Drawing.Point(632, 3);
            this.chbPFBlockCreationNewPickReceipts.Name = "PFBlockCreationNewPickReceipts";
            this.chbPFBlockCreationNewPickReceipts.Size = new System.Drawing.Size(198, 17);
            this.chbPFBlockCreationNewPickReceipts.TabIndex = 46;
            this.chbPFBlockCreationNewPickReceipts.Text = "Block creation of new Pick Receipts";
            this.chbPFBlockCreationNewPickReceipts.UseVisualStyleBackColor = true;
            this.chbPFBlockCreationNewPickReceipts.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickReceiptScanDocNumBaseDocument
            // 
            this.chbPFPickReceiptScanDocNumBaseDocument.AutoSize = true;
            this.chbPFPickReceiptScanDocNumBaseDocument.Location = new System.Drawing.Point(632, 26);
            this.chbPFPickReceiptScanDocNumBaseDocument.Name = "PFPickReceiptScanDocNumBaseDocument";
            this.chbPFPickReceiptScanDocNumBaseDocument.Size = new System.Drawing.Size(190, 17);
            this.chbPFPickReceiptScanDocNumBaseDocument.TabIndex = 46;
            this.chbPFPickReceiptScanDocNumBaseDocument.Text = "Scan DocNum on Base Document";
            this.chbPFPickReceiptScanDocNumBaseDocument.UseVisualStyleBackColor = true;
            this.chbPFPickReceiptScanDocNumBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // tbpPickOrder
            // 
            this.tbpPickOrder.Controls.Add(this.chbPFBlockIssueMoreThanOnOrder);
            this.tbpPickOrder.Controls.Add(this.chbPFPickOrderScanDocNumBaseDocument);
            this.tbpPickOrder.Controls.Add(this.chbPFCopyAvailableQuantitiesPickOrder);
            this.tbpPickOrder.Controls.Add(this.chbPFBlockCreationNewPickOrders);
            this.tbpPickOrder.Controls.Add(this.lblPFPickOrderPopUpTimer);
            this.tbpPickOrder.Controls.Add(this.cmbPFPickOrderPopUpTimerCheckPoint);
            this.tbpPickOrder.Controls.Add(this.btnPFPickOrderPopUpTimerLoadSQL);
            this.tbpPickOrder.Controls.Add(this.chbPFPickOrderEnableSubstitutesItem);
            this.tbpPickOrder.Location = new System.Drawing.Point(4, 22);
            this.tbpPickOrder.Name = "tbpPickOrder";
            this.tbpPickOrder.Size = new System.Drawing.Size(1140, 461);
            this.tbpPickOrder.TabIndex = 7;
            this.tbpPickOrder.Text = "PF Pick Order";
            this.tbpPickOrder.UseVisualStyleBackColor = true;
            // 
            // lblPFPickOrderPopUpTimer
            // 
            this.lblPFPickOrderPopUpTimer.AutoSize = true;
            this.lblPFPickOrderPopUpTimer.Location = new System.Drawing.Point(3, 7);
            this.lblPFPickOrderPopUpTimer.Name = "lblPFPickOrderPopUpTimer";
            this.lblPFPickOrderPopUpTimer.Size = new System.Drawing.Size(194, 13);
            this.lblPFPickOrderPopUpTimer.TabIndex = 15;
            this.lblPFPickOrderPopUpTimer.Text = "PF Pick Order PopUp Timer checkpoint";
            // 
            // cmbPFPickOrderPopUpTimerCheckPoint
            // 
            this.cmbPFPickOrderPopUpTimerCheckPoint.DisplayMember = "Key";
            this.cmbPFPickOrderPopUpTimerCheckPoint.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPFPickOrderPopUpTimerCheckPoint.FormattingEnabled = true;
            this.cmbPFPickOrderPopUpTimerCheckPoint.Location = new System.Drawing.Point(218, 4);
            this.cmbPFPickOrderPopUpTimerCheckPoint.Name = "PFPickOrderPopUpTimerCheckPoint";
            this.cmbPFPickOrderPopUpTimerCheckPoint.Size = new System.Drawing.Size(184, 21);
            this.cmbPFPickOrderPopUpTimerCheckPoint.TabIndex = 36;
            this.cmbPFPickOrderPopUpTimerCheckPoint.ValueMember = "Value";
            this.cmbPFPickOrderPopUpTimerCheckPoint.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // btnPFPickOrderPopUpTimerLoadSQL
            // 
            this.btnPFPickOrderPopUpTimerLoadSQL.Location = new System.Drawing.Point(408, 4);
            this.btnPFPickOrderPopUpTimerLoadSQL.Name = "btnPFPickOrderPopUpTimerLoadSQL";
            this.btnPFPickOrderPopUpTimerLoadSQL.Size = new System.Drawing.Size(149, 23);
            this.btnPFPickOrderPopUpTimerLoadSQL.TabIndex = 28;
            this.btnPFPickOrderPopUpTimerLoadSQL.Text = "Load";
            this.btnPFPickOrderPopUpTimerLoadSQL.UseVisualStyleBackColor = true;
            this.btnPFPickOrderPopUpTimerLoadSQL.Click += new System.EventHandler(this.btnPFPickOrderPopUpTimerLoadSQL_Click);
            // 
            // chbPFCopyAvailableQuantitiesPickOrder
            // 
            this.chbPFCopyAvailableQuantitiesPickOrder.AutoSize = true;
            this.chbPFCopyAvailableQuantitiesPickOrder.Location = new System.Drawing.Point(6, 34);
            this.chbPFCopyAvailableQuantitiesPickOrder.Name = "PFCopyAvailableQuantitiesPickOrder";
            this.chbPFCopyAvailableQuantitiesPickOrder.Size = new System.Drawing.Size(281, 17);
            this.chbPFCopyAvailableQuantitiesPickOrder.TabIndex = 10;
            this.chbPFCopyAvailableQuantitiesPickOrder.Text = "Copy available quantities to Quantity box in Pick Order";
            this.chbPFCopyAvailableQuantitiesPickOrder.UseVisualStyleBackColor = true;
            this.chbPFCopyAvailableQuantitiesPickOrder.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // chbPFPickOrderEnableSubstitutesItem
            // 
            this.chbPFPickOrderEnableSubstitutesItem.AutoSize = true;
            this.chbPFPickOrderEnableSubstitutesItem.Location = new System.Drawing.Point(6, 57);
            this.chbPFPickOrderEnableSubstitutesItem.Name = "PFPickOrderEnableSubstitutesItem";
            this.chbPFPickOrderEnableSubstitutesItem.Size = new System.Drawing.Size(175, 17);
            this.chbPFPickOrderEnableSubstitutesItem.TabIndex = 46;
            this.chbPFPickOrderEnableSubstitutesItem.Text = "Enable Substitutes Items in Pick Order";
            this.chbPFPickOrderEnableSubstitutesItem.UseVisualStyleBackColor = true;
            this.chbPFPickOrderEnableSubstitutesItem.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // chbPFBlockCreationNewPickOrders
            // 
            this.chbPFBlockCreationNewPickOrders.AutoSize = true;
            this.chbPFBlockCreationNewPickOrders.Location = new System.Drawing.Point(632, 3);
            this.chbPFBlockCreationNewPickOrders.Name = "PFBlockCreationNewPickOrders";
            this.chbPFBlockCreationNewPickOrders.Size = new System.Drawing.Size(187, 17);
            this.chbPFBlockCreationNewPickOrders.TabIndex = 46;
            this.chbPFBlockCreationNewPickOrders.Text = "Block creation of new Pick Orders";
            this.chbPFBlockCreationNewPickOrders.UseVisualStyleBackColor = true;
            this.chbPFBlockCreationNewPickOrders.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbPFPickOrderScanDocNumBaseDocument
            // 
            this.chbPFPickOrderScanDocNumBaseDocument.AutoSize = true;
            this.chbPFPickOrderScanDocNumBaseDocument.Location = new System.Drawing.Point(632, 26);
            this.chbPFPickOrderScanDocNumBaseDocument.Name = "PFPickOrderScanDocNumBaseDocument";
            this.chbPFPickOrderScanDocNumBaseDocument.Size = new System.Drawing.Size(190, 17);
            this.chbPFPickOrderScanDocNumBaseDocument.TabIndex = 46;
            this.chbPFPickOrderScanDocNumBaseDocument.Text = "Scan DocNum on Base Document";
            this.chbPFPickOrderScanDocNumBaseDocument.UseVisualStyleBackColor = true;
            this.chbPFPickOrderScanDocNumBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            //
            // chbPFBlockIssueMoreThanOnOrder
            // 
            this.chbPFBlockIssueMoreThanOnOrder.AutoSize = true;
            this.chbPFBlockIssueMoreThanOnOrder.Location = new System.Drawing.Point(632, 49);
            this.chbPFBlockIssueMoreThanOnOrder.Name = "PFBlockIssueMoreThanOnOrder";
            this.chbPFBlockIssueMoreThanOnOrder.Size = new System.Drawing.Size(180, 17);
            this.chbPFBlockIssueMoreThanOnOrder.TabIndex = 47;
            this.chbPFBlockIssueMoreThanOnOrder.Text = "Block issuing more than on order";
            this.chbPFBlockIssueMoreThanOnOrder.UseVisualStyleBackColor = true;
            this.chbPFBlockIssueMoreThanOnOrder.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // tbpSAPProductionReceipt
            // 
            this.tbpSAPProductionReceipt.Controls.Add(this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn);
            this.tbpSAPProductionReceipt.Controls.Add(this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptForceManualQty);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptScanDocNumBaseDocument);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptAllowOnlyOneBatch);
            this.tbpSAPProductionReceipt.Controls.Add(this.chbSAPProductionReceiptKeepSelectedBinLocation);
            this.tbpSAPProductionReceipt.Location = new System.Drawing.Point(4, 22);
            this.tbpSAPProductionReceipt.Name = "tbpSAPProductionReceipt";
            this.tbpSAPProductionReceipt.Padding = new System.Windows.Forms.Padding(3);
            this.tbpSAPProductionReceipt.Size = new System.Drawing.Size(1140, 461);
            this.tbpSAPProductionReceipt.TabIndex = 0;
            this.tbpSAPProductionReceipt.Text = "SAP Production Receipt";
            this.tbpSAPProductionReceipt.UseVisualStyleBackColor = true;
            // 
            // lblSAPProductionReceiptSelectWorkflowItemDetailsReturn
            // 
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.AutoSize = true;
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(6, 9);
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.Name = "lblSAPProductionReceiptSelectWorkflowItemDetailsReturn";
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(243, 13);
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.TabIndex = 24;
            this.lblSAPProductionReceiptSelectWorkflowItemDetailsReturn.Text = "After picking, auto return to:";
            // 
            // cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn
            // 
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.DisplayMember = "Key";
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.FormattingEnabled = true;
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(265, 6);
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.Name = "SAPProductionReceiptSelectWorkflowItemDetailsReturn";
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(297, 21);
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.TabIndex = 26;
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.ValueMember = "Value";
            this.cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSAPProductionReceiptForceManualQty
            // 
            this.chbSAPProductionReceiptForceManualQty.AutoSize = true;
            this.chbSAPProductionReceiptForceManualQty.Location = new System.Drawing.Point(9, 35);
            this.chbSAPProductionReceiptForceManualQty.Name = "SAPProductionReceiptForceManualQty";
            this.chbSAPProductionReceiptForceManualQty.Size = new System.Drawing.Size(130, 17);
            this.chbSAPProductionReceiptForceManualQty.TabIndex = 25;
            this.chbSAPProductionReceiptForceManualQty.Text = "Force manual quantity confirmation";
            this.chbSAPProductionReceiptForceManualQty.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionReceiptScanDocNumBaseDocument
            // 
            this.chbSAPProductionReceiptScanDocNumBaseDocument.AutoSize = true;
            this.chbSAPProductionReceiptScanDocNumBaseDocument.Location = new System.Drawing.Point(9, 81);
            this.chbSAPProductionReceiptScanDocNumBaseDocument.Name = "SAPProductionReceiptScanDocNumBaseDocument";
            this.chbSAPProductionReceiptScanDocNumBaseDocument.Size = new System.Drawing.Size(266, 17);
            this.chbSAPProductionReceiptScanDocNumBaseDocument.TabIndex = 25;
            this.chbSAPProductionReceiptScanDocNumBaseDocument.Text = "Scan DocNum on Base Document selection window";
            this.chbSAPProductionReceiptScanDocNumBaseDocument.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptScanDocNumBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode
            // 
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.AutoSize = true;
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.Location = new System.Drawing.Point(9, 58);
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.Name = "SAPProductionReceiptEnableAddingItemWithEmptyBinCode";
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.Size = new System.Drawing.Size(221, 17);
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.TabIndex = 35;
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.Text = "Enable adding Items with empty Bin Code field";
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder
            // 
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.AutoSize = true;
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.Location = new System.Drawing.Point(9, 104);
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.Name = "ProductionReceiptDoNotAllowQtyMoreThanOnOrder";
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.Size = new System.Drawing.Size(277, 17);
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.TabIndex = 47;
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.Text = "Forbid receipt of greater quantities than defined on Production Order";
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionReceiptAllowOnlyOneBatch
            // 
            this.chbSAPProductionReceiptAllowOnlyOneBatch.AutoSize = true;
            this.chbSAPProductionReceiptAllowOnlyOneBatch.Location = new System.Drawing.Point(9, 126);
            this.chbSAPProductionReceiptAllowOnlyOneBatch.Name = "ProductionReceptAllowOnlyOneBatch";
            this.chbSAPProductionReceiptAllowOnlyOneBatch.Size = new System.Drawing.Size(178, 17);
            this.chbSAPProductionReceiptAllowOnlyOneBatch.TabIndex = 45;
            this.chbSAPProductionReceiptAllowOnlyOneBatch.Text = "Permit receipt of each Batch only once";
            this.chbSAPProductionReceiptAllowOnlyOneBatch.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptAllowOnlyOneBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionReceiptKeepSelectedBinLocation
            // 
            this.chbSAPProductionReceiptKeepSelectedBinLocation.AutoSize = true;
            this.chbSAPProductionReceiptKeepSelectedBinLocation.Location = new System.Drawing.Point(9, 149);
            this.chbSAPProductionReceiptKeepSelectedBinLocation.Name = "SAPProductionReceiptKeepSelectedBinLocation";
            this.chbSAPProductionReceiptKeepSelectedBinLocation.Size = new System.Drawing.Size(280, 17);
            this.chbSAPProductionReceiptKeepSelectedBinLocation.TabIndex = 24;
            this.chbSAPProductionReceiptKeepSelectedBinLocation.Text = "Keep selected Bin Location after adding an item";
            this.chbSAPProductionReceiptKeepSelectedBinLocation.UseVisualStyleBackColor = true;
            this.chbSAPProductionReceiptKeepSelectedBinLocation.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // tbpSAPProductionIssue
            // 
            this.tbpSAPProductionIssue.Controls.Add(this.chbSAPProductionIssueSkipWarehouseSelection);
            this.tbpSAPProductionIssue.Controls.Add(this.chbSAPProductionIssueBlockIssueMoreThanOnOrder);
            this.tbpSAPProductionIssue.Controls.Add(this.chbProductionReceptEnableTmpDataStore);
            this.tbpSAPProductionIssue.Location = new System.Drawing.Point(4, 22);
            this.tbpSAPProductionIssue.Name = "tbpSAPProductionIssue";
            this.tbpSAPProductionIssue.Padding = new System.Windows.Forms.Padding(3);
            this.tbpSAPProductionIssue.Size = new System.Drawing.Size(1140, 461);
            this.tbpSAPProductionIssue.TabIndex = 0;
            this.tbpSAPProductionIssue.Text = "SAP Production Issue";
            this.tbpSAPProductionIssue.UseVisualStyleBackColor = true;
            // 
            // chbSAPProductionIssueSkipWarehouseSelection
            // 
            this.chbSAPProductionIssueSkipWarehouseSelection.AutoSize = true;
            this.chbSAPProductionIssueSkipWarehouseSelection.Location = new System.Drawing.Point(6, 6);
            this.chbSAPProductionIssueSkipWarehouseSelection.Name = "SAPProductionIssueSkipWarehouseSelection";
            this.chbSAPProductionIssueSkipWarehouseSelection.Size = new System.Drawing.Size(150, 17);
            this.chbSAPProductionIssueSkipWarehouseSelection.TabIndex = 1;
            this.chbSAPProductionIssueSkipWarehouseSelection.Text = "Skip Warehouse selection";
            this.chbSAPProductionIssueSkipWarehouseSelection.UseVisualStyleBackColor = true;
            this.chbSAPProductionIssueSkipWarehouseSelection.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSAPProductionIssueBlockIssueMoreThanOnOrder
            // 
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.AutoSize = true;
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.Location = new System.Drawing.Point(6, 29);
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.Name = "SAPProductionIssueBlockIssueMoreThanOnOrder";
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.Size = new System.Drawing.Size(202, 17);
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.TabIndex = 2;
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.Text = "Forbid ordering greater quantities than on Order";
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.UseVisualStyleBackColor = true;
            this.chbSAPProductionIssueBlockIssueMoreThanOnOrder.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbProductionReceptEnableTmpDataStore
            // 
            this.chbProductionReceptEnableTmpDataStore.AutoSize = true;
            this.chbProductionReceptEnableTmpDataStore.Location = new System.Drawing.Point(6, 52);
            this.chbProductionReceptEnableTmpDataStore.Name = "ProductionReceiptEnableTmpDataStore";
            this.chbProductionReceptEnableTmpDataStore.Size = new System.Drawing.Size(279, 17);
            this.chbProductionReceptEnableTmpDataStore.TabIndex = 3;
            this.chbProductionReceptEnableTmpDataStore.Text = "Enable temporary data storage for SAP Production Issue";
            this.chbProductionReceptEnableTmpDataStore.UseVisualStyleBackColor = true;
            this.chbProductionReceptEnableTmpDataStore.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            //
            // tbpSerialization
            //
            this.tbpSerialization.Controls.Add(this.chbSerializationEnable);
            this.tbpSerialization.Controls.Add(this.chbSerializationReUseStorageUnit);
            this.tbpSerialization.Controls.Add(this.chbSerializationShowPrintStorageUnitButton);
            this.tbpSerialization.Controls.Add(this.chbSerializationPossibilityFillUpSSCCCodeManually);
            this.tbpSerialization.Controls.Add(this.chbSerializationPossibilityChangeSSCCCode);
            this.tbpSerialization.Controls.Add(this.chbSerializationAlwaysDoProcessVerification);
            this.tbpSerialization.Location = new System.Drawing.Point(4, 22);
            this.tbpSerialization.Name = "tbpSerialization";
            this.tbpSerialization.Padding = new System.Windows.Forms.Padding(3);
            this.tbpSerialization.Size = new System.Drawing.Size(1144, 487);
            this.tbpSerialization.TabIndex = 1;
            this.tbpSerialization.Text = "Serialization";
            this.tbpSerialization.UseVisualStyleBackColor = true;

            // 
            // chbSerializationEnable
            // 
            this.chbSerializationEnable.AutoSize = true;
            this.chbSerializationEnable.Location = new System.Drawing.Point(9, 9);
            this.chbSerializationEnable.Name = "SerializationEnabled";
            this.chbSerializationEnable.Size = new System.Drawing.Size(118, 17);
            this.chbSerializationEnable.TabIndex = 6;
            this.chbSerializationEnable.Text = "Enable Serialization";
            this.chbSerializationEnable.UseVisualStyleBackColor = true;
            this.chbSerializationEnable.CheckedChanged += new System.EventHandler(this.chbSerializationEnable_CheckedChange);
            this.chbSerializationEnable.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSerializationReUseStorageUnit
            // 
            this.chbSerializationReUseStorageUnit.AutoSize = true;
            this.chbSerializationReUseStorageUnit.Enabled = false;
            this.chbSerializationReUseStorageUnit.Location = new System.Drawing.Point(9, 32);
            this.chbSerializationReUseStorageUnit.Name = "SerializationReUseStorageUnit";
            this.chbSerializationReUseStorageUnit.Size = new System.Drawing.Size(116, 17);
            this.chbSerializationReUseStorageUnit.TabIndex = 6;
            this.chbSerializationReUseStorageUnit.Text = "Reuse StorageUnit";
            this.chbSerializationReUseStorageUnit.UseVisualStyleBackColor = true;
            this.chbSerializationReUseStorageUnit.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSerializationShowPrintStorageUnitButton
            // 
            this.chbSerializationShowPrintStorageUnitButton.AutoSize = true;
            this.chbSerializationShowPrintStorageUnitButton.Enabled = false;
            this.chbSerializationShowPrintStorageUnitButton.Location = new System.Drawing.Point(9, 55);
            this.chbSerializationShowPrintStorageUnitButton.Name = "SerializationShowPrintStorageUnitButton";
            this.chbSerializationShowPrintStorageUnitButton.Size = new System.Drawing.Size(210, 17);
            this.chbSerializationShowPrintStorageUnitButton.TabIndex = 6;
            this.chbSerializationShowPrintStorageUnitButton.Text = "Show button printing label Storage Unit";
            this.chbSerializationShowPrintStorageUnitButton.UseVisualStyleBackColor = true;
            this.chbSerializationShowPrintStorageUnitButton.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSerializationPossibilityFillUpSSCCCodeManually
            // 
            this.chbSerializationPossibilityFillUpSSCCCodeManually.AutoSize = true;
            this.chbSerializationPossibilityFillUpSSCCCodeManually.Enabled = false;
            this.chbSerializationPossibilityFillUpSSCCCodeManually.Location = new System.Drawing.Point(9, 78);
            this.chbSerializationPossibilityFillUpSSCCCodeManually.Name = "SerializationPossibilityFillUpSSCCCodeManually";
            this.chbSerializationPossibilityFillUpSSCCCodeManually.Size = new System.Drawing.Size(200, 17);
            this.chbSerializationPossibilityFillUpSSCCCodeManually.TabIndex = 6;
            this.chbSerializationPossibilityFillUpSSCCCodeManually.Text = "Possibility fill up SSCC code manually";
            this.chbSerializationPossibilityFillUpSSCCCodeManually.UseVisualStyleBackColor = true;
            this.chbSerializationPossibilityFillUpSSCCCodeManually.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSerializationPossibilityChangeSSCCCode
            // 
            this.chbSerializationPossibilityChangeSSCCCode.AutoSize = true;
            this.chbSerializationPossibilityChangeSSCCCode.Enabled = false;
            this.chbSerializationPossibilityChangeSSCCCode.Location = new System.Drawing.Point(9, 101);
            this.chbSerializationPossibilityChangeSSCCCode.Name = "SerializationPossibilityChangeSSCCCode";
            this.chbSerializationPossibilityChangeSSCCCode.Size = new System.Drawing.Size(168, 17);
            this.chbSerializationPossibilityChangeSSCCCode.TabIndex = 6;
            this.chbSerializationPossibilityChangeSSCCCode.Text = "Possibility change SSCC code";
            this.chbSerializationPossibilityChangeSSCCCode.UseVisualStyleBackColor = true;
            this.chbSerializationPossibilityChangeSSCCCode.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            // 
            // chbSerializationAlwaysDoProcessVerification
            // 
            this.chbSerializationAlwaysDoProcessVerification.AutoSize = true;
            this.chbSerializationAlwaysDoProcessVerification.Enabled = false;
            this.chbSerializationAlwaysDoProcessVerification.Location = new System.Drawing.Point(9, 124);
            this.chbSerializationAlwaysDoProcessVerification.Name = "SerializationAlwaysDoProcessVerification";
            this.chbSerializationAlwaysDoProcessVerification.Size = new System.Drawing.Size(168, 17);
            this.chbSerializationAlwaysDoProcessVerification.TabIndex = 6;
            this.chbSerializationAlwaysDoProcessVerification.Text = "Always do process verification";
            this.chbSerializationAlwaysDoProcessVerification.UseVisualStyleBackColor = true;
            this.chbSerializationAlwaysDoProcessVerification.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);

            // 
            // tbpManager
            // 
            this.tbpManager.Controls.Add(this.btnPackagingInstruction);
            this.tbpManager.Controls.Add(this.chbManagerEnableAdditionalHeaderFields);
            this.tbpManager.Controls.Add(this.cmbManagerHeaderAdditionalFields);
            this.tbpManager.Controls.Add(this.btnManagerHeaderAddtionalFields);
            this.tbpManager.Controls.Add(this.numCommonConnectionPoolCleanupPeriod);
            this.tbpManager.Controls.Add(this.label19);
            this.tbpManager.Controls.Add(this.numCommonReleaseConnectionIdleTime);
            this.tbpManager.Controls.Add(this.label18);
            this.tbpManager.Controls.Add(this.chbManagerSapLineFields);
            this.tbpManager.Controls.Add(this.cmbManagerSapLineFields);
            this.tbpManager.Controls.Add(this.btnManagerSapLineFields);
            this.tbpManager.Controls.Add(this.cmbUDFSelectTransaction);
            this.tbpManager.Controls.Add(this.chbUDFEnableUDFManager);
            this.tbpManager.Controls.Add(this.btnUDFLoad);
            this.tbpManager.Controls.Add(this.chbManagerWorkflowManagerEnable);
            this.tbpManager.Controls.Add(this.cmbManagerWorkflowManagerUsers);
            this.tbpManager.Controls.Add(this.btnManagerWorkflowManagerSetTemplateForUser);
            this.tbpManager.Controls.Add(this.btnManagerWorkflowManagerLoadTemplateCustomization);
            this.tbpManager.Controls.Add(this.chbManagerSemaphorEnable);
            this.tbpManager.Controls.Add(this.btnManagerSemaphorLoad);
            this.tbpManager.Controls.Add(this.chbManagerSemaphorWaitTime);
            this.tbpManager.Controls.Add(this.numManagerSemaphorWaitTime);
            this.tbpManager.Controls.Add(this.chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest);

            this.tbpManager.Controls.Add(this.chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled);
            this.tbpManager.Controls.Add(this.cmbManagerExtraFieldSQLInMainListItemOnTransaction);
            this.tbpManager.Controls.Add(this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne);
            this.tbpManager.Controls.Add(this.btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo);

            this.tbpManager.Controls.Add(this.chbManagerBatchQueueManagerEnable);
            this.tbpManager.Controls.Add(this.cmbManagerBatchQueueManagerTransactions);
            this.tbpManager.Controls.Add(this.btnManagerBatchQueueManagerLoad);
            this.tbpManager.Controls.Add(this.btnManagerBatchQueueManagerLoadDefaultSettings);
        }
    }
}
