// CustomCofiguration.frmMain
using CylaLia.Base.Enums;
using CylaLia.Base.Managers;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CustomCofiguration;

public partial class frmMain : Form
{
	/// <summary>
	/// Fills the form's settings controls from _configReader, one stored key at a time and grouped
	/// by module. Booleans go to check boxes through ReadBoolValue and free text goes to text boxes
	/// through ReadValue. Enum settings go to combo boxes filled with description/value pairs, and
	/// counts go to NumericUpDown controls after parsing with fallbacks. Key strings do not always
	/// follow control names (chbSUBatchesFIFOConfirmation reads "BatchQueueUseAuthorization"), so
	/// take a control's key from this method. A few Enabled states are derived from loaded values,
	/// so those lines must stay after the check boxes they read.
	/// </summary>
	private void InitUI()
	{
		// Goods Receipt PO settings start here. The draft switch is stored under
		// "TmpGoodsReceiptPO" and its companion under "AllowNoGoodsReceiptDraft", not under the
		// GRPO prefix that most keys below use.
		chbGRPODraftOn.Checked = _configReader.ReadBoolValue("TmpGoodsReceiptPO");
		chbGRPOEnableDocumentsWithDrafts.Checked = _configReader.ReadBoolValue("AllowNoGoodsReceiptDraft");
		chbGRPOShowProjects.Checked = _configReader.ReadBoolValue("ShowGRPOProjectSelection");
		// The default project is free text, copied into Text exactly as ReadValue returns it, with
		// no trimming or validation in this method.
		tbxGRPODefaultProject.Text = _configReader.ReadValue("GRPODefaultProject");
		chbGRPOPickOnlyOneItemWhenUseSUCreatorFromBaseDocument.Checked = _configReader.ReadBoolValue("GRPOPickOnlyOneItemWhenUseSUCreatorFromBaseDocument");
		chbGRPOEnableAddingItemDifferentWarehouse.Checked = _configReader.ReadBoolValue("GRPOEnableAddingItemDifferentWarehouse");
		chbGRPOForceManualQty.Checked = _configReader.ReadBoolValue("GRPOForceManualQty");
		chbGRPOScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("GRPOScanDocNumBaseDocument");
		chbGRPOEnableAddingItemWithEmptyBinCode.Checked = _configReader.ReadBoolValue("GRPOEnableAddingItemWithEmptyBinCode");
		chbGRPOEnableNegativeQuantityForUnmanagedItem.Checked = _configReader.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem");
		// The return-workflow combo is first given the description/value pairs built from
		// ReturnWorkflowEnum. Then the stored enum is cast to int to match the int values those
		// pairs carry. The list must be assigned before SelectedValue, or there would be no item
		// to select.
		cmbGRPOSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbGRPOSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("GRPOSelectWorkflowItemDetailsReturn");
		// The next four combos use the same PopUpActionOptionsEnum, but each gets its own
		// GetDescriptionsWithValues call. Combos bound to one shared list object on the same form
		// would share a CurrencyManager and change selection together.
		cmbGRPOShowPopUpDateFromBaseDocWithDateToday.DataSource = CylaLia.Tools.EnumUtils<PopUpActionOptionsEnum>.GetDescriptionsWithValues<PopUpActionOptionsEnum>();
		cmbGRPOShowPopUpDateFromBaseDocWithDateToday.SelectedValue = (int)_configReader.ReadEnumValue<PopUpActionOptionsEnum>("GRPOShowPopUpDateFromBaseDocWithDateToday");
		cmbGRPOValidationAddingNewItemWhenUseBaseDocument.DataSource = CylaLia.Tools.EnumUtils<PopUpActionOptionsEnum>.GetDescriptionsWithValues<PopUpActionOptionsEnum>();
		// The stored key here says "ShowPopUp" while the control says "Validation". The key
		// string, not the control name, decides which stored value is loaded.
		cmbGRPOValidationAddingNewItemWhenUseBaseDocument.SelectedValue = (int)_configReader.ReadEnumValue<PopUpActionOptionsEnum>("GRPOShowPopUpAddingNewItemWhenUseBaseDocument");
		cmbGRPOValidationUpQtyItemWhenUseBaseDocument.DataSource = CylaLia.Tools.EnumUtils<PopUpActionOptionsEnum>.GetDescriptionsWithValues<PopUpActionOptionsEnum>();
		cmbGRPOValidationUpQtyItemWhenUseBaseDocument.SelectedValue = (int)_configReader.ReadEnumValue<PopUpActionOptionsEnum>("GRPOValidationUpQtyItemWhenUseBaseDocument");
		cmbGRPOValidationExpiryDateItem.DataSource = CylaLia.Tools.EnumUtils<PopUpActionOptionsEnum>.GetDescriptionsWithValues<PopUpActionOptionsEnum>();
		cmbGRPOValidationExpiryDateItem.SelectedValue = (int)_configReader.ReadEnumValue<PopUpActionOptionsEnum>("GRPOValidationExpiryDateItem");
		chbGRPOEnableAddAttachment.Checked = _configReader.ReadBoolValue("GRPOEnableAddAttachment");
		chbGRPOShowTaxDate.Checked = _configReader.ReadBoolValue("GRPOShowTaxDate");
		chbGRPOShowCostDimensions.Checked = _configReader.ReadBoolValue("GRPOShowCostDimensions");
		chbGRPOKeepSelectedBinLocation.Checked = _configReader.ReadBoolValue("GRPOKeepSelectedBinLocation");
		// Goods Receipt (non-PO) settings. Keys are matched by exact string, so spellings such as
		// "GoodsReceipEnableAddingItemWithEmptyBinCode" and "GoodsReceipShowCostDimensions" must
		// stay as written to keep finding their stored values.
		chbGoodsReceiptEnableSaveToDraft.Checked = _configReader.ReadBoolValue("GoodsReceiptEnableSaveToDraft");
		chbGoodsReceiptEnableSaveDocWhenDraftsOn.Checked = _configReader.ReadBoolValue("GoodsReceiptEnableSaveDocWhenDraftsOn");
		cmbGoodsReceiptSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbGoodsReceiptSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("GoodsReceiptSelectWorkflowItemDetailsReturn");
		chbGoodsReceipEnableAddingItemDifferentWarehouse.Checked = _configReader.ReadBoolValue("GoodsReceiptEnableAddingItemDifferentWarehouse");
		chbGoodsReceipForceManualQty.Checked = _configReader.ReadBoolValue("GoodsReceiptForceManualQty");
		chbGoodsReceipEnableAddingItemWithEmptyBinCode.Checked = _configReader.ReadBoolValue("GoodsReceipEnableAddingItemWithEmptyBinCode");
		chbGoodsReceiptShowProjectSelection.Checked = _configReader.ReadBoolValue("GoodsReceiptShowProjectSelection");
		tbxGoodsReceiptDefaultProject.Text = _configReader.ReadValue("GoodsReceiptDefaultProject");
		chbGoodsReceiptShowCostDimensions.Checked = _configReader.ReadBoolValue("GoodsReceipShowCostDimensions");
		chbGoodsReceiptKeepSelectedBinLocation.Checked = _configReader.ReadBoolValue("GoodsReceiptKeepSelectedBinLocation");
		// Delivery settings, with the draft pair "TmpDelivery" and "AllowNoDeliveryDraft"
		// mirroring the GRPO pair above.
		chbDeliveryEnableDrafts.Checked = _configReader.ReadBoolValue("TmpDelivery");
		chbDeliveryEnableDocumentsWithDrafts.Checked = _configReader.ReadBoolValue("AllowNoDeliveryDraft");
		chbDeliveryProjectSelection.Checked = _configReader.ReadBoolValue("ShowDeliveryProjectSelection");
		tbxDeliveryDefaultProject.Text = _configReader.ReadValue("DeliveryDefaultProject");
		chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Checked = _configReader.ReadBoolValue("DeliveryPickOnlyPreSelectedBatchesAndSerials");
		// The delivery workflow list is kept in a local and bound with ValueMember "Value" and
		// DisplayMember "Key" set before DataSource. The combo shows each description, and
		// SelectedValue works on the int value from the first binding.
		List<KeyValuePair<string, int>> descriptionsWithValues = CylaLia.Tools.EnumUtils<DeliveryWorkflowType>.GetDescriptionsWithValues<DeliveryWorkflowType>();
		chbDeliveryWorkflowType.ValueMember = "Value";
		chbDeliveryWorkflowType.DisplayMember = "Key";
		chbDeliveryWorkflowType.DataSource = descriptionsWithValues;
		// Unlike most enum combos here, this setting is read as raw text and parsed in place. An
		// empty or missing value skips the block and leaves whatever item the data binding
		// selected.
		string deliveryWorkflowTypeText = _configReader.ReadValue("DeliveryWorkflowType");
		if (!string.IsNullOrEmpty(deliveryWorkflowTypeText))
		{
			// The TryParse result is not checked. Stored "2" sets SelectedValue to 2, while
			// non-numeric text such as "x" leaves deliveryWorkflowType at 0, so SelectedValue is
			// set to 0.
			int.TryParse(deliveryWorkflowTypeText, out var deliveryWorkflowType);
			chbDeliveryWorkflowType.SelectedValue = deliveryWorkflowType;
		}
		chbDeliveryBlockIssueMoreThanOnOrder.Checked = _configReader.ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder");
		List<KeyValuePair<string, int>> descriptionsWithValues2 = CylaLia.Tools.EnumUtils<DeliverySUValidation>.GetDescriptionsWithValues<DeliverySUValidation>();
		cbxDeliverySUValidation.DisplayMember = "Key";
		cbxDeliverySUValidation.ValueMember = "Value";
		cbxDeliverySUValidation.DataSource = descriptionsWithValues2;
		// The SU validation rule is stored under "DeliverySUValidationRule". Display and value
		// members are set before DataSource, so the int cast matches an item's Value.
		cbxDeliverySUValidation.SelectedValue = (int)_configReader.ReadEnumValue<DeliverySUValidation>("DeliverySUValidationRule");
		chbDeliveryHideScannedSUOnItemList.Checked = _configReader.ReadBoolValue("DeliverySUHideScannedOnItemList");
		chbDeliveryNotAddItemWghenScan.Checked = _configReader.ReadBoolValue("DeliveryPreventAddItemOnScan");
		// This key is the control's own name, "chbDeliveryPartScanBlockCode", rather than a
		// Delivery-prefixed setting name. Changing either string would stop the stored value from
		// being found.
		chbDeliveryPartScanBlockCode.Checked = _configReader.ReadBoolValue("chbDeliveryPartScanBlockCode");
		chbDeliveryEnableScannigItemDifferentWarehouse.Checked = _configReader.ReadBoolValue("DeliveryEnableScannigItemDifferentWarehouse");
		chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Checked = _configReader.ReadBoolValue("DeliverycWhenUsingPickListPickOnlyPreSelectedBatches");
		// The pick-list-only batch option can be used only while the broader "pick only
		// preselected batches and serials" box is unchecked. The state is set once from the loaded
		// values, so this line must follow both check-box assignments. Both checked means this box
		// is shown checked but disabled.
		chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches.Enabled = !chbDeliveryPickOnlyPreSelectedBatchesAndSerials.Checked;
		chbDeliveryAlwaysChargeFullFreight.Checked = _configReader.ReadBoolValue("DeliveryAlwaysChargeFullFreight");
		chbDeliveryScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("DeliveryScanDocNumBaseDocument");
		chbDeliveryCopyPackedItemsFromPickList.Checked = _configReader.ReadBoolValue("DeliveryCopyPackedItemsFromPickList");
		chbDeliveryNewDeliveryCustomerWarehouse.Checked = _configReader.ReadBoolValue("DeliveryNewDeliveryCustomerWarehouse");
		chbDeliveryShowCostDimensions.Checked = _configReader.ReadBoolValue("DeliveryShowCostDimensions");
		cmbPickAndPackWorkflowType.DisplayMember = "Key";
		cmbPickAndPackWorkflowType.ValueMember = "Value";
		cmbPickAndPackWorkflowType.DataSource = CylaLia.Tools.EnumUtils<DeliveryWorkflowType>.GetDescriptionsWithValues<DeliveryWorkflowType>();
		// Pick and Pack reuses DeliveryWorkflowType for its item list but reads its own key
		// through ReadEnumValue, so its selection is independent of the delivery combo above.
		cmbPickAndPackWorkflowType.SelectedValue = (int)_configReader.ReadEnumValue<DeliveryWorkflowType>("PickAndPackWorkflowType");
		// Stock transfer settings. The first key carries no module prefix, and the close option
		// uses the short "ST" prefix instead.
		chbSTDismissInventoryTransferRequestBeforeCloseDocument.Checked = _configReader.ReadBoolValue("DismissInventoryTransferRequestBeforeCloseDocument");
		chbSTCloseDismissInventoryTransferRequestDocument.Checked = _configReader.ReadBoolValue("STCloseDismissInventoryTransferRequestDocument");
		chbStockTransferShowProjectSelection.Checked = _configReader.ReadBoolValue("StockTransferShowProjectSelection");
		tbxStockTransferDefaultProject.Text = _configReader.ReadValue("StockTransferDefaultProject");
		chbStockTransferBlockedAddingNewItemWhenUseBaseDocument.Checked = _configReader.ReadBoolValue("StockTransferBlockedAddingNewItemWhenUseBaseDocument");
		chbStockTransferSkipDestinationWhsAndBinSelection.Checked = _configReader.ReadBoolValue("StockTransferSkipDestinationWhsAndBinSelection");
		chbStockTransferScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("StockTransferScanDocNumBaseDocument");
		chbStockTransferForceManualQty.Checked = _configReader.ReadBoolValue("StockTransferForceManualQty");
		// The "cannot pick more" check box is stored under
		// "StockTransferBlockTransferMoreThanOnRequest".
		chbStockTransferCannotPickMoreOnTransfer.Checked = _configReader.ReadBoolValue("StockTransferBlockTransferMoreThanOnRequest");
		chbStockTransferShowCostDimensions.Checked = _configReader.ReadBoolValue("StockTransferShowCostDimensions");
		// Goods issue settings. The project text box reads "GoodsIssueDefaultProject" although the
		// control name is spelled differently.
		chbGoodsIssueProjectSelection.Checked = _configReader.ReadBoolValue("ShowGoodsIssueProjectSelection");
		tbxGoodsIssueDefualtProject.Text = _configReader.ReadValue("GoodsIssueDefaultProject");
		chbGoodsIssueShowDimensions.Checked = _configReader.ReadBoolValue("GoodsIssueShowCostDimensions");
		chbGoodsIssueForceManualQty.Checked = _configReader.ReadBoolValue("GoodsIssueForceManualQuantity");
		// Common settings start here. The CT label address has a separate switch key
		// ("CommonCheckWebAdressCTLabel") and text key ("CommonWebAdressCTLabel"). Both are loaded
		// independently, so the address text is filled even when the switch is off.
		chbCommonWebAdressCTLabel.Checked = _configReader.ReadBoolValue("CommonCheckWebAdressCTLabel");
		chbCommonPrinterNameForUserSettingsInSAP.Checked = _configReader.ReadBoolValue("CommonPrinterNameForUserSettingsInSAP");
		tbxCommonWebAdressCTLabel.Text = _configReader.ReadValue("CommonWebAdressCTLabel");
		chbCommonShowPrintngButtons.Checked = _configReader.ReadBoolValue("CommonShowPrintngButtons");
		chbPDCSwitch.Checked = _configReader.ReadBoolValue("PDCSwitch");
		chbStockCountingCheckAutomaticallyChooseBinForBatch.Checked = _configReader.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch");
		chbCommonLogTimeContent.Checked = _configReader.ReadBoolValue("CommonLogTimeContent");
		chbCommonSULabelVerification.Checked = _configReader.ReadBoolValue("CommonSUVerifySULabels");
		chbCommonBPVerifyPartNumbers.Checked = _configReader.ReadBoolValue("CommonCustomerVerifyPartNumbers");
		// Card-code lists for SU-label and part-number verification are plain text, shown as
		// stored, beside the check boxes that turn each verification on.
		tbxCommonVerifySULabels.Text = _configReader.ReadValue("CommonSUVerifySuLabelsCardCodes");
		tbxCommonVarifyPartnumberBPs.Text = _configReader.ReadValue("CommonVerifyPartNumbersCardCodes");
		chbCommonSetAvailableQuantityInWorkflowQuantity.Checked = _configReader.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity");
		chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty.Checked = _configReader.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty");
		chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery.Checked = _configReader.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUOnDelivery");
		chbCommonRequiredChoiceOfThePrinter.Checked = _configReader.ReadBoolValue("CommonRequiredChoiceOfThePrinter");
		chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction.Checked = _configReader.ReadBoolValue("CommonGetPrinterNameFromSQLQueryInCTLabelTransaction");
		chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin.Checked = _configReader.ReadBoolValue("CommonChoosePrinterOnClientWMSEachTimeNewUserLogin");
		chbCommonDraftSaveQtyOnlyPickedItems.Checked = _configReader.ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems");
		chbCommonSetDocumentSeriesOnFirstScreen.Checked = _configReader.ReadBoolValue("CommonSetDocumentSeriesOnFirstScreen");
		// The CT weight service follows the same split as the CT label: one key for the switch,
		// one for the address text.
		chbCommonWebAdressCTWeightService.Checked = _configReader.ReadBoolValue("CommonCheckWebAdressCTWeightService");
		tbxCommonWebAdressCTWeightService.Text = _configReader.ReadValue("CommonWebAdressCTWeightService");
		chbCommonDeleteDraftAfterSaveAsDocument.Checked = _configReader.ReadBoolValue("CommonDeleteDraftAfterSaveAsDocument");
		chbCommonEnableNegativeQtyOnUDF.Checked = _configReader.ReadBoolValue("CommonEnableNegativeQtyOnUDF");
		chbCommonBlockManualChangeQuantity.Checked = _configReader.ReadBoolValue("CommonBlockManualChangeQuantity");
		// The VDA scan count block runs only when the stored text is non-empty, so a missing key
		// leaves the control at its current value. Non-numeric text falls back to 1 ("abc" gives
		// 1, "3" gives 3). There is no range check here, so the number must lie within the
		// control's Minimum and Maximum, because NumericUpDown.Value throws
		// ArgumentOutOfRangeException outside them.
		string vdaNumberOfScanText = _configReader.ReadValue("CommonVDANumberOfScan");
		if (!string.IsNullOrEmpty(vdaNumberOfScanText))
		{
			int vdaNumberOfScan = 1;
			// TryParse writes 0 to its out variable on failure, replacing the initial 1, which is
			// why 1 is assigned again inside this branch.
			if (!int.TryParse(vdaNumberOfScanText, out vdaNumberOfScan))
			{
				vdaNumberOfScan = 1;
			}
			numCommonVDANumberOfScan.Value = vdaNumberOfScan;
		}
		// The connection idle time follows the same pattern: skipped when empty, 1 when
		// unparseable, otherwise the parsed number ("10" gives 10), with the control's own bounds
		// as the only limit.
		string idleTimeText = _configReader.ReadValue("CommonReleaseConnectionIdleTime");
		if (!string.IsNullOrEmpty(idleTimeText))
		{
			int idleTime = 1;
			if (!int.TryParse(idleTimeText, out idleTime))
			{
				idleTime = 1;
			}
			numCommonReleaseConnectionIdleTime.Value = idleTime;
		}
		// "CommonReleaseConnectionCleanupTimespan" feeds numCommonConnectionPoolCleanupPeriod,
		// with the same empty-skip and fall-back-to-1 handling as the two blocks above.
		string cleanupTimespanText = _configReader.ReadValue("CommonReleaseConnectionCleanupTimespan");
		if (!string.IsNullOrEmpty(cleanupTimespanText))
		{
			int cleanupTimespan = 1;
			if (!int.TryParse(cleanupTimespanText, out cleanupTimespan))
			{
				cleanupTimespan = 1;
			}
			numCommonConnectionPoolCleanupPeriod.Value = cleanupTimespan;
		}
		// Scanning settings. The first four keys use the "Common" prefix although their controls
		// use "ScanningGeneral", so search by key string when tracing where a value is stored.
		chbScanningGeneralCheckBatchAndSerialWhenScanItem.Checked = _configReader.ReadBoolValue("CommonCheckBatchOrSerialWhenScanItem");
		chbScanningGeneralConfirmQtyWhenScanData.Checked = _configReader.ReadBoolValue("CommonConfirmQtyWhenScanData");
		chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN.Checked = _configReader.ReadBoolValue("CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN");
		chbScanningGeneralPartNumberWhenScanItem.Checked = _configReader.ReadBoolValue("CommonPartNumberWhenScanItem");
		chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate.Checked = _configReader.ReadBoolValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate");
		// The separator is free text, shown as stored next to the check box that joins batch
		// number and expiry date.
		tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator.Text = _configReader.ReadValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator");
		chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt.Checked = _configReader.ReadBoolValue("ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt");
		chbSUHideSUOptions.Checked = _configReader.ReadBoolValue("HideSUOptions");
		chbSUHideContinueSU.Checked = _configReader.ReadBoolValue("SUHideContinueSU");
		// The SU code length, unlike the blocks above, has no empty-text skip. Empty or
		// non-numeric text makes TryParse set 0, which the range check turns into 20. Values from
		// 20 to 30 are kept ("25" stays 25), while "12" or "35" becomes 20.
		string suCodeLengthText = _configReader.ReadValue("SUCodeLength");
		int suCodeLength = 20;
		// TryParse always assigns its out variable, so the initial 20 never survives this call;
		// the effective default comes from the range check that follows.
		int.TryParse(suCodeLengthText, out suCodeLength);
		if (suCodeLength < 20 || suCodeLength > 30)
		{
			suCodeLength = 20;
		}
		numSUCodeLength.Value = suCodeLength;
		chbSUEnableShowAndEditUDFinSUInFo.Checked = _configReader.ReadBoolValue("SUEnableShowAndEditUDFinSUInFo");
		chbSUShowLocationInfoOnDelivery.Checked = _configReader.ReadBoolValue("SUShowLocationInfoOnDelivery");
		chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Checked = _configReader.ReadBoolValue("chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo");
		// The extra-field barcode button is usable only when its check box loaded as checked. The
		// check box's key is again the control name itself.
		btnSUBarCodeExtraFieldScanSUInfo.Enabled = chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo.Checked;
		tbxSUBarCodeExtraFieldScanSUInfo.Text = _configReader.ReadValue("SUBarCodeExtraFieldScanSUInfo");
		chbSUCopyCardCodeEveryTimeNewGRPOIsAdded.Checked = _configReader.ReadBoolValue("SUCopyCardCodeEveryTimeNewGRPOIsAdded");
		chbSUEnableCustomerSelectionOnNewSUInSUOperations.Checked = _configReader.ReadBoolValue("SUEnableCustomerSelectionOnNewSUInSUOperations");
		// The FIFO authorization warehouse list is free text, copied as stored.
		tbxSUFIFOAuthorizationOnlyWhs.Text = _configReader.ReadValue("SUFIFOAuthorizationOnlyWhs");
		chbSUAddOnlyContentWhenAddSuToSu.Checked = _configReader.ReadBoolValue("SUTakeContentWhenAddSUToAnotherSU");
		cmbSUChooseWhatSeeInMainListItem.DisplayMember = "Key";
		cmbSUChooseWhatSeeInMainListItem.ValueMember = "Value";
		// This combo and the FIFO type combo below set Key/Value members before binding their enum
		// lists. The FIFO type is stored under the key spelled "SUFIFIType".
		cmbSUChooseWhatSeeInMainListItem.DataSource = CylaLia.Tools.EnumUtils<OptionSUQtyShowOnTheList>.GetDescriptionsWithValues<OptionSUQtyShowOnTheList>();
		cmbSUChooseWhatSeeInMainListItem.SelectedValue = (int)_configReader.ReadEnumValue<OptionSUQtyShowOnTheList>("SUChooseWhatSeeInMainListItem");
		cmbSUFifiType.DisplayMember = "Key";
		cmbSUFifiType.ValueMember = "Value";
		cmbSUFifiType.DataSource = CylaLia.Tools.EnumUtils<SUFIFOTypeEnum>.GetDescriptionsWithValues<SUFIFOTypeEnum>();
		cmbSUFifiType.SelectedValue = (int)_configReader.ReadEnumValue<SUFIFOTypeEnum>("SUFIFIType");
		chbSUPickAndPackPickItemOnlyFromBaseDocument.Checked = _configReader.ReadBoolValue("SUPickAndPackPickItemOnlyFromBaseDocument");
		// Batch settings use keys unlike their control names: chbNoBatchGen reads
		// "DoNotGenBatchOnPickReceiptOnSave", and the FIFO confirmation login reads
		// "BatchQueueBreakconfimationLogin".
		chbNoBatchGen.Checked = _configReader.ReadBoolValue("DoNotGenBatchOnPickReceiptOnSave");
		chbSUBatchesFIFOConfirmation.Checked = _configReader.ReadBoolValue("BatchQueueUseAuthorization");
		tbxSUFIFOBreakConfirmationLogin.Text = _configReader.ReadValue("BatchQueueBreakconfimationLogin");
		chbBatchesEnableChangeStatusBatchInBatchInfo.Checked = _configReader.ReadBoolValue("BatchesEnableChangeStatusBatchInBatchInfo");
		chbPickReceiptShowOnlyPickedItems.Checked = _configReader.ReadBoolValue("PickReceiptShowOnlyPickedItems");
		chbPFEnableReceiptFromProductionOnDataLvl.Checked = _configReader.ReadBoolValue("PFEnableReceiptFromProductionOnDataLvl");
		// The pick-receipt SU default action list is bound like the delivery workflow combo. The
		// stored enum is read into a local, then cast to int for SelectedValue.
		List<KeyValuePair<string, int>> descriptionsWithValues3 = CylaLia.Tools.EnumUtils<PFPickReceiptSUDefaultAction>.GetDescriptionsWithValues<PFPickReceiptSUDefaultAction>();
		cmbPFPickReceiptSUDefaulltAction.ValueMember = "Value";
		cmbPFPickReceiptSUDefaulltAction.DisplayMember = "Key";
		cmbPFPickReceiptSUDefaulltAction.DataSource = descriptionsWithValues3;
		PFPickReceiptSUDefaultAction pFPickReceiptSUDefaultAction = _configReader.ReadEnumValue<PFPickReceiptSUDefaultAction>("PFPickReceiptSUDefaultAction");
		cmbPFPickReceiptSUDefaulltAction.SelectedValue = (int)pFPickReceiptSUDefaultAction;
		// Pick and Pack settings, each a plain check box loaded from its matching key.
		chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation.Checked = _configReader.ReadBoolValue("PickAndPackEnableAddBatchWhenWarehouseWithBinLocation");
		chbPickAndPackSaveAllContentTransactionOnlyOne.Checked = _configReader.ReadBoolValue("PickAndPackSaveAllContentTransactionOnlyOne");
		chbPickAndPackPickItemOnlyUseScanner.Checked = _configReader.ReadBoolValue("PickAndPackPickItemOnlyUseScanner");
		chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty.Checked = _configReader.ReadBoolValue("PickAndPackShowPickListEveryWMSUserWhenPickerEmpty");
		chbPickAndPAckShowAllPickListsToAllUsers.Checked = _configReader.ReadBoolValue("PickAndPAckShowAllPickListsToAllUsers");
		chbPickAndPackForceManualQty.Checked = _configReader.ReadBoolValue("PickAndPackForceManualQty");
		// Dispatch control settings. The scan-document check box reads the key
		// "chbCommonDispatchControlScanDocNumDelivery", and the extra-field prefix text reads
		// "DispatchControlExtraFieldScanPrefix" although the control name says "Vield".
		chbDispatchControlVerificationAllBusinessPartners.Checked = _configReader.ReadBoolValue("DispatchControlVerificationAllBusinessPartners");
		chbDispatchControlScanDocNumDelivery.Checked = _configReader.ReadBoolValue("chbCommonDispatchControlScanDocNumDelivery");
		chbDispatchControlBPVerifyPartNumbers.Checked = _configReader.ReadBoolValue("DispatchControlCustomerVerifyPartNumbers");
		tbxDispatchControlVerifyPartnumberBPs.Text = _configReader.ReadValue("DispatchControlVerifyPartNumbersCardCodes");
		tbxDispatchControlExtraVieldOfScan.Text = _configReader.ReadValue("DispatchControlExtraVieldOfScan");
		chbDispatchControlCheckItemViaQuantityPerPackage.Checked = _configReader.ReadBoolValue("DispatchControlCheckItemViaQuantityPerPackage");
		chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp.Checked = _configReader.ReadBoolValue("DispatchControlDontCheckItemWhenPackageNumberNotFilledUp");
		chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber.Checked = _configReader.ReadBoolValue("DispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber");
		chbDispatchControlCheckOnlyForItem.Checked = _configReader.ReadBoolValue("DispatchControlCheckOnlyForItem");
		tbxDispatchControlExtraVieldScanPrefix.Text = _configReader.ReadValue("DispatchControlExtraFieldScanPrefix");
		chbDispatchControlCheckQuantity.Checked = _configReader.ReadBoolValue("DispatchControlCheckQuantity");
		// Dispatch VDA and package-code scan counts repeat the common VDA handling. Empty text is
		// skipped, unparseable text gives 1, and a parsed number goes to the control unclamped, so
		// it must fit that control's range.
		string dispatchVdaNumberOfScanText = _configReader.ReadValue("DispatchControlVDANumberOfScan");
		if (!string.IsNullOrEmpty(dispatchVdaNumberOfScanText))
		{
			int dispatchVdaNumberOfScan = 1;
			if (!int.TryParse(dispatchVdaNumberOfScanText, out dispatchVdaNumberOfScan))
			{
				dispatchVdaNumberOfScan = 1;
			}
			numDispatchControlVDANumberOfScan.Value = dispatchVdaNumberOfScan;
		}
		string packageCodeNumberOfScanText = _configReader.ReadValue("DispatchControlPackageCodeNumberOfScan");
		if (!string.IsNullOrEmpty(packageCodeNumberOfScanText))
		{
			int packageCodeNumberOfScan = 1;
			if (!int.TryParse(packageCodeNumberOfScanText, out packageCodeNumberOfScan))
			{
				packageCodeNumberOfScan = 1;
			}
			numDispatchControlPackageCodeNumberOfScan.Value = packageCodeNumberOfScan;
		}
		chbDispatchControlBPVerifyPackageNumber.Checked = _configReader.ReadBoolValue("DispatchControlBPVerifyPackageNumber");
		tbxDispatchControlVerifyPackageNumberBPs.Text = _configReader.ReadValue("DispatchControlVerifyPackageNumbersCardCodes");
		// The package-number extra field is read under the control's own name,
		// "tbxDispatchControlPackageNumberExtraVieldOfScan", while its prefix uses a
		// DispatchControl-prefixed key.
		tbxDispatchControlPackageNumberExtraVieldOfScan.Text = _configReader.ReadValue("tbxDispatchControlPackageNumberExtraVieldOfScan");
		tbxDispatchControlPackageNumberExtraVieldScanPrefix.Text = _configReader.ReadValue("DispatchControlPackageNumberExtraVieldScanPrefix");
		chbDispatchControlVerifyBPPartNumberForFirstItemInSU.Checked = _configReader.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU");
		// Production pick-receipt settings. The auto-receipt check box reads
		// "PFPickReceiptTryReceiptOnSucsessfulScan", and the SU required-fields text reads
		// "PFPickReceiptDefaultSUActionFields".
		chbPFPickReceiptAlwaysDefaultBin.Checked = _configReader.ReadBoolValue("PFPickReceiptAlwaysToDefaultBin");
		chbPFAutoReceiptFromProductionOnSuccesfullScan.Checked = _configReader.ReadBoolValue("PFPickReceiptTryReceiptOnSucsessfulScan");
		tbxPFSURequiredFields.Text = _configReader.ReadValue("PFPickReceiptDefaultSUActionFields");
		chbPFCopyAvailableQuantitiesPickOrder.Checked = _configReader.ReadBoolValue("PFCopyAvailableQuantitiesPickOrder");
		chbPFCopyAvailableQuantitiesPickReceipt.Checked = _configReader.ReadBoolValue("PFCopyAvailableQuantitiesPickReceipt");
		chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch.Checked = _configReader.ReadBoolValue("PFPickReceiptReturnToDocDetailsWhenSaveOneBatch");
		chbPFPickReceiptCreateNewPickListWhenAddNewMOR.Checked = _configReader.ReadBoolValue("PFPickReceiptCreateNewPickListWhenAddNewMOR");
		// The production receipt temporary data store option is stored under
		// "ProductionReceiptEnableTmpDataStore", without the PF prefix its neighbours use.
		chbProductionReceptEnableTmpDataStore.Checked = _configReader.ReadBoolValue("ProductionReceiptEnableTmpDataStore");
		chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Checked = _configReader.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenPickBatch");
		chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch.Checked = _configReader.ReadBoolValue("PFPickReceiptCleanBatchAndQuantityAfterPickBatch");
		chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch.Checked = _configReader.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenPickBatch");
		chbPFPickReceiptShowOnlyFinalGoodItem.Checked = _configReader.ReadBoolValue("PFPickReceiptShowOnlyFinalGoodItem");
		chbPFBlockCreationNewPickOrders.Checked = _configReader.ReadBoolValue("PFBlockCreationNewPickOrders");
		chbPFBlockCreationNewPickReceipts.Checked = _configReader.ReadBoolValue("PFBlockCreationNewPickReceipts");
		chbPFPickReceiptScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("PFPickReceiptScanDocNumBaseDocument");
		chbPFPickOrderScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("PFPickOrderScanDocNumBaseDocument");
		// Pick order and pick receipt each get a checkpoint-timer combo from their own
		// CheckPointTimerEnum list. Neither combo's Key/Value members are set in this method.
		cmbPFPickOrderPopUpTimerCheckPoint.DataSource = CylaLia.Tools.EnumUtils<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>.GetDescriptionsWithValues<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>();
		cmbPFPickOrderPopUpTimerCheckPoint.SelectedValue = (int)_configReader.ReadEnumValue<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>("PFPickOrderPopUpTimerCheckPoint");
		cmbPFPickReceiptPopUpTimerCheckPoint.DataSource = CylaLia.Tools.EnumUtils<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>.GetDescriptionsWithValues<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>();
		cmbPFPickReceiptPopUpTimerCheckPoint.SelectedValue = (int)_configReader.ReadEnumValue<CylaLia.Base.PopUpOptions.Timer.CheckPointTimerEnum>("PFPickReceiptPopUpTimerCheckPoint");
		chbPFBlockIssueMoreThanOnOrder.Checked = _configReader.ReadBoolValue("PFBlockIssueMoreThanOnOrder");
		chbPFPickOrderEnableSubstitutesItem.Checked = _configReader.ReadBoolValue("PFPickOrderEnableSubstitutesItem");
		// The UDF manager switch gates its tools. When it loads unchecked, the transaction
		// selector and Load button are disabled; when checked, their Enabled state is left as it
		// already was.
		chbUDFEnableUDFManager.Checked = _configReader.ReadBoolValue("UDFEnableUDFManager");
		if (!chbUDFEnableUDFManager.Checked)
		{
			cmbUDFSelectTransaction.Enabled = false;
			btnUDFLoad.Enabled = false;
		}
		// Semaphore manager settings: an on/off switch plus a separate switch and numeric value
		// for the wait time.
		chbManagerSemaphorEnable.Checked = _configReader.ReadBoolValue("ManagerSemaphorEnable");
		chbManagerSemaphorWaitTime.Checked = _configReader.ReadBoolValue("ManagerSemaphorWaitTimeEnable");
		// The wait time is always replaced by TryParse, so empty or non-numeric text gives 0,
		// which becomes 5. Values from 1 to 30 are kept ("30" stays 30), while "0" or "31" becomes
		// 5.
		string semaphorWaitTimeText = _configReader.ReadValue("ManagerSemaphorWaitTimeValue");
		int semaphorWaitTime = 5;
		int.TryParse(semaphorWaitTimeText, out semaphorWaitTime);
		if (semaphorWaitTime <= 0 || semaphorWaitTime > 30)
		{
			semaphorWaitTime = 5;
		}
		numManagerSemaphorWaitTime.Value = semaphorWaitTime;
		chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest.Checked = _configReader.ReadBoolValue("ManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest");
		// The line-fields state comes from _lineFieldsManager queried with _connection, not from
		// _configReader, so it reflects what that manager reports for the current connection.
		chbManagerSapLineFields.Checked = _lineFieldsManager.Enabled(_connection);
		// The line-fields combo lists the manager's SupportedDocuments collection as its items.
		cmbManagerSapLineFields.DataSource = _lineFieldsManager.SupportedDocuments;
		chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled.Checked = _configReader.ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
		chbManagerWorkflowManagerEnable.Checked = _configReader.ReadBoolValue("ManagerWorkflowEnable");
		chbManagerBatchQueueManagerEnable.Checked = _configReader.ReadBoolValue("ManagerBatchQueueManagerEnable");
		// Called after the batch queue manager check box is loaded and before the remaining
		// manager flags are read.
		LoadBehaviorControlFromDefaultSettingsBatchQueueManager();
		chbManagerCustomQueryEnabled.Checked = _configReader.ReadBoolValue("ManagerCustomQueryEnabled");
		chbManagerCheckPointValidationEnabled.Checked = _configReader.ReadBoolValue("ManagerCheckPointValidationEnabled");
		chbManagerEnableAdditionalHeaderFields.Checked = _configReader.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
		chbManagerPackageInstructionConstantCountLayer.Checked = _configReader.ReadBoolValue("ManagerPackageInstructionConstantCountLayerChecked");
		chbManagerEnableDimensionsSQL.Checked = _configReader.ReadBoolValue("ManagerEnableDimensionsSQL");
		// The dimensions SQL combo is filled from DimensionsManager.Manager.ListTransaction.
		cmbManagerEnableDimensionsSQL.DataSource = CylaLia.Base.Dimensions.DimensionsManager.Manager.ListTransaction;
		// The layer count key is spelled "ContantCountLayerValue", while its check box uses
		// "ConstantCountLayerChecked". Unparseable text gives 0 and becomes 1. Values from 1 to 15
		// are kept ("7" stays 7), while "16" becomes 1.
		int.TryParse(_configReader.ReadValue("ManagerPackageInstructionContantCountLayerValue"), out var layerCount);
		if (layerCount < 1 || layerCount > 15)
		{
			layerCount = 1;
		}
		numManagerPackageInstructionConstanCountLayer.Value = layerCount;
		// Stock counting settings. The return-workflow combo here sets ValueMember and
		// DisplayMember before binding, then selects the stored enum as an int.
		cmbStockCountingSelectWorkflowItemDetailsReturn.ValueMember = "Value";
		cmbStockCountingSelectWorkflowItemDetailsReturn.DisplayMember = "Key";
		cmbStockCountingSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbStockCountingSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("StockCountingSelectWorkflowItemDetailsReturn");
		chbSCDemonstrateSpecificMessageAfterAddingBatch.Checked = _configReader.ReadBoolValue("SCDemonstrateSpecificMessageAfterAddingBatch");
		chbStockCountingForceManualQty.Checked = _configReader.ReadBoolValue("StockCountingForceManualQty");
		chbStockCountingHideInWhsQtyInfo.Checked = _configReader.ReadBoolValue("StockCountingHideInWhsQtyInfo");
		chbStockCountingScanDocNum.Checked = _configReader.ReadBoolValue("StockCountingScanDocNum");
		chbStockCountingAfterUpdateLineMarkAsCounted.Checked = _configReader.ReadBoolValue("StockCountingAfterUpdateLineMarkAsCounted");
		// Customer return settings, loaded as check boxes under "Return"-prefixed keys.
		chbReturnEnableAddingItemDifferentWarehouse.Checked = _configReader.ReadBoolValue("ReturnEnableAddingItemDifferentWarehouse");
		chbReturnForceManualQty.Checked = _configReader.ReadBoolValue("ReturnForceManualQty");
		chbReturnScanDocNumDelivery.Checked = _configReader.ReadBoolValue("ReturnScanDocNumDelivery");
		chbReturnItemOnlyFromBaseDocument.Checked = _configReader.ReadBoolValue("ReturnItemOnlyFromBaseDocument");
		chbReturnNewReturnCustomerWarehouse.Checked = _configReader.ReadBoolValue("ReturnNewReturnCustomerWarehouse");
		chbReturnShowCostDimensions.Checked = _configReader.ReadBoolValue("ReturnShowCostDimensions");
		cmbReturnSelectWorkflowItemDetailsReturn.ValueMember = "Value";
		cmbReturnSelectWorkflowItemDetailsReturn.DisplayMember = "Key";
		cmbReturnSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbReturnSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("ReturnSelectWorkflowItemDetailsReturn");
		// The automatic return location uses ReturnDeliveryLocationEnum rather than the workflow
		// enum, bound and selected the same way.
		cmbReturnAutoSelectLocationToReturn.ValueMember = "Value";
		cmbReturnAutoSelectLocationToReturn.DisplayMember = "Key";
		cmbReturnAutoSelectLocationToReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnDeliveryLocationEnum>.GetDescriptionsWithValues<ReturnDeliveryLocationEnum>();
		cmbReturnAutoSelectLocationToReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnDeliveryLocationEnum>("ReturnAutoSelectLocationToReturn");
		// Purchase return (Return PO) settings mirror the customer return block, with their own
		// keys and workflow combo.
		chbReturnPOEnableAddingItemDifferentWarehouse.Checked = _configReader.ReadBoolValue("ReturnPOEnableAddingItemDifferentWarehouse");
		chbReturnPOForceManualQty.Checked = _configReader.ReadBoolValue("ReturnPOForceManualQty");
		chbReturnPOScanDocNumGoodsReceiptPO.Checked = _configReader.ReadBoolValue("ReturnPOScanDocNumGoodsReceiptPO");
		chbReturnPOItemOnlyFromBaseDocument.Checked = _configReader.ReadBoolValue("ReturnPOItemOnlyFromBaseDocument");
		chbReturnPONewReturnSupplierWarehouse.Checked = _configReader.ReadBoolValue("ReturnPONewReturnSupplierWarehouse");
		chbReturnPOShowCostDimensions.Checked = _configReader.ReadBoolValue("ReturnPOShowCostDimensions");
		cmbReturnPOSelectWorkflowItemDetailsReturn.ValueMember = "Value";
		cmbReturnPOSelectWorkflowItemDetailsReturn.DisplayMember = "Key";
		cmbReturnPOSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbReturnPOSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("ReturnPOSelectWorkflowItemDetailsReturn");
		// SAP production receipt settings. Its workflow combo is bound without setting display or
		// value members in this method.
		cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.DataSource = CylaLia.Tools.EnumUtils<ReturnWorkflowEnum>.GetDescriptionsWithValues<ReturnWorkflowEnum>();
		cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn.SelectedValue = (int)_configReader.ReadEnumValue<ReturnWorkflowEnum>("SAPProductionReceiptSelectWorkflowItemDetailsReturn");
		chbSAPProductionReceiptForceManualQty.Checked = _configReader.ReadBoolValue("SAPProductionReceiptForceManualQty");
		chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode.Checked = _configReader.ReadBoolValue("SAPProductionReceiptEnableAddingItemWithEmptyBinCode");
		chbSAPProductionReceiptScanDocNumBaseDocument.Checked = _configReader.ReadBoolValue("SAPProductionReceiptScanDocNumBaseDocument");
		chbSAPProductionReceiptKeepSelectedBinLocation.Checked = _configReader.ReadBoolValue("SAPProductionReceiptKeepSelectedBinLocation");
		// Two receipt limits use keys without the SAP prefix,
		// "ProductionReceiptDoNotAllowQtyMoreThanOnOrder" and "ProductionReceptAllowOnlyOneBatch".
		// These must keep their exact spelling.
		chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder.Checked = _configReader.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder");
		chbSAPProductionReceiptAllowOnlyOneBatch.Checked = _configReader.ReadBoolValue("ProductionReceptAllowOnlyOneBatch");
		// SAP production issue settings: blocking over-issue and skipping warehouse selection.
		chbSAPProductionIssueBlockIssueMoreThanOnOrder.Checked = _configReader.ReadBoolValue("SAPProductionIssueBlockIssueMoreThanOnOrder");
		chbSAPProductionIssueSkipWarehouseSelection.Checked = _configReader.ReadBoolValue("SAPProductionIssueSkipWarehouseSelection");
		// Serialization settings close the method. Each is a check box read from its own
		// "Serialization"-prefixed key, with no dependencies between them here.
		chbSerializationEnable.Checked = _configReader.ReadBoolValue("SerializationEnabled");
		chbSerializationAlwaysDoProcessVerification.Checked = _configReader.ReadBoolValue("SerializationAlwaysDoProcessVerification");
		chbSerializationPossibilityChangeSSCCCode.Checked = _configReader.ReadBoolValue("SerializationPossibilityChangeSSCCCode");
		chbSerializationPossibilityFillUpSSCCCodeManually.Checked = _configReader.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");
		chbSerializationReUseStorageUnit.Checked = _configReader.ReadBoolValue("SerializationReUseStorageUnit");
		chbSerializationShowPrintStorageUnitButton.Checked = _configReader.ReadBoolValue("SerializationShowPrintStorageUnitButton");
	}
}
