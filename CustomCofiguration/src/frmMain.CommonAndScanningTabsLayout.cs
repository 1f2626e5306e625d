/*
 * Lays out several settings tabs, wiring most inputs to CustomConfigSettingChanged.
 */
using System;
using System.CodeDom;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        private void InitializeComponentPart3()
        {
            //
            // chbGoodsIssueShowDimensions
            //
            this.chbGoodsIssueShowDimensions.Name = "GoodsIssueShowCostDimensions";
            this.chbGoodsIssueShowDimensions.Size = new System.Drawing.Size(134, 17);
            this.chbGoodsIssueShowDimensions.TabIndex = 24;
            this.chbGoodsIssueShowDimensions.Text = "Show Cost Dimensions";
            this.chbGoodsIssueShowDimensions.UseVisualStyleBackColor = true;
            this.chbGoodsIssueShowDimensions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnGoodsIssueDefaultProject
            //
            this.btnGoodsIssueDefaultProject.Location = new System.Drawing.Point(407, 2);
            this.btnGoodsIssueDefaultProject.Name = "btnGoodsIssueDefaultProject";
            this.btnGoodsIssueDefaultProject.Size = new System.Drawing.Size(37, 23);
            this.btnGoodsIssueDefaultProject.TabIndex = 23;
            this.btnGoodsIssueDefaultProject.Text = "-";
            this.btnGoodsIssueDefaultProject.UseVisualStyleBackColor = true;
            this.btnGoodsIssueDefaultProject.Click += new System.EventHandler(this.btnGoodsIssueDefaultProject_Click);
            //
            // tbxGoodsIssueDefualtProject
            //
            this.tbxGoodsIssueDefualtProject.Location = new System.Drawing.Point(156, 4);
            this.tbxGoodsIssueDefualtProject.Name = "GoodsIssueDefaultProject";
            this.tbxGoodsIssueDefualtProject.Size = new System.Drawing.Size(245, 20);
            this.tbxGoodsIssueDefualtProject.TabIndex = 22;
            this.tbxGoodsIssueDefualtProject.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 7);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(77, 13);
            this.label4.TabIndex = 21;
            this.label4.Text = "Default Project";
            //
            // chbGoodsIssueProjectSelection
            //
            this.chbGoodsIssueProjectSelection.AutoSize = true;
            this.chbGoodsIssueProjectSelection.Location = new System.Drawing.Point(6, 30);
            this.chbGoodsIssueProjectSelection.Name = "ShowGoodsIssueProjectSelection";
            this.chbGoodsIssueProjectSelection.Size = new System.Drawing.Size(134, 17);
            this.chbGoodsIssueProjectSelection.TabIndex = 13;
            this.chbGoodsIssueProjectSelection.Text = "Show Project selection";
            this.chbGoodsIssueProjectSelection.UseVisualStyleBackColor = true;
            this.chbGoodsIssueProjectSelection.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbpSU
            //
            this.tbpSU.Controls.Add(this.chbSUAddOnlyContentWhenAddSuToSu);
            this.tbpSU.Controls.Add(this.cmbSUFifiType);
            this.tbpSU.Controls.Add(this.label20);
            this.tbpSU.Controls.Add(this.chbSUShowLocationInfoOnDelivery);
            this.tbpSU.Controls.Add(this.numSUCodeLength);
            this.tbpSU.Controls.Add(this.lblSUCodeLength);
            this.tbpSU.Controls.Add(this.chbSUHideContinueSU);
            this.tbpSU.Controls.Add(this.chbSUHideSUOptions);
            this.tbpSU.Controls.Add(this.chbSUEnableShowAndEditUDFinSUInFo);
            this.tbpSU.Controls.Add(this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo);
            this.tbpSU.Controls.Add(this.tbxSUBarCodeExtraFieldScanSUInfo);
            this.tbpSU.Controls.Add(this.btnSUBarCodeExtraFieldScanSUInfo);
            this.tbpSU.Controls.Add(this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded);
            this.tbpSU.Controls.Add(this.chbSUEnableCustomerSelectionOnNewSUInSUOperations);
            this.tbpSU.Controls.Add(this.lblSUFIFOAuthorizationOnlyWhs);
            this.tbpSU.Controls.Add(this.tbxSUFIFOAuthorizationOnlyWhs);
            this.tbpSU.Controls.Add(this.btnSUFIFOAuthorizationOnlyWhs);
            this.tbpSU.Controls.Add(this.lblSUChooseWhatSeeInMainListItem);
            this.tbpSU.Controls.Add(this.cmbSUChooseWhatSeeInMainListItem);
            this.tbpSU.Controls.Add(this.chbSUBatchesFIFOConfirmation);
            this.tbpSU.Controls.Add(this.lblSUBreakConfirmationLogin);
            this.tbpSU.Controls.Add(this.tbxSUFIFOBreakConfirmationLogin);
            this.tbpSU.Controls.Add(this.chbSUPickAndPackPickItemOnlyFromBaseDocument);
            this.tbpSU.Location = new System.Drawing.Point(4, 22);
            this.tbpSU.Name = "tbpSU";
            this.tbpSU.Size = new System.Drawing.Size(1144, 487);
            this.tbpSU.TabIndex = 4;
            this.tbpSU.Text = "SU";
            this.tbpSU.UseVisualStyleBackColor = true;
            //
            // chbSUAddOnlyContentWhenAddSuToSu
            //
            this.chbSUAddOnlyContentWhenAddSuToSu.AutoSize = true;
            this.chbSUAddOnlyContentWhenAddSuToSu.Location = new System.Drawing.Point(6, 322);
            this.chbSUAddOnlyContentWhenAddSuToSu.Name = "SUTakeContentWhenAddSUToAnotherSU";
            this.chbSUAddOnlyContentWhenAddSuToSu.Size = new System.Drawing.Size(287, 17);
            this.chbSUAddOnlyContentWhenAddSuToSu.TabIndex = 30;
            this.chbSUAddOnlyContentWhenAddSuToSu.Text = "Take only content when add existing SU to another SU";
            this.chbSUAddOnlyContentWhenAddSuToSu.UseVisualStyleBackColor = true;
            this.chbSUAddOnlyContentWhenAddSuToSu.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // cmbSUFifiType
            //
            this.cmbSUFifiType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSUFifiType.FormattingEnabled = true;
            this.cmbSUFifiType.Location = new System.Drawing.Point(222, 29);
            this.cmbSUFifiType.Name = "SUFIFIType";
            this.cmbSUFifiType.Size = new System.Drawing.Size(188, 21);
            this.cmbSUFifiType.TabIndex = 28;
            this.cmbSUFifiType.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // label20
            //
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(3, 32);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(71, 13);
            this.label20.TabIndex = 27;
            this.label20.Text = "SU FIFO type";
            //
            // chbSUShowLocationInfoOnDelivery
            //
            this.chbSUShowLocationInfoOnDelivery.AutoSize = true;
            this.chbSUShowLocationInfoOnDelivery.Location = new System.Drawing.Point(6, 234);
            this.chbSUShowLocationInfoOnDelivery.Name = "SUShowLocationInfoOnDelivery";
            this.chbSUShowLocationInfoOnDelivery.Size = new System.Drawing.Size(187, 17);
            this.chbSUShowLocationInfoOnDelivery.TabIndex = 10;
            this.chbSUShowLocationInfoOnDelivery.Text = "Show SU location info on Delivery, Goods Issue and SU Operations (New SU)";
            this.chbSUShowLocationInfoOnDelivery.UseVisualStyleBackColor = true;
            this.chbSUShowLocationInfoOnDelivery.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // numSUCodeLength
            //
            this.numSUCodeLength.Location = new System.Drawing.Point(222, 52);
            this.numSUCodeLength.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.numSUCodeLength.Minimum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numSUCodeLength.Name = "SUCodeLength";
            this.numSUCodeLength.Size = new System.Drawing.Size(51, 20);
            this.numSUCodeLength.TabIndex = 9;
            this.numSUCodeLength.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numSUCodeLength.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
            this.numSUCodeLength.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // lblSUCodeLength
            //
            this.lblSUCodeLength.AutoSize = true;
            this.lblSUCodeLength.Location = new System.Drawing.Point(3, 54);
            this.lblSUCodeLength.Name = "lblSUCodeLength";
            this.lblSUCodeLength.Size = new System.Drawing.Size(82, 13);
            this.lblSUCodeLength.TabIndex = 8;
            this.lblSUCodeLength.Text = "SU Code length";
            //
            // chbSUHideContinueSU
            //
            this.chbSUHideContinueSU.AutoSize = true;
            this.chbSUHideContinueSU.Location = new System.Drawing.Point(6, 188);
            this.chbSUHideContinueSU.Name = "SUHideContinueSU";
            this.chbSUHideContinueSU.Size = new System.Drawing.Size(143, 17);
            this.chbSUHideContinueSU.TabIndex = 7;
            this.chbSUHideContinueSU.Text = "Hide Continue SU button";
            this.chbSUHideContinueSU.UseVisualStyleBackColor = true;
            this.chbSUHideContinueSU.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUHideSUOptions
            //
            this.chbSUHideSUOptions.AutoSize = true;
            this.chbSUHideSUOptions.Location = new System.Drawing.Point(6, 165);
            this.chbSUHideSUOptions.Name = "HideSUOptions";
            this.chbSUHideSUOptions.Size = new System.Drawing.Size(105, 17);
            this.chbSUHideSUOptions.TabIndex = 6;
            this.chbSUHideSUOptions.Text = "Hide SU Options";
            this.chbSUHideSUOptions.UseVisualStyleBackColor = true;
            this.chbSUHideSUOptions.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUEnableShowAndEditUDFinSUInFo
            //
            this.chbSUEnableShowAndEditUDFinSUInFo.AutoSize = true;
            this.chbSUEnableShowAndEditUDFinSUInFo.Location = new System.Drawing.Point(6, 211);
            this.chbSUEnableShowAndEditUDFinSUInFo.Name = "SUEnableShowAndEditUDFinSUInFo";
            this.chbSUEnableShowAndEditUDFinSUInFo.Size = new System.Drawing.Size(233, 17);
            this.chbSUEnableShowAndEditUDFinSUInFo.TabIndex = 4;
            this.chbSUEnableShowAndEditUDFinSUInFo.Text = "Turn on UDF lookup/modification in SU info";
            this.chbSUEnableShowAndEditUDFinSUInFo.UseVisualStyleBackColor = true;
            this.chbSUEnableShowAndEditUDFinSUInFo.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo
            //
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.AutoSize = true;
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Location = new System.Drawing.Point(6, 142);
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Name = "chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo";
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Size = new System.Drawing.Size(314, 17);
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.TabIndex = 4;
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Text = "Enable and set custom barcode to extra field in Scan SU Info";
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.UseVisualStyleBackColor = true;
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.CheckedChanged += new System.EventHandler(this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo_CheckedChanged);
            this.chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbxSUBarCodeExtraFieldScanSUInfo
            //
            this.tbxSUBarCodeExtraFieldScanSUInfo.Enabled = false;
            this.tbxSUBarCodeExtraFieldScanSUInfo.Location = new System.Drawing.Point(339, 140);
            this.tbxSUBarCodeExtraFieldScanSUInfo.Name = "SUBarCodeExtraFieldScanSUInfo";
            this.tbxSUBarCodeExtraFieldScanSUInfo.Size = new System.Drawing.Size(198, 20);
            this.tbxSUBarCodeExtraFieldScanSUInfo.TabIndex = 5;
            this.tbxSUBarCodeExtraFieldScanSUInfo.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnSUBarCodeExtraFieldScanSUInfo
            //
            this.btnSUBarCodeExtraFieldScanSUInfo.Location = new System.Drawing.Point(543, 138);
            this.btnSUBarCodeExtraFieldScanSUInfo.Name = "btnSUBarCodeExtraFieldScanSUInfo";
            this.btnSUBarCodeExtraFieldScanSUInfo.Size = new System.Drawing.Size(63, 23);
            this.btnSUBarCodeExtraFieldScanSUInfo.TabIndex = 23;
            this.btnSUBarCodeExtraFieldScanSUInfo.Text = "-";
            this.btnSUBarCodeExtraFieldScanSUInfo.UseVisualStyleBackColor = true;
            this.btnSUBarCodeExtraFieldScanSUInfo.Click += new System.EventHandler(this.btnSUBarCodeExtraFieldScanSUInfo_Click);
            //
            // chbSUCopyCardCodeEveryTimeNewGRPOIsAdded
            //
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.AutoSize = true;
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.Location = new System.Drawing.Point(6, 257);
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.Name = "SUCopyCardCodeEveryTimeNewGRPOIsAdded";
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.Size = new System.Drawing.Size(284, 17);
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.TabIndex = 7;
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.Text = "Copy CardCode for SU every time new GRPO is added";
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.UseVisualStyleBackColor = true;
            this.chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUEnableCustomerSelectionOnNewSUInSUOperations
            //
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.AutoSize = true;
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.Location = new System.Drawing.Point(6, 280);
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.Name = "SUEnableCustomerSelectionOnNewSUInSUOperations";
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.Size = new System.Drawing.Size(294, 17);
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.TabIndex = 7;
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.Text = "Enable Customer Selection on New SU in SU Operations";
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.UseVisualStyleBackColor = true;
            this.chbSUEnableCustomerSelectionOnNewSUInSUOperations.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // lblSUFIFOAuthorizationOnlyWhs
            //
            this.lblSUFIFOAuthorizationOnlyWhs.AutoSize = true;
            this.lblSUFIFOAuthorizationOnlyWhs.Location = new System.Drawing.Point(3, 119);
            this.lblSUFIFOAuthorizationOnlyWhs.Name = "lblSUFIFOAuthorizationOnlyWhs";
            this.lblSUFIFOAuthorizationOnlyWhs.Size = new System.Drawing.Size(196, 13);
            this.lblSUFIFOAuthorizationOnlyWhs.TabIndex = 0;
            this.lblSUFIFOAuthorizationOnlyWhs.Text = "SU FIFO authorization only Warehouses";
            //
            // tbxSUFIFOAuthorizationOnlyWhs
            //
            this.tbxSUFIFOAuthorizationOnlyWhs.Enabled = false;
            this.tbxSUFIFOAuthorizationOnlyWhs.Location = new System.Drawing.Point(222, 116);
            this.tbxSUFIFOAuthorizationOnlyWhs.Name = "SUFIFOAuthorizationOnlyWhs";
            this.tbxSUFIFOAuthorizationOnlyWhs.Size = new System.Drawing.Size(315, 20);
            this.tbxSUFIFOAuthorizationOnlyWhs.TabIndex = 1;
            this.tbxSUFIFOAuthorizationOnlyWhs.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnSUFIFOAuthorizationOnlyWhs
            //
            this.btnSUFIFOAuthorizationOnlyWhs.Location = new System.Drawing.Point(543, 114);
            this.btnSUFIFOAuthorizationOnlyWhs.Name = "btnSUFIFOAuthorizationOnlyWhs";
            this.btnSUFIFOAuthorizationOnlyWhs.Size = new System.Drawing.Size(63, 23);
            this.btnSUFIFOAuthorizationOnlyWhs.TabIndex = 23;
            this.btnSUFIFOAuthorizationOnlyWhs.Text = "-";
            this.btnSUFIFOAuthorizationOnlyWhs.UseVisualStyleBackColor = true;
            this.btnSUFIFOAuthorizationOnlyWhs.Click += new System.EventHandler(this.btnSUFIFOAuthorizationOnlyWhs_Click);
            //
            // lblSUChooseWhatSeeInMainListItem
            //
            this.lblSUChooseWhatSeeInMainListItem.AutoSize = true;
            this.lblSUChooseWhatSeeInMainListItem.Location = new System.Drawing.Point(3, 9);
            this.lblSUChooseWhatSeeInMainListItem.Name = "lblSUChooseWhatSeeInMainListItem";
            this.lblSUChooseWhatSeeInMainListItem.Size = new System.Drawing.Size(178, 13);
            this.lblSUChooseWhatSeeInMainListItem.TabIndex = 8;
            this.lblSUChooseWhatSeeInMainListItem.Text = "Quantity showed on WMS Item Lists";
            //
            // cmbSUChooseWhatSeeInMainListItem
            //
            this.cmbSUChooseWhatSeeInMainListItem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSUChooseWhatSeeInMainListItem.FormattingEnabled = true;
            this.cmbSUChooseWhatSeeInMainListItem.Location = new System.Drawing.Point(222, 6);
            this.cmbSUChooseWhatSeeInMainListItem.Name = "SUChooseWhatSeeInMainListItem";
            this.cmbSUChooseWhatSeeInMainListItem.Size = new System.Drawing.Size(188, 21);
            this.cmbSUChooseWhatSeeInMainListItem.TabIndex = 26;
            this.cmbSUChooseWhatSeeInMainListItem.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUBatchesFIFOConfirmation
            //
            this.chbSUBatchesFIFOConfirmation.AutoSize = true;
            this.chbSUBatchesFIFOConfirmation.Location = new System.Drawing.Point(6, 76);
            this.chbSUBatchesFIFOConfirmation.Name = "BatchQueueUseAuthorization";
            this.chbSUBatchesFIFOConfirmation.Size = new System.Drawing.Size(130, 17);
            this.chbSUBatchesFIFOConfirmation.TabIndex = 2;
            this.chbSUBatchesFIFOConfirmation.Text = "SU FIFO authorization";
            this.chbSUBatchesFIFOConfirmation.UseVisualStyleBackColor = true;
            this.chbSUBatchesFIFOConfirmation.CheckedChanged += new System.EventHandler(this.chbSUBatchesFIFOConfirmation_CheckedChanged);
            this.chbSUBatchesFIFOConfirmation.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // lblSUBreakConfirmationLogin
            //
            this.lblSUBreakConfirmationLogin.AutoSize = true;
            this.lblSUBreakConfirmationLogin.Location = new System.Drawing.Point(3, 96);
            this.lblSUBreakConfirmationLogin.Name = "lblSUBreakConfirmationLogin";
            this.lblSUBreakConfirmationLogin.Size = new System.Drawing.Size(196, 13);
            this.lblSUBreakConfirmationLogin.TabIndex = 0;
            this.lblSUBreakConfirmationLogin.Text = "SU FIFO authorization confirmation login";
            //
            // tbxSUFIFOBreakConfirmationLogin
            //
            this.tbxSUFIFOBreakConfirmationLogin.Enabled = false;
            this.tbxSUFIFOBreakConfirmationLogin.Location = new System.Drawing.Point(222, 93);
            this.tbxSUFIFOBreakConfirmationLogin.Name = "BatchQueueBreakconfimationLogin";
            this.tbxSUFIFOBreakConfirmationLogin.Size = new System.Drawing.Size(315, 20);
            this.tbxSUFIFOBreakConfirmationLogin.TabIndex = 1;
            this.tbxSUFIFOBreakConfirmationLogin.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSUPickAndPackPickItemOnlyFromBaseDocument
            //
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.AutoSize = true;
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.Location = new System.Drawing.Point(6, 345);
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.Name = "SUPickAndPackPickItemOnlyFromBaseDocument";
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.Size = new System.Drawing.Size(288, 17);
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.TabIndex = 13;
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.Text = "SU Pick and Pack: Pick Item only from Base Document";
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.UseVisualStyleBackColor = true;
            this.chbSUPickAndPackPickItemOnlyFromBaseDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbpCommon
            //
            this.tbpCommon.Controls.Add(this.numCommonVDANumberOfScan);
            this.tbpCommon.Controls.Add(this.label16);
            this.tbpCommon.Controls.Add(this.btnCommonVerifyPartNubersBPs);
            this.tbpCommon.Controls.Add(this.tbxCommonVarifyPartnumberBPs);
            this.tbpCommon.Controls.Add(this.btnCommonSULabelVerificationCarcodes);
            this.tbpCommon.Controls.Add(this.tbxCommonVerifySULabels);
            this.tbpCommon.Controls.Add(this.chbCommonSULabelVerification);
            this.tbpCommon.Controls.Add(this.chbCommonBPVerifyPartNumbers);
            this.tbpCommon.Controls.Add(this.chbPDCSwitch);
            this.tbpCommon.Controls.Add(this.chbCommonLogTimeContent);
            this.tbpCommon.Controls.Add(this.chbCommonWebAdressCTLabel);
            this.tbpCommon.Controls.Add(this.tbxCommonWebAdressCTLabel);
            this.tbpCommon.Controls.Add(this.btnCommonConnectCTLabelServer);
            this.tbpCommon.Controls.Add(this.chbCommonPrinterNameForUserSettingsInSAP);
            this.tbpCommon.Controls.Add(this.chbCommonSetAvailableQuantityInWorkflowQuantity);
            this.tbpCommon.Controls.Add(this.chbCommonShowPrintngButtons);
            this.tbpCommon.Controls.Add(this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty);
            this.tbpCommon.Controls.Add(this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery);
            this.tbpCommon.Controls.Add(this.chbCommonRequiredChoiceOfThePrinter);
            this.tbpCommon.Controls.Add(this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction);
            this.tbpCommon.Controls.Add(this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin);
            this.tbpCommon.Controls.Add(this.chbCommonDraftSaveQtyOnlyPickedItems);
            this.tbpCommon.Controls.Add(this.chbCommonSetDocumentSeriesOnFirstScreen);
            this.tbpCommon.Controls.Add(this.chbCommonWebAdressCTWeightService);
            this.tbpCommon.Controls.Add(this.tbxCommonWebAdressCTWeightService);
            this.tbpCommon.Controls.Add(this.chbCommonDeleteDraftAfterSaveAsDocument);
            this.tbpCommon.Controls.Add(this.btnCommonConnectCTWeightService);
            this.tbpCommon.Controls.Add(this.chbCommonEnableNegativeQtyOnUDF);
            this.tbpCommon.Controls.Add(this.chbCommonBlockManualChangeQuantity);
            this.tbpCommon.Controls.Add(this.btnCommonBlockManualChangeQuantity);
            this.tbpCommon.Location = new System.Drawing.Point(4, 22);
            this.tbpCommon.Name = "tbpCommon";
            this.tbpCommon.Size = new System.Drawing.Size(1144, 487);
            this.tbpCommon.TabIndex = 3;
            this.tbpCommon.Text = "Common";
            this.tbpCommon.UseVisualStyleBackColor = true;
            //
            // numCommonVDANumberOfScan
            //
            this.numCommonVDANumberOfScan.Location = new System.Drawing.Point(231, 179);
            this.numCommonVDANumberOfScan.Maximum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numCommonVDANumberOfScan.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numCommonVDANumberOfScan.Name = "CommonVDANumberOfScan";
            this.numCommonVDANumberOfScan.Size = new System.Drawing.Size(130, 20);
            this.numCommonVDANumberOfScan.TabIndex = 27;
            this.numCommonVDANumberOfScan.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numCommonVDANumberOfScan.ValueChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // label16
            //
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(3, 181);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(141, 13);
            this.label16.TabIndex = 26;
            this.label16.Text = "Number of part number scans";
            //
            // btnCommonVerifyPartNubersBPs
            //
            this.btnCommonVerifyPartNubersBPs.Location = new System.Drawing.Point(459, 226);
            this.btnCommonVerifyPartNubersBPs.Name = "btnCommonVerifyPartNubersBPs";
            this.btnCommonVerifyPartNubersBPs.Size = new System.Drawing.Size(37, 23);
            this.btnCommonVerifyPartNubersBPs.TabIndex = 24;
            this.btnCommonVerifyPartNubersBPs.Text = "-";
            this.btnCommonVerifyPartNubersBPs.UseVisualStyleBackColor = true;
            this.btnCommonVerifyPartNubersBPs.Click += new System.EventHandler(this.btnCommonVerifyPartNubersBPs_Click);
            //
            // tbxCommonVarifyPartnumberBPs
            //
            this.tbxCommonVarifyPartnumberBPs.Enabled = false;
            this.tbxCommonVarifyPartnumberBPs.Location = new System.Drawing.Point(231, 227);
            this.tbxCommonVarifyPartnumberBPs.Name = "CommonVerifyPartNumbersCardCodes";
            this.tbxCommonVarifyPartnumberBPs.Size = new System.Drawing.Size(222, 20);
            this.tbxCommonVarifyPartnumberBPs.TabIndex = 23;
            this.tbxCommonVarifyPartnumberBPs.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnCommonSULabelVerificationCarcodes
            //
            this.btnCommonSULabelVerificationCarcodes.Location = new System.Drawing.Point(459, 202);
            this.btnCommonSULabelVerificationCarcodes.Name = "btnCommonSULabelVerificationCarcodes";
            this.btnCommonSULabelVerificationCarcodes.Size = new System.Drawing.Size(37, 23);
            this.btnCommonSULabelVerificationCarcodes.TabIndex = 22;
            this.btnCommonSULabelVerificationCarcodes.Text = "-";
            this.btnCommonSULabelVerificationCarcodes.UseVisualStyleBackColor = true;
            this.btnCommonSULabelVerificationCarcodes.Click += new System.EventHandler(this.btnCommonSULabelVerificationCarcodes_Click);
            //
            // tbxCommonVerifySULabels
            //
            this.tbxCommonVerifySULabels.Enabled = false;
            this.tbxCommonVerifySULabels.Location = new System.Drawing.Point(231, 203);
            this.tbxCommonVerifySULabels.Name = "CommonSUVerifySuLabelsCardCodes";
            this.tbxCommonVerifySULabels.Size = new System.Drawing.Size(222, 20);
            this.tbxCommonVerifySULabels.TabIndex = 21;
            this.tbxCommonVerifySULabels.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonSULabelVerification
            //
            this.chbCommonSULabelVerification.AutoSize = true;
            this.chbCommonSULabelVerification.Location = new System.Drawing.Point(4, 205);
            this.chbCommonSULabelVerification.Name = "CommonSUVerifySULabels";
            this.chbCommonSULabelVerification.Size = new System.Drawing.Size(104, 17);
            this.chbCommonSULabelVerification.TabIndex = 20;
            this.chbCommonSULabelVerification.Text = "Verify uniqueness of SU labels";
            this.chbCommonSULabelVerification.UseVisualStyleBackColor = true;
            this.chbCommonSULabelVerification.CheckedChanged += new System.EventHandler(this.chbCommonSULabelVerification_CheckedChanged);
            this.chbCommonSULabelVerification.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonBPVerifyPartNumbers
            //
            this.chbCommonBPVerifyPartNumbers.AutoSize = true;
            this.chbCommonBPVerifyPartNumbers.Location = new System.Drawing.Point(4, 228);
            this.chbCommonBPVerifyPartNumbers.Name = "CommonCustomerVerifyPartNumbers";
            this.chbCommonBPVerifyPartNumbers.Size = new System.Drawing.Size(198, 17);
            this.chbCommonBPVerifyPartNumbers.TabIndex = 19;
            this.chbCommonBPVerifyPartNumbers.Text = "Verify Business Partner part numbers";
            this.chbCommonBPVerifyPartNumbers.UseVisualStyleBackColor = true;
            this.chbCommonBPVerifyPartNumbers.CheckedChanged += new System.EventHandler(this.chbCommonBPVerifyPartNumbers_CheckedChanged);
            this.chbCommonBPVerifyPartNumbers.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbPDCSwitch
            //
            this.chbPDCSwitch.AutoSize = true;
            this.chbPDCSwitch.Location = new System.Drawing.Point(4, 370);
            this.chbPDCSwitch.Name = "PDCSwitch";
            this.chbPDCSwitch.Size = new System.Drawing.Size(113, 17);
            this.chbPDCSwitch.TabIndex = 7;
            this.chbPDCSwitch.Text = "Display switch to PDC button";
            this.chbPDCSwitch.UseVisualStyleBackColor = true;
            this.chbPDCSwitch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonLogTimeContent
            //
            this.chbCommonLogTimeContent.AutoSize = true;
            this.chbCommonLogTimeContent.Location = new System.Drawing.Point(3, 416);
            this.chbCommonLogTimeContent.Name = "CommonLogTimeContent";
            this.chbCommonLogTimeContent.Size = new System.Drawing.Size(243, 17);
            this.chbCommonLogTimeContent.TabIndex = 18;
            this.chbCommonLogTimeContent.Text = "TimeLog: Collect data about action arguments";
            this.chbCommonLogTimeContent.UseVisualStyleBackColor = true;
            this.chbCommonLogTimeContent.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonWebAdressCTLabel
            //
            this.chbCommonWebAdressCTLabel.AutoSize = true;
            this.chbCommonWebAdressCTLabel.Location = new System.Drawing.Point(3, 29);
            this.chbCommonWebAdressCTLabel.Name = "CommonCheckWebAdressCTLabel";
            this.chbCommonWebAdressCTLabel.Size = new System.Drawing.Size(137, 17);
            this.chbCommonWebAdressCTLabel.TabIndex = 6;
            this.chbCommonWebAdressCTLabel.Text = "CylaLia Labels web address";
            this.chbCommonWebAdressCTLabel.UseVisualStyleBackColor = true;
            this.chbCommonWebAdressCTLabel.CheckedChanged += new System.EventHandler(this.chbCommonWebAdressCTLabel_CheckedChanged);
            this.chbCommonWebAdressCTLabel.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbxCommonWebAdressCTLabel
            //
            this.tbxCommonWebAdressCTLabel.Enabled = false;
            this.tbxCommonWebAdressCTLabel.Location = new System.Drawing.Point(231, 29);
            this.tbxCommonWebAdressCTLabel.Name = "CommonWebAdressCTLabel";
            this.tbxCommonWebAdressCTLabel.Size = new System.Drawing.Size(163, 20);
            this.tbxCommonWebAdressCTLabel.TabIndex = 8;
            this.tbxCommonWebAdressCTLabel.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnCommonConnectCTLabelServer
            //
            this.btnCommonConnectCTLabelServer.Enabled = false;
            this.btnCommonConnectCTLabelServer.Location = new System.Drawing.Point(401, 29);
            this.btnCommonConnectCTLabelServer.Name = "btnCommonConnectCTLabelServer";
            this.btnCommonConnectCTLabelServer.Size = new System.Drawing.Size(75, 20);
            this.btnCommonConnectCTLabelServer.TabIndex = 23;
            this.btnCommonConnectCTLabelServer.Text = "Test";
            this.btnCommonConnectCTLabelServer.UseVisualStyleBackColor = true;
            this.btnCommonConnectCTLabelServer.Click += new System.EventHandler(this.btnCommonConnectCTLabelServer_Click);
            //
            // chbCommonPrinterNameForUserSettingsInSAP
            //
            this.chbCommonPrinterNameForUserSettingsInSAP.AutoSize = true;
            this.chbCommonPrinterNameForUserSettingsInSAP.Enabled = false;
            this.chbCommonPrinterNameForUserSettingsInSAP.Location = new System.Drawing.Point(3, 98);
            this.chbCommonPrinterNameForUserSettingsInSAP.Name = "CommonPrinterNameForUserSettingsInSAP";
            this.chbCommonPrinterNameForUserSettingsInSAP.Size = new System.Drawing.Size(257, 17);
            this.chbCommonPrinterNameForUserSettingsInSAP.TabIndex = 6;
            this.chbCommonPrinterNameForUserSettingsInSAP.Text = "Retrieve printer data for each user from SAP settings";
            this.chbCommonPrinterNameForUserSettingsInSAP.UseVisualStyleBackColor = true;
            this.chbCommonPrinterNameForUserSettingsInSAP.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonSetAvailableQuantityInWorkflowQuantity
            //
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.AutoSize = true;
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.Location = new System.Drawing.Point(4, 301);
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.Name = "CommonSetAvailableQuantityInWorkflowQuantity";
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.Size = new System.Drawing.Size(299, 17);
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.TabIndex = 25;
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.Text = "Define available quantity for Item/Batch in Quantity field";
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.UseVisualStyleBackColor = true;
            this.chbCommonSetAvailableQuantityInWorkflowQuantity.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonShowPrintngButtons
            //
            this.chbCommonShowPrintngButtons.AutoSize = true;
            this.chbCommonShowPrintngButtons.Enabled = false;
            this.chbCommonShowPrintngButtons.Location = new System.Drawing.Point(3, 144);
            this.chbCommonShowPrintngButtons.Name = "CommonShowPrintngButtons";
            this.chbCommonShowPrintngButtons.Size = new System.Drawing.Size(126, 17);
            this.chbCommonShowPrintngButtons.TabIndex = 25;
            this.chbCommonShowPrintngButtons.Text = "Display print buttons";
            this.chbCommonShowPrintngButtons.UseVisualStyleBackColor = true;
            this.chbCommonShowPrintngButtons.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty
            //
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.AutoSize = true;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Enabled = false;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Location = new System.Drawing.Point(4, 255);
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Name = "CommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty";
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Size = new System.Drawing.Size(460, 17);
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.TabIndex = 25;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Text = "Verify Business Partner part numbers for first Item in SU when CardCode is empty o" +
    "n Delivery";
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.UseVisualStyleBackColor = true;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery
            //
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.AutoSize = true;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Enabled = false;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Location = new System.Drawing.Point(4, 278);
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Name = "CommonVerifyBPPartNumberForFirstItemInSUOnDelivery";
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Size = new System.Drawing.Size(375, 17);
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.TabIndex = 25;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Text = "Always verify Business Partner part numbers for first item in SU on Delivery";
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.UseVisualStyleBackColor = true;
            this.chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonRequiredChoiceOfThePrinter
            //
            this.chbCommonRequiredChoiceOfThePrinter.AutoSize = true;
            this.chbCommonRequiredChoiceOfThePrinter.Enabled = false;
            this.chbCommonRequiredChoiceOfThePrinter.Location = new System.Drawing.Point(3, 52);
            this.chbCommonRequiredChoiceOfThePrinter.Name = "CommonRequiredChoiceOfThePrinter";
            this.chbCommonRequiredChoiceOfThePrinter.Size = new System.Drawing.Size(166, 17);
            this.chbCommonRequiredChoiceOfThePrinter.TabIndex = 25;
            this.chbCommonRequiredChoiceOfThePrinter.Text = "Mandatory Printer Selection";
            this.chbCommonRequiredChoiceOfThePrinter.UseVisualStyleBackColor = true;
            this.chbCommonRequiredChoiceOfThePrinter.CheckedChanged += new System.EventHandler(this.chbCommonRequiredChoiceOfThePrinter_CheckedChange);
            this.chbCommonRequiredChoiceOfThePrinter.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction
            //
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.AutoSize = true;
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Enabled = false;
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Location = new System.Drawing.Point(3, 121);
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Name = "CommonGetPrinterNameFromSQLQueryInCTLabelTransaction";
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Size = new System.Drawing.Size(298, 17);
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.TabIndex = 20;
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Text = "Retrieve printer name from SQL Query in CylaLia Labels";
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.UseVisualStyleBackColor = true;
            this.chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin
            //
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.AutoSize = true;
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Enabled = false;
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Location = new System.Drawing.Point(3, 75);
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Name = "CommonChoosePrinterOnClientWMSEachTimeNewUserLogin";
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Size = new System.Drawing.Size(304, 17);
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.TabIndex = 25;
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Text = "Select printer on CylaLia WMS client each time a new user logs in";
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.UseVisualStyleBackColor = true;
            this.chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonDraftSaveQtyOnlyPickedItems
            //
            this.chbCommonDraftSaveQtyOnlyPickedItems.AutoSize = true;
            this.chbCommonDraftSaveQtyOnlyPickedItems.Location = new System.Drawing.Point(4, 324);
            this.chbCommonDraftSaveQtyOnlyPickedItems.Name = "CommonDraftSaveQtyOnlyPickedItems";
            this.chbCommonDraftSaveQtyOnlyPickedItems.Size = new System.Drawing.Size(266, 17);
            this.chbCommonDraftSaveQtyOnlyPickedItems.TabIndex = 9;
            this.chbCommonDraftSaveQtyOnlyPickedItems.Text = "Only picked quantity to be saved to Draft Documents";
            this.chbCommonDraftSaveQtyOnlyPickedItems.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonSetDocumentSeriesOnFirstScreen
            //
            this.chbCommonSetDocumentSeriesOnFirstScreen.AutoSize = true;
            this.chbCommonSetDocumentSeriesOnFirstScreen.Location = new System.Drawing.Point(4, 347);
            this.chbCommonSetDocumentSeriesOnFirstScreen.Name = "CommonSetDocumentSeriesOnFirstScreen";
            this.chbCommonSetDocumentSeriesOnFirstScreen.Size = new System.Drawing.Size(224, 17);
            this.chbCommonSetDocumentSeriesOnFirstScreen.TabIndex = 25;
            this.chbCommonSetDocumentSeriesOnFirstScreen.Text = "Document Numbering Series selection on first window";
            this.chbCommonSetDocumentSeriesOnFirstScreen.UseVisualStyleBackColor = true;
            this.chbCommonSetDocumentSeriesOnFirstScreen.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonWebAdressCTWeightService
            //
            this.chbCommonWebAdressCTWeightService.AutoSize = true;
            this.chbCommonWebAdressCTWeightService.Location = new System.Drawing.Point(3, 8);
            this.chbCommonWebAdressCTWeightService.Name = "CommonCheckWebAdressCTWeightService";
            this.chbCommonWebAdressCTWeightService.Size = new System.Drawing.Size(179, 17);
            this.chbCommonWebAdressCTWeightService.TabIndex = 6;
            this.chbCommonWebAdressCTWeightService.Text = "CylaLia Weight Service web address";
            this.chbCommonWebAdressCTWeightService.UseVisualStyleBackColor = true;
            this.chbCommonWebAdressCTWeightService.CheckedChanged += new System.EventHandler(this.chbCommonWebAdressCTWeightService_CheckedChanged);
            this.chbCommonWebAdressCTWeightService.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbxCommonWebAdressCTWeightService
            //
            this.tbxCommonWebAdressCTWeightService.Enabled = false;
            this.tbxCommonWebAdressCTWeightService.Location = new System.Drawing.Point(231, 8);
            this.tbxCommonWebAdressCTWeightService.Name = "CommonWebAdressCTWeightService";
            this.tbxCommonWebAdressCTWeightService.Size = new System.Drawing.Size(163, 20);
            this.tbxCommonWebAdressCTWeightService.TabIndex = 8;
            this.tbxCommonWebAdressCTWeightService.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonDeleteDraftAfterSaveAsDocument
            //
            this.chbCommonDeleteDraftAfterSaveAsDocument.AutoSize = true;
            this.chbCommonDeleteDraftAfterSaveAsDocument.Location = new System.Drawing.Point(3, 393);
            this.chbCommonDeleteDraftAfterSaveAsDocument.Name = "CommonDeleteDraftAfterSaveAsDocument";
            this.chbCommonDeleteDraftAfterSaveAsDocument.Size = new System.Drawing.Size(421, 17);
            this.chbCommonDeleteDraftAfterSaveAsDocument.TabIndex = 9;
            this.chbCommonDeleteDraftAfterSaveAsDocument.Text = "Delete draft document after document save (default document will be closed)";
            this.chbCommonDeleteDraftAfterSaveAsDocument.UseVisualStyleBackColor = true;
            this.chbCommonDeleteDraftAfterSaveAsDocument.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnCommonConnectCTWeightService
            //
            this.btnCommonConnectCTWeightService.Enabled = false;
            this.btnCommonConnectCTWeightService.Location = new System.Drawing.Point(401, 8);
            this.btnCommonConnectCTWeightService.Name = "btnCommonConnectCTWeightService";
            this.btnCommonConnectCTWeightService.Size = new System.Drawing.Size(75, 23);
            this.btnCommonConnectCTWeightService.TabIndex = 23;
            this.btnCommonConnectCTWeightService.Text = "Test";
            this.btnCommonConnectCTWeightService.UseVisualStyleBackColor = true;
            this.btnCommonConnectCTWeightService.Click += new System.EventHandler(this.btnCommonConnectCTWeightService_Click);
            //
            // chbCommonEnableNegativeQtyOnUDF
            //
            this.chbCommonEnableNegativeQtyOnUDF.AutoSize = true;
            this.chbCommonEnableNegativeQtyOnUDF.Location = new System.Drawing.Point(3, 439);
            this.chbCommonEnableNegativeQtyOnUDF.Name = "CommonEnableNegativeQtyOnUDF";
            this.chbCommonEnableNegativeQtyOnUDF.Size = new System.Drawing.Size(421, 17);
            this.chbCommonEnableNegativeQtyOnUDF.TabIndex = 9;
            this.chbCommonEnableNegativeQtyOnUDF.Text = "Enable negative quantity on UDF fields";
            this.chbCommonEnableNegativeQtyOnUDF.UseVisualStyleBackColor = true;
            this.chbCommonEnableNegativeQtyOnUDF.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbCommonBlockManualChangeQuantity
            //
            this.chbCommonBlockManualChangeQuantity.AutoSize = true;
            this.chbCommonBlockManualChangeQuantity.Location = new System.Drawing.Point(650, 8);
            this.chbCommonBlockManualChangeQuantity.Name = "CommonBlockManualChangeQuantity";
            this.chbCommonBlockManualChangeQuantity.Size = new System.Drawing.Size(126, 150);
            this.chbCommonBlockManualChangeQuantity.TabIndex = 25;
            this.chbCommonBlockManualChangeQuantity.Text = "Block change manual quantity";
            this.chbCommonBlockManualChangeQuantity.UseVisualStyleBackColor = true;
            this.chbCommonBlockManualChangeQuantity.CheckedChanged += new System.EventHandler(this.chbCommonBlockManualChangeQuantity_CheckedChanged);
            this.chbCommonBlockManualChangeQuantity.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnCommonBlockManualChangeQuantity
            //
            this.btnCommonBlockManualChangeQuantity.Enabled = false;
            this.btnCommonBlockManualChangeQuantity.Location = new System.Drawing.Point(825, 5);
            this.btnCommonBlockManualChangeQuantity.Name = "btnCommonBlockManualChangeQuantity";
            this.btnCommonBlockManualChangeQuantity.Size = new System.Drawing.Size(75, 23);
            this.btnCommonBlockManualChangeQuantity.TabIndex = 23;
            this.btnCommonBlockManualChangeQuantity.Text = "Load";
            this.btnCommonBlockManualChangeQuantity.UseVisualStyleBackColor = true;
            this.btnCommonBlockManualChangeQuantity.Click += new System.EventHandler(this.btnCommonBlockManualChangeQuantity_Click);
            //
            // tbpScanningGeneral
            //
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralCheckBatchAndSerialWhenScanItem);
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralPartNumberWhenScanItem);
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN);
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralConfirmQtyWhenScanData);
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate);
            this.tbpScanningGeneral.Controls.Add(this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator);
            this.tbpScanningGeneral.Controls.Add(this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator);
            this.tbpScanningGeneral.Controls.Add(this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt);
            this.tbpScanningGeneral.Controls.Add(this.cmbScanningGeneralCopyFieldBatchToEnum);
            this.tbpScanningGeneral.Location = new System.Drawing.Point(4, 22);
            this.tbpScanningGeneral.Name = "tbpScanningGeneral";
            this.tbpScanningGeneral.Size = new System.Drawing.Size(1144, 487);
            this.tbpScanningGeneral.TabIndex = 3;
            this.tbpScanningGeneral.Text = "Scanning: general";
            this.tbpScanningGeneral.UseVisualStyleBackColor = true;
            //
            // chbScanningGeneralCheckBatchAndSerialWhenScanItem
            //
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.AutoSize = true;
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.Location = new System.Drawing.Point(3, 6);
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.Name = "CommonCheckBatchOrSerialWhenScanItem";
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.Size = new System.Drawing.Size(267, 17);
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.TabIndex = 8;
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.Text = "Identify/open items by batch/serial scanning";
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.UseVisualStyleBackColor = true;
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.CheckedChanged += new System.EventHandler(this.chbScanningGeneralCheckBatchAndSerialWhenScanItem_CheckedChanged);
            this.chbScanningGeneralCheckBatchAndSerialWhenScanItem.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbScanningGeneralPartNumberWhenScanItem
            //
            this.chbScanningGeneralPartNumberWhenScanItem.AutoSize = true;
            this.chbScanningGeneralPartNumberWhenScanItem.Location = new System.Drawing.Point(3, 52);
            this.chbScanningGeneralPartNumberWhenScanItem.Name = "CommonPartNumberWhenScanItem";
            this.chbScanningGeneralPartNumberWhenScanItem.Size = new System.Drawing.Size(289, 17);
            this.chbScanningGeneralPartNumberWhenScanItem.TabIndex = 8;
            this.chbScanningGeneralPartNumberWhenScanItem.Text = "GS1 Decoder - Check BP catalog No. on item scanning";
            this.chbScanningGeneralPartNumberWhenScanItem.UseVisualStyleBackColor = true;
            this.chbScanningGeneralPartNumberWhenScanItem.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN
            //
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.AutoSize = true;
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.Location = new System.Drawing.Point(3, 75);
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.Name = "CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN";
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.Size = new System.Drawing.Size(470, 17);
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.TabIndex = 20;
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.Text = "GS1 Decoder: Remove zeros from the beginning of scanned value with GTIN 02 and 01" +
    " prefix";
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.UseVisualStyleBackColor = true;
            this.chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbScanningGeneralConfirmQtyWhenScanData
            //
            this.chbScanningGeneralConfirmQtyWhenScanData.AutoSize = true;
            this.chbScanningGeneralConfirmQtyWhenScanData.Location = new System.Drawing.Point(3, 29);
            this.chbScanningGeneralConfirmQtyWhenScanData.Name = "CommonConfirmQtyWhenScanData";
            this.chbScanningGeneralConfirmQtyWhenScanData.Size = new System.Drawing.Size(243, 17);
            this.chbScanningGeneralConfirmQtyWhenScanData.TabIndex = 25;
            this.chbScanningGeneralConfirmQtyWhenScanData.Text = "Force quantity confirmation on quantity screen";
            this.chbScanningGeneralConfirmQtyWhenScanData.UseVisualStyleBackColor = true;
            this.chbScanningGeneralConfirmQtyWhenScanData.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate
            //
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.AutoSize = true;
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Location = new System.Drawing.Point(3, 98);
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Name = "ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate";
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Size = new System.Drawing.Size(365, 17);
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.TabIndex = 25;
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Text = "GS1 - Join (10)Batch with (17) Expiry Date if both are present in barcode";
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.UseVisualStyleBackColor = true;
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.CheckedChanged += new System.EventHandler(this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate_CheckedChanged);
            this.chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator
            //
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.AutoSize = true;
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Location = new System.Drawing.Point(3, 121);
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Name = "lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator";
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Size = new System.Drawing.Size(136, 13);
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.TabIndex = 26;
            this.lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Text = "Data connector sign/string:";
            //
            // tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator
            //
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Enabled = false;
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Location = new System.Drawing.Point(145, 118);
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Name = "ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator";
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Size = new System.Drawing.Size(276, 20);
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.TabIndex = 8;
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.TextChanged += new System.EventHandler(this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator_TextChanged);
            this.tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.TextChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt
            //
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.AutoSize = true;
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Location = new System.Drawing.Point(3, 144);
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Name = "ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt";
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Size = new System.Drawing.Size(251, 17);
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.TabIndex = 25;
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Text = "GS1 Decoder - Copy (10) Batch number to Field";
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.UseVisualStyleBackColor = true;
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.CheckedChanged += new System.EventHandler(this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt_CheckedChanged);
            this.chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // cmbScanningGeneralCopyFieldBatchToEnum
            //
            this.cmbScanningGeneralCopyFieldBatchToEnum.DisplayMember = "Key";
            this.cmbScanningGeneralCopyFieldBatchToEnum.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbScanningGeneralCopyFieldBatchToEnum.FormattingEnabled = true;
            this.cmbScanningGeneralCopyFieldBatchToEnum.Location = new System.Drawing.Point(271, 142);
            this.cmbScanningGeneralCopyFieldBatchToEnum.Name = "ScanningGeneralScanningGeneralCopyFieldBatchToEnum";
            this.cmbScanningGeneralCopyFieldBatchToEnum.Size = new System.Drawing.Size(150, 21);
            this.cmbScanningGeneralCopyFieldBatchToEnum.TabIndex = 26;
            this.cmbScanningGeneralCopyFieldBatchToEnum.ValueMember = "Value";
            this.cmbScanningGeneralCopyFieldBatchToEnum.Click += new System.EventHandler(this.cmbScanningGeneralCopyFieldBatchToEnum_Click);
            this.cmbScanningGeneralCopyFieldBatchToEnum.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbpBatches
            //
            this.tbpBatches.Controls.Add(this.chbBatchesEnableChangeStatusBatchInBatchInfo);
            this.tbpBatches.Location = new System.Drawing.Point(4, 22);
            this.tbpBatches.Name = "tbpBatches";
            this.tbpBatches.Size = new System.Drawing.Size(1144, 487);
            this.tbpBatches.TabIndex = 6;
            this.tbpBatches.Text = "Batches";
            this.tbpBatches.UseVisualStyleBackColor = true;
            //
            // chbBatchesEnableChangeStatusBatchInBatchInfo
            //
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.AutoSize = true;
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.Location = new System.Drawing.Point(3, 3);
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.Name = "BatchesEnableChangeStatusBatchInBatchInfo";
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.Size = new System.Drawing.Size(229, 17);
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.TabIndex = 2;
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.Text = "Enable Batch Status change on Batch Info";
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.UseVisualStyleBackColor = true;
            this.chbBatchesEnableChangeStatusBatchInBatchInfo.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // tbpStockCounting
            //
            this.tbpStockCounting.Controls.Add(this.lblStockCountingSelectWorkflowItemDetailsReturn);
            this.tbpStockCounting.Controls.Add(this.chbStockCountingScanDocNum);
            this.tbpStockCounting.Controls.Add(this.cmbStockCountingSelectWorkflowItemDetailsReturn);
            this.tbpStockCounting.Controls.Add(this.chbSCDemonstrateSpecificMessageAfterAddingBatch);
            this.tbpStockCounting.Controls.Add(this.btnSCDemonstrateSpecificMessageAfterAddingBatch);
            this.tbpStockCounting.Controls.Add(this.chbStockCountingForceManualQty);
            this.tbpStockCounting.Controls.Add(this.chbStockCountingHideInWhsQtyInfo);
            this.tbpStockCounting.Controls.Add(this.chbStockCountingAfterUpdateLineMarkAsCounted);
            this.tbpStockCounting.Controls.Add(this.chbStockCountingCheckAutomaticallyChooseBinForBatch);
            this.tbpStockCounting.Location = new System.Drawing.Point(4, 22);
            this.tbpStockCounting.Name = "tbpStockCounting";
            this.tbpStockCounting.Size = new System.Drawing.Size(1144, 487);
            this.tbpStockCounting.TabIndex = 7;
            this.tbpStockCounting.Text = "Stock Counting";
            this.tbpStockCounting.UseVisualStyleBackColor = true;
            //
            // lblStockCountingSelectWorkflowItemDetailsReturn
            //
            this.lblStockCountingSelectWorkflowItemDetailsReturn.AutoSize = true;
            this.lblStockCountingSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(3, 6);
            this.lblStockCountingSelectWorkflowItemDetailsReturn.Name = "lblStockCountingSelectWorkflowItemDetailsReturn";
            this.lblStockCountingSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(246, 13);
            this.lblStockCountingSelectWorkflowItemDetailsReturn.TabIndex = 24;
            this.lblStockCountingSelectWorkflowItemDetailsReturn.Text = "After saving, auto return to:";
            //
            // chbStockCountingScanDocNum
            //
            this.chbStockCountingScanDocNum.AutoSize = true;
            this.chbStockCountingScanDocNum.Location = new System.Drawing.Point(6, 53);
            this.chbStockCountingScanDocNum.Name = "StockCountingScanDocNum";
            this.chbStockCountingScanDocNum.Size = new System.Drawing.Size(237, 17);
            this.chbStockCountingScanDocNum.TabIndex = 25;
            this.chbStockCountingScanDocNum.Text = "Scan DocNum on Base Document selection window";
            this.chbStockCountingScanDocNum.UseVisualStyleBackColor = true;
            this.chbStockCountingScanDocNum.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // cmbStockCountingSelectWorkflowItemDetailsReturn
            //
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.FormattingEnabled = true;
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.Location = new System.Drawing.Point(319, 3);
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.Name = "StockCountingSelectWorkflowItemDetailsReturn";
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.Size = new System.Drawing.Size(230, 21);
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.TabIndex = 26;
            this.cmbStockCountingSelectWorkflowItemDetailsReturn.SelectedIndexChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbSCDemonstrateSpecificMessageAfterAddingBatch
            //
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.AutoSize = true;
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.Location = new System.Drawing.Point(6, 30);
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.Name = "SCDemonstrateSpecificMessageAfterAddingBatch";
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.Size = new System.Drawing.Size(295, 17);
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.TabIndex = 1;
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.Text = "Display message after adding batches";
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.UseVisualStyleBackColor = true;
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.CheckedChanged += new System.EventHandler(this.chbSCDemonstrateSpecificMessageAfterAddingBatch_CheckedChanged);
            this.chbSCDemonstrateSpecificMessageAfterAddingBatch.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // btnSCDemonstrateSpecificMessageAfterAddingBatch
            //
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Enabled = false;
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Location = new System.Drawing.Point(319, 26);
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Name = "btnSCDemonstrateSpecificMessageAfterAddingBatch";
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Size = new System.Drawing.Size(98, 23);
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.TabIndex = 28;
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Text = "Load";
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.UseVisualStyleBackColor = true;
            this.btnSCDemonstrateSpecificMessageAfterAddingBatch.Click += new System.EventHandler(this.btnSCDemonstrateSpecificMessageAfterAddingBatch_Click);
            //
            // chbStockCountingForceManualQty
            //
            this.chbStockCountingForceManualQty.AutoSize = true;
            this.chbStockCountingForceManualQty.Location = new System.Drawing.Point(6, 76);
            this.chbStockCountingForceManualQty.Name = "StockCountingForceManualQty";
            this.chbStockCountingForceManualQty.Size = new System.Drawing.Size(130, 17);
            this.chbStockCountingForceManualQty.TabIndex = 25;
            this.chbStockCountingForceManualQty.Text = "Force manual quantity confirmation";
            this.chbStockCountingForceManualQty.UseVisualStyleBackColor = true;
            this.chbStockCountingForceManualQty.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbStockCountingHideInWhsQtyInfo
            //
            this.chbStockCountingHideInWhsQtyInfo.AutoSize = true;
            this.chbStockCountingHideInWhsQtyInfo.Location = new System.Drawing.Point(6, 145);
            this.chbStockCountingHideInWhsQtyInfo.Name = "StockCountingHideInWhsQtyInfo";
            this.chbStockCountingHideInWhsQtyInfo.Size = new System.Drawing.Size(215, 17);
            this.chbStockCountingHideInWhsQtyInfo.TabIndex = 25;
            this.chbStockCountingHideInWhsQtyInfo.Text = "Hide In Warehouse Quantity information";
            this.chbStockCountingHideInWhsQtyInfo.UseVisualStyleBackColor = true;
            this.chbStockCountingHideInWhsQtyInfo.CheckedChanged += new System.EventHandler(this.CustomConfigSettingChanged);
            //
            // chbStockCountingAfterUpdateLineMarkAsCounted
            //
            this.chbStockCountingAfterUpdateLineMarkAsCounted.AutoSize = true;
            this.chbStockCountingAfterUpdateLineMarkAsCounted.Location = new System.Drawing.Point(6, 122);
            this.chbStockCountingAfterUpdateLineMarkAsCounted.Name = "StockCountingAfterUpdateLineMarkAsCounted";
            this.chbStockCountingAfterUpdateLineMarkAsCounted.Size = new System.Drawing.Size(286, 17);
        }
    }
}
