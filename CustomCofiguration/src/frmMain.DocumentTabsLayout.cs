/*
 * Lays out settings tabs, wiring edited controls to CustomConfigSettingChanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace CustomCofiguration
{
	public partial class frmMain : global::System.Windows.Forms.Form
	{
		/// <summary>
		/// Controls must already be constructed before this runs.
		/// </summary>
		private void InitializeComponentPart2()
		{			
			//
			// chbGoodsReceipEnableAddingItemDifferentWarehouse
			//
			chbGoodsReceipEnableAddingItemDifferentWarehouse.Text = "Enable adding Items from multiple Warehouses";
			chbGoodsReceipEnableAddingItemDifferentWarehouse.UseVisualStyleBackColor = true;
			chbGoodsReceipEnableAddingItemDifferentWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbGoodsReceipEnableAddingItemWithEmptyBinCode
			// 
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.AutoSize = true;
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.Location = new System.Drawing.Point(6, 130);
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.Name = "GoodsReceipEnableAddingItemWithEmptyBinCode";
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.Size = new System.Drawing.Size(221, 17);
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.TabIndex = 35;
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.Text = "Enable adding Items with empty Bin Code field";
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.UseVisualStyleBackColor = true;
			this.chbGoodsReceipEnableAddingItemWithEmptyBinCode.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbGoodsReceiptShowCostDimensions
			// 
			this.chbGoodsReceiptShowCostDimensions.AutoSize = true;
			this.chbGoodsReceiptShowCostDimensions.Location = new System.Drawing.Point(6, 153);
			this.chbGoodsReceiptShowCostDimensions.Name = "GoodsReceipShowCostDimensions";
			this.chbGoodsReceiptShowCostDimensions.Size = new System.Drawing.Size(134, 17);
			this.chbGoodsReceiptShowCostDimensions.TabIndex = 24;
			this.chbGoodsReceiptShowCostDimensions.Text = "Show Cost Dimensions";
			this.chbGoodsReceiptShowCostDimensions.UseVisualStyleBackColor = true;
			this.chbGoodsReceiptShowCostDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbGoodsReceiptKeepSelectedBinLocation
			// 
			this.chbGoodsReceiptKeepSelectedBinLocation.AutoSize = true;
			this.chbGoodsReceiptKeepSelectedBinLocation.Location = new System.Drawing.Point(6, 178);
			this.chbGoodsReceiptKeepSelectedBinLocation.Name = "GoodsReceiptKeepSelectedBinLocation";
			this.chbGoodsReceiptKeepSelectedBinLocation.Size = new System.Drawing.Size(280, 17);
			this.chbGoodsReceiptKeepSelectedBinLocation.TabIndex = 24;
			this.chbGoodsReceiptKeepSelectedBinLocation.Text = "Keep selected Bin Location after adding an item";
			this.chbGoodsReceiptKeepSelectedBinLocation.UseVisualStyleBackColor = true;
			this.chbGoodsReceiptKeepSelectedBinLocation.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);



			//tbpST
			tbpST.Controls.Add(this.chbStockTransferShowProjectSelection);
			tbpST.Controls.Add(this.lblStockTransferDefaultProject);
			tbpST.Controls.Add(this.tbxStockTransferDefaultProject);
			tbpST.Controls.Add(this.btnStockTransferDefaultProject);
			tbpST.Controls.Add(this.chbStockTransferCannotPickMoreOnTransfer);
			tbpST.Controls.Add(this.chbStockTransferForceManualQty);
			tbpST.Controls.Add(this.chbSTDismissInventoryTransferRequestBeforeCloseDocument);
			tbpST.Controls.Add(this.chbSTCloseDismissInventoryTransferRequestDocument);
			tbpST.Controls.Add(this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument);
			tbpST.Controls.Add(this.chbStockTransferSkipDestinationWhsAndBinSelection);
			tbpST.Controls.Add(this.chbStockTransferScanDocNumBaseDocument);
			tbpST.Controls.Add(this.chbStockTransferShowCostDimensions);
			tbpST.Location = new System.Drawing.Point(4, 22);
			tbpST.Name = "tbpST";
			tbpST.Padding = new System.Windows.Forms.Padding(3);
			tbpST.Size = new System.Drawing.Size(1144, 487);
			tbpST.TabIndex = 1;
			tbpST.Text = "Stock Transfer";
			tbpST.UseVisualStyleBackColor = true;
			// 
			// chbStockTransferShowProjectSelection
			// 
			this.chbStockTransferShowProjectSelection.AutoSize = true;
			this.chbStockTransferShowProjectSelection.Location = new System.Drawing.Point(6, 6);
			this.chbStockTransferShowProjectSelection.Name = "StockTransferShowProjectSelection";
			this.chbStockTransferShowProjectSelection.Size = new System.Drawing.Size(134, 17);
			this.chbStockTransferShowProjectSelection.TabIndex = 7;
			this.chbStockTransferShowProjectSelection.Text = "Show Project selection";
			this.chbStockTransferShowProjectSelection.UseVisualStyleBackColor = true;
			this.chbStockTransferShowProjectSelection.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// lblStockTransferDefaultProject
			// 
			this.lblStockTransferDefaultProject.AutoSize = true;
			this.lblStockTransferDefaultProject.Location = new System.Drawing.Point(183, 8);
			this.lblStockTransferDefaultProject.Name = "lblStockTransferDefaultProject";
			this.lblStockTransferDefaultProject.Size = new System.Drawing.Size(77, 13);
			this.lblStockTransferDefaultProject.TabIndex = 8;
			this.lblStockTransferDefaultProject.Text = "Default Project";
			// 
			// tbxStockTransferDefaultProject
			// 
			this.tbxStockTransferDefaultProject.Location = new System.Drawing.Point(266, 5);
			this.tbxStockTransferDefaultProject.Name = "StockTransferDefaultProject";
			this.tbxStockTransferDefaultProject.Size = new System.Drawing.Size(194, 20);
			this.tbxStockTransferDefaultProject.TabIndex = 9;
			this.tbxStockTransferDefaultProject.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnStockTransferDefaultProject
			// 
			this.btnStockTransferDefaultProject.Location = new System.Drawing.Point(466, 3);
			this.btnStockTransferDefaultProject.Name = "btnStockTransferDefaultProject";
			this.btnStockTransferDefaultProject.Size = new System.Drawing.Size(37, 23);
			this.btnStockTransferDefaultProject.TabIndex = 10;
			this.btnStockTransferDefaultProject.Text = "-";
			this.btnStockTransferDefaultProject.UseVisualStyleBackColor = true;
			this.btnStockTransferDefaultProject.Click += new System.EventHandler(this.btnStockTransferDefaultProject_Click);
			// 
			// chbStockTransferCannotPickMoreOnTransfer
			// 
			this.chbStockTransferCannotPickMoreOnTransfer.AutoSize = true;
			this.chbStockTransferCannotPickMoreOnTransfer.Location = new System.Drawing.Point(6, 167);
			this.chbStockTransferCannotPickMoreOnTransfer.Name = "StockTransferBlockTransferMoreThanOnRequest";
			this.chbStockTransferCannotPickMoreOnTransfer.Size = new System.Drawing.Size(243, 17);
			this.chbStockTransferCannotPickMoreOnTransfer.TabIndex = 32;
			this.chbStockTransferCannotPickMoreOnTransfer.Text = "Forbid picking more than is on Transfer Request";
			this.chbStockTransferCannotPickMoreOnTransfer.UseVisualStyleBackColor = true;
			this.chbStockTransferCannotPickMoreOnTransfer.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbStockTransferForceManualQty
			// 
			this.chbStockTransferForceManualQty.AutoSize = true;
			this.chbStockTransferForceManualQty.Location = new System.Drawing.Point(6, 144);
			this.chbStockTransferForceManualQty.Name = "StockTransferForceManualQty";
			this.chbStockTransferForceManualQty.Size = new System.Drawing.Size(130, 17);
			this.chbStockTransferForceManualQty.TabIndex = 26;
			this.chbStockTransferForceManualQty.Text = "Force manual quantity confirmation";
			this.chbStockTransferForceManualQty.UseVisualStyleBackColor = true;
			this.chbStockTransferForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// this.chbSTDismissInventoryTransferRequestBeforeCloseDocument
			// 
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.AutoSize = true;
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.Location = new System.Drawing.Point(6, 52);
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.Name = "DismissInventoryTransferRequestBeforeCloseDocument";
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.Size = new System.Drawing.Size(338, 17);
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.TabIndex = 11;
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.Text = "Enable dismiss Inventory Transfer Request before closing document";
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.UseVisualStyleBackColor = true;
			this.chbSTDismissInventoryTransferRequestBeforeCloseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// this.chbSTCloseDismissInventoryTransferRequestDocument
			// 
			this.chbSTCloseDismissInventoryTransferRequestDocument.AutoSize = true;
			this.chbSTCloseDismissInventoryTransferRequestDocument.Location = new System.Drawing.Point(6, 75);
			this.chbSTCloseDismissInventoryTransferRequestDocument.Name = "STCloseDismissInventoryTransferRequestDocument";
			this.chbSTCloseDismissInventoryTransferRequestDocument.Size = new System.Drawing.Size(301, 17);
			this.chbSTCloseDismissInventoryTransferRequestDocument.TabIndex = 11;
			this.chbSTCloseDismissInventoryTransferRequestDocument.Text = "Cancelling document releases Transfer Request document";
			this.chbSTCloseDismissInventoryTransferRequestDocument.UseVisualStyleBackColor = true;
			this.chbSTCloseDismissInventoryTransferRequestDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbStockTransferBlockedAddingNewItemWhenUseBaseDocument
			// 
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.Location = new System.Drawing.Point(6, 98);
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.Name = "StockTransferBlockedAddingNewItemWhenUseBaseDocument";
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.Size = new System.Drawing.Size(297, 17);
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.TabIndex = 21;
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.Text = "Block adding Items to base documents";
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.UseVisualStyleBackColor = true;
			this.chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbStockTransferSkipDestinationWhsAndBinSelection
			// 
			this.chbStockTransferSkipDestinationWhsAndBinSelection.Location = new System.Drawing.Point(6, 121);
			this.chbStockTransferSkipDestinationWhsAndBinSelection.Name = "StockTransferSkipDestinationWhsAndBinSelection";
			this.chbStockTransferSkipDestinationWhsAndBinSelection.Size = new System.Drawing.Size(350, 17);
			this.chbStockTransferSkipDestinationWhsAndBinSelection.TabIndex = 21;
			this.chbStockTransferSkipDestinationWhsAndBinSelection.Text = "Skip destination Warehouse and Bin Location selection";
			this.chbStockTransferSkipDestinationWhsAndBinSelection.UseVisualStyleBackColor = true;
			this.chbStockTransferSkipDestinationWhsAndBinSelection.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbStockTransferScanDocNumBaseDocument
			// 
			this.chbStockTransferScanDocNumBaseDocument.AutoSize = true;
			this.chbStockTransferScanDocNumBaseDocument.Location = new System.Drawing.Point(6, 29);
			this.chbStockTransferScanDocNumBaseDocument.Name = "StockTransferScanDocNumBaseDocument";
			this.chbStockTransferScanDocNumBaseDocument.Size = new System.Drawing.Size(266, 17);
			this.chbStockTransferScanDocNumBaseDocument.TabIndex = 25;
			this.chbStockTransferScanDocNumBaseDocument.Text = "Scan DocNum on Base Document selection window";
			this.chbStockTransferScanDocNumBaseDocument.UseVisualStyleBackColor = true;
			this.chbStockTransferScanDocNumBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbStockTransferShowCostDimensions
			// 
			this.chbStockTransferShowCostDimensions.AutoSize = true;
			this.chbStockTransferShowCostDimensions.Location = new System.Drawing.Point(6, 190);
			this.chbStockTransferShowCostDimensions.Name = "StockTransferShowCostDimensions";
			this.chbStockTransferShowCostDimensions.Size = new System.Drawing.Size(134, 17);
			this.chbStockTransferShowCostDimensions.TabIndex = 24;
			this.chbStockTransferShowCostDimensions.Text = "Show Cost Dimensions";
			this.chbStockTransferShowCostDimensions.UseVisualStyleBackColor = true;
			this.chbStockTransferShowCostDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// tbpDelivery
			// 
			tbpDelivery.Controls.Add(this.chbDeliveryAlwaysChargeFullFreight);
			tbpDelivery.Controls.Add(this.chbDeliveryNotAddItemWghenScan);
			tbpDelivery.Controls.Add(this.chbDeliveryHideScannedSUOnItemList);
			tbpDelivery.Controls.Add(this.cbxDeliverySUValidation);
			tbpDelivery.Controls.Add(this.label15);
			tbpDelivery.Controls.Add(this.chbDeliveryBlockIssueMoreThanOnOrder);
			tbpDelivery.Controls.Add(this.lblDeliveryWorkflow);
			tbpDelivery.Controls.Add(this.chbDeliveryWorkflowType);
			tbpDelivery.Controls.Add(this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials);
			tbpDelivery.Controls.Add(this.btnDelilveryDefaultProject);
			tbpDelivery.Controls.Add(this.tbxDeliveryDefaultProject);
			tbpDelivery.Controls.Add(this.label3);
			tbpDelivery.Controls.Add(this.chbDeliveryProjectSelection);
			tbpDelivery.Controls.Add(this.chbDeliveryEnableDocumentsWithDrafts);
			tbpDelivery.Controls.Add(this.chbDeliveryEnableDrafts);
			tbpDelivery.Controls.Add(this.chbDeliveryPartScanBlockCode);
			tbpDelivery.Controls.Add(this.chbDeliveryEnableScannigItemDifferentWarehouse);
			tbpDelivery.Controls.Add(this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches);
			tbpDelivery.Controls.Add(this.chbDeliveryScanDocNumBaseDocument);
			tbpDelivery.Controls.Add(this.chbDeliveryCopyPackedItemsFromPickList);
			tbpDelivery.Controls.Add(this.chbDeliveryNewDeliveryCustomerWarehouse);
			tbpDelivery.Controls.Add(this.chbDeliveryShowCostDimensions);
			tbpDelivery.Location = new System.Drawing.Point(4, 22);
			tbpDelivery.Name = "tbpDelivery";
			tbpDelivery.Size = new System.Drawing.Size(1144, 487);
			tbpDelivery.TabIndex = 2;
			tbpDelivery.Text = "Delivery";
			tbpDelivery.UseVisualStyleBackColor = true;
			tbpDelivery.Click += new System.EventHandler(this.tbpDelivery_Click);
			// 
			// chbDeliveryAlwaysChargeFullFreight
			// 
			this.chbDeliveryAlwaysChargeFullFreight.AccessibleDescription = "rewrerer";
			this.chbDeliveryAlwaysChargeFullFreight.AutoSize = true;
			this.chbDeliveryAlwaysChargeFullFreight.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chbDeliveryAlwaysChargeFullFreight.Location = new System.Drawing.Point(6, 313);
			this.chbDeliveryAlwaysChargeFullFreight.Name = "DeliveryAlwaysChargeFullFreight";
			this.chbDeliveryAlwaysChargeFullFreight.Size = new System.Drawing.Size(149, 18);
			this.chbDeliveryAlwaysChargeFullFreight.TabIndex = 39;
			this.chbDeliveryAlwaysChargeFullFreight.Text = "Always charge full freight";
			this.chbDeliveryAlwaysChargeFullFreight.UseVisualStyleBackColor = true;
			this.chbDeliveryAlwaysChargeFullFreight.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryNotAddItemWghenScan
			// 
			this.chbDeliveryNotAddItemWghenScan.AutoSize = true;
			this.chbDeliveryNotAddItemWghenScan.Location = new System.Drawing.Point(6, 244);
			this.chbDeliveryNotAddItemWghenScan.Name = "DeliveryPreventAddItemOnScan";
			this.chbDeliveryNotAddItemWghenScan.Size = new System.Drawing.Size(178, 17);
			this.chbDeliveryNotAddItemWghenScan.TabIndex = 35;
			this.chbDeliveryNotAddItemWghenScan.Text = "Block item adding by scanning";
			this.chbDeliveryNotAddItemWghenScan.UseVisualStyleBackColor = true;
			this.chbDeliveryNotAddItemWghenScan.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryHideScannedSUOnItemList
			// 
			this.chbDeliveryHideScannedSUOnItemList.AutoSize = true;
			this.chbDeliveryHideScannedSUOnItemList.Location = new System.Drawing.Point(6, 221);
			this.chbDeliveryHideScannedSUOnItemList.Name = "DeliverySUHideScannedOnItemList";
			this.chbDeliveryHideScannedSUOnItemList.Size = new System.Drawing.Size(163, 17);
			this.chbDeliveryHideScannedSUOnItemList.TabIndex = 34;
			this.chbDeliveryHideScannedSUOnItemList.Text = "Hide scanned SU on Item list";
			this.chbDeliveryHideScannedSUOnItemList.UseVisualStyleBackColor = true;
			this.chbDeliveryHideScannedSUOnItemList.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// cbxDeliverySUValidation
			// 
			this.cbxDeliverySUValidation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxDeliverySUValidation.FormattingEnabled = true;
			this.cbxDeliverySUValidation.Location = new System.Drawing.Point(198, 31);
			this.cbxDeliverySUValidation.Name = "DeliverySUValidationRule";
			this.cbxDeliverySUValidation.Size = new System.Drawing.Size(303, 21);
			this.cbxDeliverySUValidation.TabIndex = 33;
			this.cbxDeliverySUValidation.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// label15
			// 
			this.label15.AutoSize = true;
			this.label15.Location = new System.Drawing.Point(3, 34);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(116, 13);
			this.label15.TabIndex = 32;
			this.label15.Text = "Scanned SU validation";
			// 
			// chbDeliveryBlockIssueMoreThanOnOrder
			// 
			this.chbDeliveryBlockIssueMoreThanOnOrder.AutoSize = true;
			this.chbDeliveryBlockIssueMoreThanOnOrder.Location = new System.Drawing.Point(6, 198);
			this.chbDeliveryBlockIssueMoreThanOnOrder.Name = "DeliveryBlockIssueMoreThanOnOrder";
			this.chbDeliveryBlockIssueMoreThanOnOrder.Size = new System.Drawing.Size(202, 17);
			this.chbDeliveryBlockIssueMoreThanOnOrder.TabIndex = 31;
			this.chbDeliveryBlockIssueMoreThanOnOrder.Text = "Forbid ordering greater quantities than on Order";
			this.chbDeliveryBlockIssueMoreThanOnOrder.UseVisualStyleBackColor = true;
			this.chbDeliveryBlockIssueMoreThanOnOrder.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// lblDeliveryWorkflow
			// 
			this.lblDeliveryWorkflow.AutoSize = true;
			this.lblDeliveryWorkflow.Location = new System.Drawing.Point(3, 9);
			this.lblDeliveryWorkflow.Name = "lblDeliveryWorkflow";
			this.lblDeliveryWorkflow.Size = new System.Drawing.Size(90, 13);
			this.lblDeliveryWorkflow.TabIndex = 27;
			this.lblDeliveryWorkflow.Text = "Delivery workflow";
			// 
			// chbDeliveryWorkflowType
			// 
			this.chbDeliveryWorkflowType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.chbDeliveryWorkflowType.FormattingEnabled = true;
			this.chbDeliveryWorkflowType.Location = new System.Drawing.Point(198, 6);
			this.chbDeliveryWorkflowType.Name = "DeliveryWorkflowType";
			this.chbDeliveryWorkflowType.Size = new System.Drawing.Size(303, 21);
			this.chbDeliveryWorkflowType.TabIndex = 26;
			this.chbDeliveryWorkflowType.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryPickOnlyPreSelectedBatchesAndSerials
			// 
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.AutoSize = true;
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Location = new System.Drawing.Point(6, 129);
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Name = "DeliveryPickOnlyPreSelectedBatchesAndSerials";
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Size = new System.Drawing.Size(224, 17);
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.TabIndex = 25;
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Text = "Pick only preselected Batches and Serials";
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.UseVisualStyleBackColor = true;
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.CheckedChanged += new System.EventHandler(this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials_CheckedChanged);
			this.chbDeliveryPickOnlyPreSelectedBatchesAndSerials.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnDelilveryDefaultProject
			// 
			this.btnDelilveryDefaultProject.Location = new System.Drawing.Point(465, 55);
			this.btnDelilveryDefaultProject.Name = "btnDelilveryDefaultProject";
			this.btnDelilveryDefaultProject.Size = new System.Drawing.Size(37, 23);
			this.btnDelilveryDefaultProject.TabIndex = 23;
			this.btnDelilveryDefaultProject.Text = "-";
			this.btnDelilveryDefaultProject.UseVisualStyleBackColor = true;
			this.btnDelilveryDefaultProject.Click += new System.EventHandler(this.btnDelilveryDefaultProject_Click);
			// 
			// tbxDeliveryDefaultProject
			// 
			this.tbxDeliveryDefaultProject.Location = new System.Drawing.Point(278, 57);
			this.tbxDeliveryDefaultProject.Name = "DeliveryDefaultProject";
			this.tbxDeliveryDefaultProject.Size = new System.Drawing.Size(181, 20);
			this.tbxDeliveryDefaultProject.TabIndex = 22;
			this.tbxDeliveryDefaultProject.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(195, 60);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(77, 13);
			this.label3.TabIndex = 21;
			this.label3.Text = "Default Project";
			// 
			// chbDeliveryProjectSelection
			// 
			this.chbDeliveryProjectSelection.AutoSize = true;
			this.chbDeliveryProjectSelection.Location = new System.Drawing.Point(6, 60);
			this.chbDeliveryProjectSelection.Name = "ShowDeliveryProjectSelection";
			this.chbDeliveryProjectSelection.Size = new System.Drawing.Size(134, 17);
			this.chbDeliveryProjectSelection.TabIndex = 12;
			this.chbDeliveryProjectSelection.Text = "Show Project selection";
			this.chbDeliveryProjectSelection.UseVisualStyleBackColor = true;
			this.chbDeliveryProjectSelection.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryEnableDocumentsWithDrafts
			// 
			this.chbDeliveryEnableDocumentsWithDrafts.AutoSize = true;
			this.chbDeliveryEnableDocumentsWithDrafts.Enabled = false;
			this.chbDeliveryEnableDocumentsWithDrafts.Location = new System.Drawing.Point(198, 83);
			this.chbDeliveryEnableDocumentsWithDrafts.Name = "AllowNoDeliveryDraft";
			this.chbDeliveryEnableDocumentsWithDrafts.Size = new System.Drawing.Size(225, 17);
			this.chbDeliveryEnableDocumentsWithDrafts.TabIndex = 10;
			this.chbDeliveryEnableDocumentsWithDrafts.Text = "Enable saving documents when drafts ON";
			this.chbDeliveryEnableDocumentsWithDrafts.UseVisualStyleBackColor = true;
			this.chbDeliveryEnableDocumentsWithDrafts.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryEnableDrafts
			// 
			this.chbDeliveryEnableDrafts.AutoSize = true;
			this.chbDeliveryEnableDrafts.Location = new System.Drawing.Point(6, 83);
			this.chbDeliveryEnableDrafts.Name = "TmpDelivery";
			this.chbDeliveryEnableDrafts.Size = new System.Drawing.Size(134, 17);
			this.chbDeliveryEnableDrafts.TabIndex = 9;
			this.chbDeliveryEnableDrafts.Text = "Enable saving to drafts";
			this.chbDeliveryEnableDrafts.UseVisualStyleBackColor = true;
			this.chbDeliveryEnableDrafts.CheckedChanged += new System.EventHandler(this.chbDeliveryEnableDrafts_CheckedChanged);
			this.chbDeliveryEnableDrafts.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryPartScanBlockCode
			// 
			this.chbDeliveryPartScanBlockCode.AutoSize = true;
			this.chbDeliveryPartScanBlockCode.Location = new System.Drawing.Point(6, 267);
			this.chbDeliveryPartScanBlockCode.Name = "chbDeliveryPartScanBlockCode";
			this.chbDeliveryPartScanBlockCode.Size = new System.Drawing.Size(177, 17);
			this.chbDeliveryPartScanBlockCode.TabIndex = 35;
			this.chbDeliveryPartScanBlockCode.Text = "Enable part-scan of block barcode";
			this.chbDeliveryPartScanBlockCode.UseVisualStyleBackColor = true;
			this.chbDeliveryPartScanBlockCode.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryEnableScannigItemDifferentWarehouse
			// 
			this.chbDeliveryEnableScannigItemDifferentWarehouse.AutoSize = true;
			this.chbDeliveryEnableScannigItemDifferentWarehouse.Location = new System.Drawing.Point(6, 290);
			this.chbDeliveryEnableScannigItemDifferentWarehouse.Name = "DeliveryEnableScannigItemDifferentWarehouse";
			this.chbDeliveryEnableScannigItemDifferentWarehouse.Size = new System.Drawing.Size(311, 17);
			this.chbDeliveryEnableScannigItemDifferentWarehouse.TabIndex = 35;
			this.chbDeliveryEnableScannigItemDifferentWarehouse.Text = "Enable scanning and adding Items from distinct Warehouses";
			this.chbDeliveryEnableScannigItemDifferentWarehouse.UseVisualStyleBackColor = true;
			this.chbDeliveryEnableScannigItemDifferentWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches
			// 
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.AutoSize = true;
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Location = new System.Drawing.Point(6, 152);
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Name = "DeliverycWhenUsingPickListPickOnlyPreSelectedBatches";
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Size = new System.Drawing.Size(258, 17);
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.TabIndex = 35;
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Text = "Pick only preselected Batches when using Pick List";
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.UseVisualStyleBackColor = true;
			this.chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryScanDocNumBaseDocument
			// 
			this.chbDeliveryScanDocNumBaseDocument.AutoSize = true;
			this.chbDeliveryScanDocNumBaseDocument.Location = new System.Drawing.Point(6, 106);
			this.chbDeliveryScanDocNumBaseDocument.Name = "DeliveryScanDocNumBaseDocument";
			this.chbDeliveryScanDocNumBaseDocument.Size = new System.Drawing.Size(266, 17);
			this.chbDeliveryScanDocNumBaseDocument.TabIndex = 25;
			this.chbDeliveryScanDocNumBaseDocument.Text = "Scan DocNum on Base Document selection window";
			this.chbDeliveryScanDocNumBaseDocument.UseVisualStyleBackColor = true;
			this.chbDeliveryScanDocNumBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryCopyPackedItemsFromPickList
			// 
			this.chbDeliveryCopyPackedItemsFromPickList.AutoSize = true;
			this.chbDeliveryCopyPackedItemsFromPickList.Location = new System.Drawing.Point(6, 175);
			this.chbDeliveryCopyPackedItemsFromPickList.Name = "DeliveryCopyPackedItemsFromPickList";
			this.chbDeliveryCopyPackedItemsFromPickList.Size = new System.Drawing.Size(219, 17);
			this.chbDeliveryCopyPackedItemsFromPickList.TabIndex = 25;
			this.chbDeliveryCopyPackedItemsFromPickList.Text = "Copy the packed Items from the Pick List";
			this.chbDeliveryCopyPackedItemsFromPickList.UseVisualStyleBackColor = true;
			this.chbDeliveryCopyPackedItemsFromPickList.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryNewDeliveryCustomerWarehouse
			// 
			this.chbDeliveryNewDeliveryCustomerWarehouse.AutoSize = true;
			this.chbDeliveryNewDeliveryCustomerWarehouse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chbDeliveryNewDeliveryCustomerWarehouse.Location = new System.Drawing.Point(6, 336);
			this.chbDeliveryNewDeliveryCustomerWarehouse.Name = "DeliveryNewDeliveryCustomerWarehouse";
			this.chbDeliveryNewDeliveryCustomerWarehouse.Size = new System.Drawing.Size(149, 18);
			this.chbDeliveryNewDeliveryCustomerWarehouse.TabIndex = 39;
			this.chbDeliveryNewDeliveryCustomerWarehouse.Text = "New Delivery: Customer-Warehouse workflow";
			this.chbDeliveryNewDeliveryCustomerWarehouse.UseVisualStyleBackColor = true;
			this.chbDeliveryNewDeliveryCustomerWarehouse.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDeliveryShowCostDimensions
			// 
			this.chbDeliveryShowCostDimensions.AutoSize = true;
			this.chbDeliveryShowCostDimensions.Location = new System.Drawing.Point(6, 359);
			this.chbDeliveryShowCostDimensions.Name = "DeliveryShowCostDimensions";
			this.chbDeliveryShowCostDimensions.Size = new System.Drawing.Size(134, 17);
			this.chbDeliveryShowCostDimensions.TabIndex = 24;
			this.chbDeliveryShowCostDimensions.Text = "Show Cost Dimensions";
			this.chbDeliveryShowCostDimensions.UseVisualStyleBackColor = true;
			this.chbDeliveryShowCostDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);


			//tbpPickAndPack
			tbpPickAndPack.Controls.Add(this.label12);
			tbpPickAndPack.Controls.Add(this.cmbPickAndPackWorkflowType);
			tbpPickAndPack.Controls.Add(this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation);
			tbpPickAndPack.Controls.Add(this.chbPickAndPackSaveAllContentTransactionOnlyOne);
			tbpPickAndPack.Controls.Add(this.chbPickAndPackPickItemOnlyUseScanner);
			tbpPickAndPack.Controls.Add(this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty);
			tbpPickAndPack.Controls.Add(this.chbPickAndPAckShowAllPickListsToAllUsers);
			tbpPickAndPack.Controls.Add(this.chbPickAndPackForceManualQty);
			tbpPickAndPack.Location = new System.Drawing.Point(4, 22);
			tbpPickAndPack.Name = "tbpPickAndPack";
			tbpPickAndPack.Size = new System.Drawing.Size(1144, 487);
			tbpPickAndPack.TabIndex = 8;
			tbpPickAndPack.Text = "Pick and Pack";
			tbpPickAndPack.UseVisualStyleBackColor = true;
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(6, 6);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(122, 13);
			this.label12.TabIndex = 29;
			this.label12.Text = "Pick and Pack workflow";
			// 
			// cmbPickAndPackWorkflowType
			// 
			this.cmbPickAndPackWorkflowType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbPickAndPackWorkflowType.FormattingEnabled = true;
			this.cmbPickAndPackWorkflowType.Location = new System.Drawing.Point(197, 3);
			this.cmbPickAndPackWorkflowType.Name = "PickAndPackWorkflowType";
			this.cmbPickAndPackWorkflowType.Size = new System.Drawing.Size(303, 21);
			this.cmbPickAndPackWorkflowType.TabIndex = 28;
			this.cmbPickAndPackWorkflowType.SelectedIndexChanged += new System.EventHandler(this.cmbPickAndPackWorkflowType_SelectedIndexChanged);
			this.cmbPickAndPackWorkflowType.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation
			// 
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.AutoSize = true;
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Enabled = false;
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Location = new System.Drawing.Point(9, 53);
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Name = "PickAndPackEnableAddBatchWhenWarehouseWithBinLocation";
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Size = new System.Drawing.Size(326, 17);
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.TabIndex = 13;
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Text = "Enable adding Item Details when Warehouse has Bin Locations";
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.UseVisualStyleBackColor = true;
			this.chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPackSaveAllContentTransactionOnlyOne
			// 
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.AutoSize = true;
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.Location = new System.Drawing.Point(9, 30);
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.Name = "PickAndPackSaveAllContentTransactionOnlyOne";
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.Size = new System.Drawing.Size(310, 17);
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.TabIndex = 13;
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.Text = "Update all picked content on transaction completion";
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.UseVisualStyleBackColor = true;
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.CheckedChanged += new System.EventHandler(this.chbPickAndPackSaveAllContentTransactionOnlyOne_CheckedChanged);
			this.chbPickAndPackSaveAllContentTransactionOnlyOne.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty
			// 
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.AutoSize = true;
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Location = new System.Drawing.Point(9, 76);
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Name = "PickAndPackShowPickListEveryWMSUserWhenPickerEmpty";
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Size = new System.Drawing.Size(330, 17);
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.TabIndex = 7;
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Text = "Show Pick List to every WMS User when \"Picker\" field is empty ";
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.UseVisualStyleBackColor = true;
			this.chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPAckShowAllPickListsToAllUsers
			// 
			this.chbPickAndPAckShowAllPickListsToAllUsers.AutoSize = true;
			this.chbPickAndPAckShowAllPickListsToAllUsers.Location = new System.Drawing.Point(9, 99);
			this.chbPickAndPAckShowAllPickListsToAllUsers.Name = "PickAndPAckShowAllPickListsToAllUsers";
			this.chbPickAndPAckShowAllPickListsToAllUsers.Size = new System.Drawing.Size(169, 17);
			this.chbPickAndPAckShowAllPickListsToAllUsers.TabIndex = 30;
			this.chbPickAndPAckShowAllPickListsToAllUsers.Text = "Show all Pick Lists to all Users";
			this.chbPickAndPAckShowAllPickListsToAllUsers.UseVisualStyleBackColor = true;
			this.chbPickAndPAckShowAllPickListsToAllUsers.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPackPickItemOnlyUseScanner
			// 
			this.chbPickAndPackPickItemOnlyUseScanner.AutoSize = true;
			this.chbPickAndPackPickItemOnlyUseScanner.Location = new System.Drawing.Point(9, 122);
			this.chbPickAndPackPickItemOnlyUseScanner.Name = "PickAndPackPickItemOnlyUseScanner";
			this.chbPickAndPackPickItemOnlyUseScanner.Size = new System.Drawing.Size(165, 17);
			this.chbPickAndPackPickItemOnlyUseScanner.TabIndex = 7;
			this.chbPickAndPackPickItemOnlyUseScanner.Text = "Pick Items only by scanning";
			this.chbPickAndPackPickItemOnlyUseScanner.UseVisualStyleBackColor = true;
			this.chbPickAndPackPickItemOnlyUseScanner.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbPickAndPackForceManualQty
			// 
			this.chbPickAndPackForceManualQty.AutoSize = true;
			this.chbPickAndPackForceManualQty.Location = new System.Drawing.Point(9, 145);
			this.chbPickAndPackForceManualQty.Name = "PickAndPackForceManualQty";
			this.chbPickAndPackForceManualQty.Size = new System.Drawing.Size(130, 17);
			this.chbPickAndPackForceManualQty.TabIndex = 25;
			this.chbPickAndPackForceManualQty.Text = "Force manual quantity confirmation";
			this.chbPickAndPackForceManualQty.UseVisualStyleBackColor = true;
			this.chbPickAndPackForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);


			//tbpDispatchControl
			tbpDispatchControl.Controls.Add(this.chbDispatchControlBPVerifyPartNumbers);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlVerifyPartnumberBPs);
			tbpDispatchControl.Controls.Add(this.btnDispatchControlVerifyPartNubersBPs);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlVerificationAllBusinessPartners);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlScanDocNumDelivery);
			tbpDispatchControl.Controls.Add(this.labelDispatchControlVDANumberOfScan);
			tbpDispatchControl.Controls.Add(this.numDispatchControlVDANumberOfScan);
			tbpDispatchControl.Controls.Add(this.labelDispatchControlExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.btnDispatchControlExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlCheckItemViaQuantityPerPackage);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlCheckOnlyForItem);
			tbpDispatchControl.Controls.Add(this.lblDispatchControlExtraFieldScanPrefix);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlExtraVieldScanPrefix);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlCheckQuantity);
			tbpDispatchControl.Controls.Add(this.lblDispatchControlPackageCodeNumberOfScan);
			tbpDispatchControl.Controls.Add(this.numDispatchControlPackageCodeNumberOfScan);
			tbpDispatchControl.Controls.Add(this.lblDispatchControlPackageNumberExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlPackageNumberExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.btnDispatchControlPackageNumberExtraVieldOfScan);
			tbpDispatchControl.Controls.Add(this.lblDispatchControlPackageNumberExtraFieldScanPrefix);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlPackageNumberExtraVieldScanPrefix);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlBPVerifyPackageNumber);
			tbpDispatchControl.Controls.Add(this.tbxDispatchControlVerifyPackageNumberBPs);
			tbpDispatchControl.Controls.Add(this.btnDispatchControlVerifyPackageNumberBPs);
			tbpDispatchControl.Controls.Add(this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU);
			tbpDispatchControl.Location = new System.Drawing.Point(4, 22);
			tbpDispatchControl.Name = "tbpDispatchControl";
			tbpDispatchControl.Size = new System.Drawing.Size(1144, 487);
			tbpDispatchControl.TabIndex = 9;
			tbpDispatchControl.Text = "Dispatch Control";
			tbpDispatchControl.UseVisualStyleBackColor = true;
			// 
			// chbDispatchControlBPVerifyPartNumbers
			// 
			this.chbDispatchControlBPVerifyPartNumbers.AutoSize = true;
			this.chbDispatchControlBPVerifyPartNumbers.Location = new System.Drawing.Point(7, 72);
			this.chbDispatchControlBPVerifyPartNumbers.Name = "DispatchControlCustomerVerifyPartNumbers";
			this.chbDispatchControlBPVerifyPartNumbers.Size = new System.Drawing.Size(250, 17);
			this.chbDispatchControlBPVerifyPartNumbers.TabIndex = 19;
			this.chbDispatchControlBPVerifyPartNumbers.Text = "Enable Dispatch Control for Selected BP's only";
			this.chbDispatchControlBPVerifyPartNumbers.UseVisualStyleBackColor = true;
			this.chbDispatchControlBPVerifyPartNumbers.CheckedChanged += new System.EventHandler(this.chbDispatchControlBPVerifyPartNumbers_CheckedChanged);
			this.chbDispatchControlBPVerifyPartNumbers.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// tbxDispatchControlVerifyPartnumberBPs
			// 
			this.tbxDispatchControlVerifyPartnumberBPs.Enabled = false;
			this.tbxDispatchControlVerifyPartnumberBPs.Location = new System.Drawing.Point(273, 70);
			this.tbxDispatchControlVerifyPartnumberBPs.Name = "DispatchControlVerifyPartNumbersCardCodes";
			this.tbxDispatchControlVerifyPartnumberBPs.Size = new System.Drawing.Size(224, 20);
			this.tbxDispatchControlVerifyPartnumberBPs.TabIndex = 23;
			this.tbxDispatchControlVerifyPartnumberBPs.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnDispatchControlVerifyPartNubersBPs
			// 
			this.btnDispatchControlVerifyPartNubersBPs.Enabled = false;
			this.btnDispatchControlVerifyPartNubersBPs.Location = new System.Drawing.Point(503, 68);
			this.btnDispatchControlVerifyPartNubersBPs.Name = "btnDispatchControlVerifyPartNubersBPs";
			this.btnDispatchControlVerifyPartNubersBPs.Size = new System.Drawing.Size(37, 23);
			this.btnDispatchControlVerifyPartNubersBPs.TabIndex = 24;
			this.btnDispatchControlVerifyPartNubersBPs.Text = "-";
			this.btnDispatchControlVerifyPartNubersBPs.UseVisualStyleBackColor = true;
			this.btnDispatchControlVerifyPartNubersBPs.Click += new System.EventHandler(this.btnDispatchControlVerifyPartNubersBPs_Click);
			// 
			// chbDispatchControlVerificationAllBusinessPartners
			// 
			this.chbDispatchControlVerificationAllBusinessPartners.AutoSize = true;
			this.chbDispatchControlVerificationAllBusinessPartners.Location = new System.Drawing.Point(7, 95);
			this.chbDispatchControlVerificationAllBusinessPartners.Name = "DispatchControlVerificationAllBusinessPartners";
			this.chbDispatchControlVerificationAllBusinessPartners.Size = new System.Drawing.Size(259, 17);
			this.chbDispatchControlVerificationAllBusinessPartners.TabIndex = 25;
			this.chbDispatchControlVerificationAllBusinessPartners.Text = "Enable Dispatch Control for all Business Partners";
			this.chbDispatchControlVerificationAllBusinessPartners.UseVisualStyleBackColor = true;
			this.chbDispatchControlVerificationAllBusinessPartners.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlScanDocNumDelivery
			// 
			this.chbDispatchControlScanDocNumDelivery.AutoSize = true;
			this.chbDispatchControlScanDocNumDelivery.Location = new System.Drawing.Point(7, 116);
			this.chbDispatchControlScanDocNumDelivery.Name = "chbCommonDispatchControlScanDocNumDelivery";
			this.chbDispatchControlScanDocNumDelivery.Size = new System.Drawing.Size(228, 17);
			this.chbDispatchControlScanDocNumDelivery.TabIndex = 25;
			this.chbDispatchControlScanDocNumDelivery.Text = "Enable DocNum scanning on Delivery selection window";
			this.chbDispatchControlScanDocNumDelivery.UseVisualStyleBackColor = true;
			this.chbDispatchControlScanDocNumDelivery.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// labelDispatchControlVDANumberOfScan
			// 
			this.labelDispatchControlVDANumberOfScan.AutoSize = true;
			this.labelDispatchControlVDANumberOfScan.Location = new System.Drawing.Point(5, 5);
			this.labelDispatchControlVDANumberOfScan.Name = "labelDispatchControlVDANumberOfScan";
			this.labelDispatchControlVDANumberOfScan.Size = new System.Drawing.Size(149, 13);
			this.labelDispatchControlVDANumberOfScan.TabIndex = 26;
			this.labelDispatchControlVDANumberOfScan.Text = "No. of Catalog number scans";
			// 
			// numDispatchControlVDANumberOfScan
			// 
			this.numDispatchControlVDANumberOfScan.Location = new System.Drawing.Point(273, 3);
			this.numDispatchControlVDANumberOfScan.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.numDispatchControlVDANumberOfScan.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numDispatchControlVDANumberOfScan.Name = "DispatchControlVDANumberOfScan";
			this.numDispatchControlVDANumberOfScan.Size = new System.Drawing.Size(136, 20);
			this.numDispatchControlVDANumberOfScan.TabIndex = 27;
			this.numDispatchControlVDANumberOfScan.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numDispatchControlVDANumberOfScan.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// labelDispatchControlExtraVieldOfScan
			// 
			this.labelDispatchControlExtraVieldOfScan.AutoSize = true;
			this.labelDispatchControlExtraVieldOfScan.Location = new System.Drawing.Point(5, 29);
			this.labelDispatchControlExtraVieldOfScan.Name = "labelDispatchControlExtraVieldOfScan";
			this.labelDispatchControlExtraVieldOfScan.Size = new System.Drawing.Size(219, 13);
			this.labelDispatchControlExtraVieldOfScan.TabIndex = 26;
			this.labelDispatchControlExtraVieldOfScan.Text = "Extra field for scanning VDA on confirmation window";
			// 
			// tbxDispatchControlExtraVieldOfScan
			// 
			this.tbxDispatchControlExtraVieldOfScan.Enabled = false;
			this.tbxDispatchControlExtraVieldOfScan.Location = new System.Drawing.Point(273, 26);
			this.tbxDispatchControlExtraVieldOfScan.Name = "DispatchControlExtraVieldOfScan";
			this.tbxDispatchControlExtraVieldOfScan.Size = new System.Drawing.Size(224, 20);
			this.tbxDispatchControlExtraVieldOfScan.TabIndex = 23;
			this.tbxDispatchControlExtraVieldOfScan.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnDispatchControlExtraVieldOfScan
			// 
			this.btnDispatchControlExtraVieldOfScan.Location = new System.Drawing.Point(503, 24);
			this.btnDispatchControlExtraVieldOfScan.Name = "btnDispatchControlExtraVieldOfScan";
			this.btnDispatchControlExtraVieldOfScan.Size = new System.Drawing.Size(37, 23);
			this.btnDispatchControlExtraVieldOfScan.TabIndex = 24;
			this.btnDispatchControlExtraVieldOfScan.Text = "-";
			this.btnDispatchControlExtraVieldOfScan.UseVisualStyleBackColor = true;
			this.btnDispatchControlExtraVieldOfScan.Click += new System.EventHandler(this.btnDispatchControlExtraVieldOfScan_Click);
			// 
			// chbDispatchControlCheckItemViaQuantityPerPackage
			// 
			this.chbDispatchControlCheckItemViaQuantityPerPackage.AutoSize = true;
			this.chbDispatchControlCheckItemViaQuantityPerPackage.Location = new System.Drawing.Point(7, 139);
			this.chbDispatchControlCheckItemViaQuantityPerPackage.Name = "DispatchControlCheckItemViaQuantityPerPackage";
			this.chbDispatchControlCheckItemViaQuantityPerPackage.Size = new System.Drawing.Size(205, 17);
			this.chbDispatchControlCheckItemViaQuantityPerPackage.TabIndex = 25;
			this.chbDispatchControlCheckItemViaQuantityPerPackage.Text = "Check Items by quantity per package";
			this.chbDispatchControlCheckItemViaQuantityPerPackage.UseVisualStyleBackColor = true;
			this.chbDispatchControlCheckItemViaQuantityPerPackage.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp
			// 
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.AutoSize = true;
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.Location = new System.Drawing.Point(7, 162);
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.Name = "DispatchControlDontCheckItemWhenPackageNumberNotFilledUp";
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.Size = new System.Drawing.Size(286, 17);
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.TabIndex = 25;
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.Text = "Don\'t check Item when Package Number Not Filled Up";
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.UseVisualStyleBackColor = true;
			this.chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber
			// 
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.AutoSize = true;
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.Location = new System.Drawing.Point(7, 231);
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.Name = "DispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber";
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.Size = new System.Drawing.Size(329, 17);
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.TabIndex = 25;
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.Text = "Use Oddete Scanner BarCode when scanning Business PartNumber";
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.UseVisualStyleBackColor = true;
			this.chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlCheckOnlyForItem
			// 
			this.chbDispatchControlCheckOnlyForItem.AutoSize = true;
			this.chbDispatchControlCheckOnlyForItem.Location = new System.Drawing.Point(7, 208);
			this.chbDispatchControlCheckOnlyForItem.Name = "DispatchControlCheckOnlyForItem";
			this.chbDispatchControlCheckOnlyForItem.Size = new System.Drawing.Size(117, 17);
			this.chbDispatchControlCheckOnlyForItem.TabIndex = 25;
			this.chbDispatchControlCheckOnlyForItem.Text = "Enable scanning by Item";
			this.chbDispatchControlCheckOnlyForItem.UseVisualStyleBackColor = true;
			this.chbDispatchControlCheckOnlyForItem.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// lblDispatchControlExtraFieldScanPrefix
			// 
			this.lblDispatchControlExtraFieldScanPrefix.AutoSize = true;
			this.lblDispatchControlExtraFieldScanPrefix.Location = new System.Drawing.Point(5, 51);
			this.lblDispatchControlExtraFieldScanPrefix.Name = "lblDispatchControlExtraFieldScanPrefix";
			this.lblDispatchControlExtraFieldScanPrefix.Size = new System.Drawing.Size(119, 13);
			this.lblDispatchControlExtraFieldScanPrefix.TabIndex = 26;
			this.lblDispatchControlExtraFieldScanPrefix.Text = "Extra field for barcode prefix: ";
			// 
			// tbxDispatchControlExtraVieldScanPrefix
			// 
			this.tbxDispatchControlExtraVieldScanPrefix.Location = new System.Drawing.Point(273, 48);
			this.tbxDispatchControlExtraVieldScanPrefix.Name = "DispatchControlExtraFieldScanPrefix";
			this.tbxDispatchControlExtraVieldScanPrefix.Size = new System.Drawing.Size(87, 20);
			this.tbxDispatchControlExtraVieldScanPrefix.TabIndex = 2;
			this.tbxDispatchControlExtraVieldScanPrefix.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlCheckQuantity
			// 
			this.chbDispatchControlCheckQuantity.AutoSize = true;
			this.chbDispatchControlCheckQuantity.Location = new System.Drawing.Point(7, 185);
			this.chbDispatchControlCheckQuantity.Name = "DispatchControlCheckQuantity";
			this.chbDispatchControlCheckQuantity.Size = new System.Drawing.Size(99, 17);
			this.chbDispatchControlCheckQuantity.TabIndex = 25;
			this.chbDispatchControlCheckQuantity.Text = "Check Quantity";
			this.chbDispatchControlCheckQuantity.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// lblDispatchControlPackageCodeNumberOfScan
			// 
			this.lblDispatchControlPackageCodeNumberOfScan.AutoSize = true;
			this.lblDispatchControlPackageCodeNumberOfScan.Location = new System.Drawing.Point(566, 10);
			this.lblDispatchControlPackageCodeNumberOfScan.Name = "lblDispatchControlPackageCodeNumberOfScan";
			this.lblDispatchControlPackageCodeNumberOfScan.Size = new System.Drawing.Size(156, 13);
			this.lblDispatchControlPackageCodeNumberOfScan.TabIndex = 26;
			this.lblDispatchControlPackageCodeNumberOfScan.Text = "No. of Package number scans";
			// 
			// numDispatchControlPackageCodeNumberOfScan
			// 
			this.numDispatchControlPackageCodeNumberOfScan.Location = new System.Drawing.Point(880, 8);
			this.numDispatchControlPackageCodeNumberOfScan.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.numDispatchControlPackageCodeNumberOfScan.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numDispatchControlPackageCodeNumberOfScan.Name = "DispatchControlPackageCodeNumberOfScan";
			this.numDispatchControlPackageCodeNumberOfScan.Size = new System.Drawing.Size(130, 20);
			this.numDispatchControlPackageCodeNumberOfScan.TabIndex = 27;
			this.numDispatchControlPackageCodeNumberOfScan.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numDispatchControlPackageCodeNumberOfScan.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// lblDispatchControlPackageNumberExtraVieldOfScan
			// 
			this.lblDispatchControlPackageNumberExtraVieldOfScan.AutoSize = true;
			this.lblDispatchControlPackageNumberExtraVieldOfScan.Location = new System.Drawing.Point(566, 36);
			this.lblDispatchControlPackageNumberExtraVieldOfScan.Name = "lblDispatchControlPackageNumberExtraVieldOfScan";
			this.lblDispatchControlPackageNumberExtraVieldOfScan.Size = new System.Drawing.Size(280, 13);
			this.lblDispatchControlPackageNumberExtraVieldOfScan.TabIndex = 26;
			this.lblDispatchControlPackageNumberExtraVieldOfScan.Text = "Extra field for scanning Package Number on confirmation window";
			// 
			// tbxDispatchControlPackageNumberExtraVieldOfScan
			// 
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.Enabled = false;
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.Location = new System.Drawing.Point(880, 33);
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.Name = "tbxDispatchControlPackageNumberExtraVieldOfScan";
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.Size = new System.Drawing.Size(209, 20);
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.TabIndex = 23;
			this.tbxDispatchControlPackageNumberExtraVieldOfScan.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnDispatchControlPackageNumberExtraVieldOfScan
			// 
			this.btnDispatchControlPackageNumberExtraVieldOfScan.Location = new System.Drawing.Point(1095, 31);
			this.btnDispatchControlPackageNumberExtraVieldOfScan.Name = "btnDispatchControlPackageNumberExtraVieldOfScan";
			this.btnDispatchControlPackageNumberExtraVieldOfScan.Size = new System.Drawing.Size(37, 23);
			this.btnDispatchControlPackageNumberExtraVieldOfScan.TabIndex = 24;
			this.btnDispatchControlPackageNumberExtraVieldOfScan.Text = "-";
			this.btnDispatchControlPackageNumberExtraVieldOfScan.UseVisualStyleBackColor = true;
			this.btnDispatchControlPackageNumberExtraVieldOfScan.Click += new System.EventHandler(this.btnDispatchControlPackageNumberExtraVieldOfScan_Click);
			// 
			// lblDispatchControlPackageNumberExtraFieldScanPrefix
			// 
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.AutoSize = true;
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.Location = new System.Drawing.Point(566, 62);
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.Name = "lblDispatchControlPackageNumberExtraFieldScanPrefix";
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.Size = new System.Drawing.Size(202, 13);
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.TabIndex = 26;
			this.lblDispatchControlPackageNumberExtraFieldScanPrefix.Text = "Extra field for Package Number barcode prefix: ";
			// 
			// tbxDispatchControlPackageNumberExtraVieldScanPrefix
			// 
			this.tbxDispatchControlPackageNumberExtraVieldScanPrefix.Location = new System.Drawing.Point(880, 59);
			this.tbxDispatchControlPackageNumberExtraVieldScanPrefix.Name = "DispatchControlPackageNumberExtraVieldScanPrefix";
			this.tbxDispatchControlPackageNumberExtraVieldScanPrefix.Size = new System.Drawing.Size(87, 20);
			this.tbxDispatchControlPackageNumberExtraVieldScanPrefix.TabIndex = 2;
			this.tbxDispatchControlPackageNumberExtraVieldScanPrefix.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbDispatchControlBPVerifyPackageNumber
			// 
			this.chbDispatchControlBPVerifyPackageNumber.AutoSize = true;
			this.chbDispatchControlBPVerifyPackageNumber.Location = new System.Drawing.Point(569, 87);
			this.chbDispatchControlBPVerifyPackageNumber.Name = "DispatchControlBPVerifyPackageNumber";
			this.chbDispatchControlBPVerifyPackageNumber.Size = new System.Drawing.Size(302, 17);
			this.chbDispatchControlBPVerifyPackageNumber.TabIndex = 19;
			this.chbDispatchControlBPVerifyPackageNumber.Text = "Enable checking Package Number for selected BP\'s only";
			this.chbDispatchControlBPVerifyPackageNumber.UseVisualStyleBackColor = true;
			this.chbDispatchControlBPVerifyPackageNumber.CheckedChanged += new System.EventHandler(this.chbDispatchControlBPVerifyPackageNumber_CheckedChanged);
			this.chbDispatchControlBPVerifyPackageNumber.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// tbxDispatchControlVerifyPackageNumberBPs
			// 
			this.tbxDispatchControlVerifyPackageNumberBPs.Enabled = false;
			this.tbxDispatchControlVerifyPackageNumberBPs.Location = new System.Drawing.Point(880, 85);
			this.tbxDispatchControlVerifyPackageNumberBPs.Name = "DispatchControlVerifyPackageNumbersCardCodes";
			this.tbxDispatchControlVerifyPackageNumberBPs.Size = new System.Drawing.Size(209, 20);
			this.tbxDispatchControlVerifyPackageNumberBPs.TabIndex = 23;
			this.tbxDispatchControlVerifyPackageNumberBPs.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// btnDispatchControlVerifyPackageNumberBPs
			// 
			this.btnDispatchControlVerifyPackageNumberBPs.Enabled = false;
			this.btnDispatchControlVerifyPackageNumberBPs.Location = new System.Drawing.Point(1095, 83);
			this.btnDispatchControlVerifyPackageNumberBPs.Name = "btnDispatchControlVerifyPackageNumberBPs";
			this.btnDispatchControlVerifyPackageNumberBPs.Size = new System.Drawing.Size(37, 23);
			this.btnDispatchControlVerifyPackageNumberBPs.TabIndex = 24;
			this.btnDispatchControlVerifyPackageNumberBPs.Text = "-";
			this.btnDispatchControlVerifyPackageNumberBPs.UseVisualStyleBackColor = true;
			this.btnDispatchControlVerifyPackageNumberBPs.Click += new System.EventHandler(this.btnDispatchControlVerifyPackageNumberBPs_Click);
			// 
			// chbDispatchControlVerifyBPPartNumberForFirstItemInSU
			// 
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.AutoSize = true;
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.Location = new System.Drawing.Point(569, 111);
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.Name = "DispatchControlVerifyBPPartNumberForFirstItemInSU";
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.Size = new System.Drawing.Size(284, 17);
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.TabIndex = 19;
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.Text = "Verify Business Partner part numbers for first Item in SU";
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.UseVisualStyleBackColor = true;
			this.chbDispatchControlVerifyBPPartNumberForFirstItemInSU.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);


			//tbpGoodsissue
			tbpGoodsissue.Controls.Add(this.chbGoodsIssueForceManualQty);
			tbpGoodsissue.Controls.Add(this.chbGoodsIssueShowDimensions);
			tbpGoodsissue.Controls.Add(this.btnGoodsIssueDefaultProject);
			tbpGoodsissue.Controls.Add(this.tbxGoodsIssueDefualtProject);
			tbpGoodsissue.Controls.Add(this.label4);
			tbpGoodsissue.Controls.Add(this.chbGoodsIssueProjectSelection);
			tbpGoodsissue.Location = new System.Drawing.Point(4, 22);
			tbpGoodsissue.Name = "tbpGoodsissue";
			tbpGoodsissue.Size = new System.Drawing.Size(1144, 487);
			tbpGoodsissue.TabIndex = 5;
			tbpGoodsissue.Text = "Goods Issue";
			tbpGoodsissue.UseVisualStyleBackColor = true;
			// 
			// chbGoodsIssueForceManualQty
			// 
			this.chbGoodsIssueForceManualQty.AutoSize = true;
			this.chbGoodsIssueForceManualQty.Location = new System.Drawing.Point(6, 76);
			this.chbGoodsIssueForceManualQty.Name = "GoodsIssueForceManualQuantity";
			this.chbGoodsIssueForceManualQty.Size = new System.Drawing.Size(130, 17);
			this.chbGoodsIssueForceManualQty.TabIndex = 25;
			this.chbGoodsIssueForceManualQty.Text = "Force manual quantity confirmation";
			this.chbGoodsIssueForceManualQty.UseVisualStyleBackColor = true;
			this.chbGoodsIssueForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
			// 
			// chbGoodsIssueShowDimensions
			// 
			this.chbGoodsIssueShowDimensions.AutoSize = true;
			this.chbGoodsIssueShowDimensions.Location = new System.Drawing.Point(6, 53);
		}
	}
}
