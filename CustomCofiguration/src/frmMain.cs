/*
 * Defines a settings form for editing configuration options through CheckBox, TextBox, ComboBox
 * and NumericUpDown controls, with TabPage fields to group them. Pending changes are kept as
 * string pairs in a static dictionary that every form instance and any outside caller share. The
 * constructor has a fixed order: it builds the controls, stores the connection, creates a reader
 * and a writer bound to the same table, and creates a batch manager model. It then calls
 * CheckIsSerializationInstalled and InitUI. It ends by clearing SettingsToSave, so nothing
 * produced during loading counts as a change. GetConnection hands back the stored connection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CylaLia.Connection;
using CylaLia.Base.BatchManager;
using CylaLia.Base.Managers;

namespace CustomCofiguration
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// These four fields are assigned in the constructor body. They are still null while
        /// InitializeComponent runs, so nothing reached from it can rely on them.
        /// </summary>
        private BatchManagerModel _batchManagerModel;
        /// <summary>
        /// Typed as the interface, so only the interface's members are reachable through this
        /// field. The constructor is the one place it is assigned, and there it gets a
        /// CustomConfigReaderDB.
        /// </summary>
        private CylaLia.Tools.CustomConfig.ICustomConfigReaderDB _configReader;
        /// <summary>
        /// Also typed as an interface, but from CylaLia.Base rather than CylaLia.Tools like the
        /// reader. A class that implements one of these two interfaces cannot go into the other
        /// field for that reason alone.
        /// </summary>
        private CylaLia.Base.CustomConfig.ICustomConfigWriterDB _configWriter;
        /// <summary>
        /// Holds the conn argument as passed. The reader, writer and batch manager model each
        /// received it during construction. Assigning a new value here later would change only what
        /// GetConnection returns, not what those objects were given.
        /// </summary>
        private WMSConnection _connection;
        /// <summary>
        /// Static, so one dictionary is shared by every frmMain created in the process; each new
        /// form starts it empty. Reach it through SettingsToSave, which creates it on first use.
        /// </summary>
        private static Dictionary<String, String> _settings;

        /// <summary>
        /// Declared with no initializer, so it stays null unless some code assigns it. Anything
        /// that uses it, such as disposal, has to allow for null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Control field prefixes map to types: chb is CheckBox, tbx is TextBox, cmb or cbx is
        /// ComboBox, num is NumericUpDown, btn is Button, lbl or label is Label, and tbp is
        /// TabPage. Check the declared type before relying on a prefix.
        /// </summary>
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnClose;
        /// <summary>
        /// A TabPage shows as a tab here only once it is added to this control's TabPages
        /// collection. Only one page is visible at a time, but controls on hidden pages still hold
        /// and report their values.
        /// </summary>
        private System.Windows.Forms.TabControl tabControl1;
        /// <summary>
        /// TabPage fields only contain other controls. They carry no setting themselves, so nothing
        /// about a page needs saving.
        /// </summary>
        private System.Windows.Forms.TabPage tbpGRPO;
        private System.Windows.Forms.TabPage tbpST;
        private System.Windows.Forms.TabPage tbpDelivery;
        private System.Windows.Forms.TabPage tbpCommon;
        /// <summary>
        /// A CheckBox reports Checked as a bool, but SettingsToSave holds only strings. Each one
        /// must be written as text and parsed back on load, and the text written when saving has to
        /// match what the parsing expects.
        /// </summary>
        private System.Windows.Forms.CheckBox chbGRPOEnableDocumentsWithDrafts;
        private System.Windows.Forms.CheckBox chbGRPODraftOn;
        private System.Windows.Forms.CheckBox chbDeliveryEnableDocumentsWithDrafts;
        private System.Windows.Forms.CheckBox chbDeliveryEnableDrafts;
        private System.Windows.Forms.CheckBox chbSTDismissInventoryTransferRequestBeforeCloseDocument;
        private System.Windows.Forms.CheckBox chbPDCSwitch;
        private System.Windows.Forms.TabPage tbpSU;
        private System.Windows.Forms.CheckBox chbSUHideSUOptions;
        private System.Windows.Forms.CheckBox chbGRPOShowProjects;
        private System.Windows.Forms.CheckBox chbDeliveryProjectSelection;
        private System.Windows.Forms.TabPage tbpGoodsissue;
        private System.Windows.Forms.CheckBox chbGoodsIssueProjectSelection;
        private System.Windows.Forms.Button btnGRPODefaultProject;
        private System.Windows.Forms.TextBox tbxGRPODefaultProject;
        /// <summary>
        /// This generic name, unlike lblStockTransferDefaultProject, says nothing about the control
        /// it captions. Identify that control by the label's Text, not by the field name.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox chbStockTransferShowProjectSelection;
        private System.Windows.Forms.Button btnStockTransferDefaultProject;
        private System.Windows.Forms.TextBox tbxStockTransferDefaultProject;
        private System.Windows.Forms.Label lblStockTransferDefaultProject;
        private System.Windows.Forms.Button btnDelilveryDefaultProject;
        private System.Windows.Forms.TextBox tbxDeliveryDefaultProject;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnGoodsIssueDefaultProject;
        private System.Windows.Forms.TextBox tbxGoodsIssueDefualtProject;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TabPage tbpBatches;
        /// <summary>
        /// An empty TextBox gives an empty string from Text, not null. The box keeps whatever
        /// characters were typed, so leading or trailing spaces stay unless code removes them.
        /// </summary>
        private System.Windows.Forms.TextBox tbxSUFIFOBreakConfirmationLogin;
        private System.Windows.Forms.Label lblSUBreakConfirmationLogin;
        private System.Windows.Forms.CheckBox chbSUBatchesFIFOConfirmation;
        private System.Windows.Forms.CheckBox chbSUHideContinueSU;
        private System.Windows.Forms.CheckBox chbDeliveryPickOnlyPreSelectedBatchesAndSerials;
        private System.Windows.Forms.Label lblDeliveryWorkflow;
        /// <summary>
        /// Despite the chb prefix, this field is a ComboBox. Code reading it must use its
        /// selection, not a Checked state.
        /// </summary>
        private System.Windows.Forms.ComboBox chbDeliveryWorkflowType;
        private System.Windows.Forms.TabPage tbpPickReceipt;
        private System.Windows.Forms.TabPage tbpPickOrder;
        private System.Windows.Forms.CheckBox chbPickReceiptShowOnlyPickedItems;
        private System.Windows.Forms.CheckBox chbNoBatchGen;
        private System.Windows.Forms.CheckBox chbScanningGeneralCheckBatchAndSerialWhenScanItem;
        private System.Windows.Forms.CheckBox chbStockCountingCheckAutomaticallyChooseBinForBatch;
        private System.Windows.Forms.TabPage tbpPickAndPack;
        private System.Windows.Forms.Label label12;
        /// <summary>
        /// When nothing is chosen in a ComboBox, SelectedIndex is -1 and SelectedItem is null. Code
        /// that turns the choice into text for SettingsToSave has to handle that case first.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbPickAndPackWorkflowType;
        private System.Windows.Forms.CheckBox chbDeliveryBlockIssueMoreThanOnOrder;
        private System.Windows.Forms.CheckBox chbPFEnableReceiptFromProductionOnDataLvl;
        /// <summary>
        /// NumericUpDown holds a decimal Value kept between its Minimum and Maximum. SettingsToSave
        /// stores strings only, so the number has to be turned into text to go in there.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numSUCodeLength;
        private System.Windows.Forms.Label lblSUCodeLength;
        private System.Windows.Forms.CheckBox chbSUEnableShowAndEditUDFinSUInFo;
        private System.Windows.Forms.CheckBox chbCommonWebAdressCTLabel;
        /// <summary>
        /// Sits with chbCommonWebAdressCTLabel and btnCommonConnectCTLabelServer. The TextBox keeps
        /// its text whether or not the CheckBox is ticked, because the two controls' states are
        /// independent.
        /// </summary>
        private System.Windows.Forms.TextBox tbxCommonWebAdressCTLabel;
        private System.Windows.Forms.Button btnCommonConnectCTLabelServer;
        private System.Windows.Forms.CheckBox chbCommonPrinterNameForUserSettingsInSAP;
        private System.Windows.Forms.CheckBox chbCommonSULabelVerification;
        private System.Windows.Forms.CheckBox chbCommonBPVerifyPartNumbers;
        private System.Windows.Forms.CheckBox chbCommonLogTimeContent;
        private System.Windows.Forms.CheckBox chbPFCopyAvailableQuantitiesPickOrder;
        private System.Windows.Forms.CheckBox chbPFCopyAvailableQuantitiesPickReceipt;
        private System.Windows.Forms.TextBox tbxCommonVerifySULabels;
        /// <summary>
        /// A Button has no value of its own to store. Only the controls it sits with, here
        /// tbxCommonVerifySULabels and chbCommonSULabelVerification, carry a setting.
        /// </summary>
        private System.Windows.Forms.Button btnCommonSULabelVerificationCarcodes;
        private System.Windows.Forms.Button btnCommonVerifyPartNubersBPs;
        private System.Windows.Forms.TextBox tbxCommonVarifyPartnumberBPs;
        private System.Windows.Forms.ComboBox cmbPFPickReceiptSUDefaulltAction;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.CheckBox chbPFPickReceiptAlwaysDefaultBin;
        private System.Windows.Forms.CheckBox chbPFAutoReceiptFromProductionOnSuccesfullScan;
        /// <summary>
        /// Paired with tbxPFSURequiredFields below. Like the other button and text box pairs on
        /// this form, the setting lives in the TextBox, and the button holds nothing.
        /// </summary>
        private System.Windows.Forms.Button btnPfPickReceiptSURequiredFields;
        private System.Windows.Forms.TextBox tbxPFSURequiredFields;
        /// <summary>
        /// This one is a ComboBox as well, with a cbx prefix rather than cmb.
        /// </summary>
        private System.Windows.Forms.ComboBox cbxDeliverySUValidation;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.CheckBox chbDeliveryHideScannedSUOnItemList;
        private System.Windows.Forms.CheckBox chbDeliveryNotAddItemWghenScan;
        private System.Windows.Forms.CheckBox chbDeliveryPartScanBlockCode;
        private System.Windows.Forms.CheckBox chbSUShowLocationInfoOnDelivery;
        private System.Windows.Forms.CheckBox chbDeliverycWhenUsingPickListPickOnlyPreSelectedBatches;
        private System.Windows.Forms.CheckBox chbDeliveryEnableScannigItemDifferentWarehouse;
        private System.Windows.Forms.CheckBox chbBatchesEnableChangeStatusBatchInBatchInfo;
        private System.Windows.Forms.CheckBox chbScanningGeneralConfirmQtyWhenScanData;
        private System.Windows.Forms.CheckBox chbCommonSetAvailableQuantityInWorkflowQuantity;
        /// <summary>
        /// Its Value is a decimal, and decimal.ToString uses the current culture. A value of 2.5
        /// becomes "2,5" under a culture with a comma separator, so the culture used to write the
        /// text must match the one used to parse it back.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numCommonVDANumberOfScan;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.CheckBox chbPFPickReceiptReturnToDocDetailsWhenSaveOneBatch;
        private System.Windows.Forms.CheckBox chbPFPickReceiptCreateNewPickListWhenAddNewMOR;
        private System.Windows.Forms.CheckBox chbCommonShowPrintngButtons;
        private System.Windows.Forms.CheckBox chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo;
        private System.Windows.Forms.TextBox tbxSUBarCodeExtraFieldScanSUInfo;
        private System.Windows.Forms.Button btnSUBarCodeExtraFieldScanSUInfo;
        private System.Windows.Forms.CheckBox chbPickAndPackEnableAddBatchWhenWarehouseWithBinLocation;
        private System.Windows.Forms.TabPage tbpManager;
        private System.Windows.Forms.ComboBox cmbUDFSelectTransaction;
        private System.Windows.Forms.CheckBox chbUDFEnableUDFManager;
        private System.Windows.Forms.Button btnUDFLoad;
        /// <summary>
        /// This CheckBox and the others below are separate fields even where their names share a
        /// prefix. Ticking one never changes another unless an event handler does so.
        /// </summary>
        private System.Windows.Forms.CheckBox chbDispatchControlVerificationAllBusinessPartners;
        private System.Windows.Forms.CheckBox chbProductionReceptEnableTmpDataStore;
        private System.Windows.Forms.CheckBox chbPFPickReceiptDontUpdatePickListEachTimeWhenPickBatch;
        private System.Windows.Forms.Label lblPickReceiptPickBatchExtraFieldSqlQuery;
        private System.Windows.Forms.Button btnPickReceiptPickBatchExtraFieldSqlQuery;
        private System.Windows.Forms.CheckBox chbGoodsIssueShowDimensions;
        private System.Windows.Forms.CheckBox chbDispatchControlScanDocNumDelivery;
        private System.Windows.Forms.CheckBox chbPFPickReceiptCleanBatchAndQuantityAfterPickBatch;
        private System.Windows.Forms.CheckBox chbManagerSemaphorEnable;
        private System.Windows.Forms.Button btnManagerSemaphorLoad;
        private System.Windows.Forms.CheckBox chbManagerSemaphorWaitTime;
        /// <summary>
        /// This NumericUpDown shares its name with chbManagerSemaphorWaitTime above it. Each
        /// control keeps its own state, so reading one tells nothing about the other.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numManagerSemaphorWaitTime;
        private System.Windows.Forms.CheckBox chbManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest;
        private System.Windows.Forms.CheckBox chbGoodsIssueForceManualQty;
        private System.Windows.Forms.CheckBox chbManagerSapLineFields;
        private System.Windows.Forms.ComboBox cmbManagerSapLineFields;
        private System.Windows.Forms.Button btnManagerSapLineFields;
        private System.Windows.Forms.CheckBox chbSUCopyCardCodeEveryTimeNewGRPOIsAdded;
        private System.Windows.Forms.CheckBox chbSUEnableCustomerSelectionOnNewSUInSUOperations;
        private System.Windows.Forms.CheckBox chbCommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty;
        private System.Windows.Forms.TabPage tbpStockCounting;
        private System.Windows.Forms.Label lblStockCountingSelectWorkflowItemDetailsReturn;
        /// <summary>
        /// Six ComboBox fields end in SelectWorkflowItemDetailsReturn: StockCounting, Return,
        /// ReturnPO, GoodsReceipt, GRPO and SAPProductionReceipt. Each one is its own control, so a
        /// change to the items or selection of one does not reach the others.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbStockCountingSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.CheckBox chbCommonVerifyBPPartNumberForFirstItemInSUOnDelivery;
        private System.Windows.Forms.CheckBox chbSCDemonstrateSpecificMessageAfterAddingBatch;
        private System.Windows.Forms.Button btnSCDemonstrateSpecificMessageAfterAddingBatch;
        private System.Windows.Forms.Label lblSUFIFOAuthorizationOnlyWhs;
        /// <summary>
        /// Sits between lblSUFIFOAuthorizationOnlyWhs and btnSUFIFOAuthorizationOnlyWhs. The label
        /// captions it, and the button holds no value, so this TextBox is the one control of the
        /// three whose content is a setting.
        /// </summary>
        private System.Windows.Forms.TextBox tbxSUFIFOAuthorizationOnlyWhs;
        private System.Windows.Forms.Button btnSUFIFOAuthorizationOnlyWhs;
        private System.Windows.Forms.CheckBox chbPickAndPackSaveAllContentTransactionOnlyOne;
        private System.Windows.Forms.CheckBox chbDeliveryAlwaysChargeFullFreight;
        private System.Windows.Forms.CheckBox chbPickAndPackPickItemOnlyUseScanner;
        private System.Windows.Forms.TabPage tbpDispatchControl;
        private System.Windows.Forms.CheckBox chbDispatchControlBPVerifyPartNumbers;
        /// <summary>
        /// Belongs to the dispatch control part number group, which is separate from
        /// tbxCommonVarifyPartnumberBPs on the common options. The two text boxes hold independent
        /// text.
        /// </summary>
        private System.Windows.Forms.TextBox tbxDispatchControlVerifyPartnumberBPs;
        private System.Windows.Forms.Button btnDispatchControlVerifyPartNubersBPs;
        private System.Windows.Forms.Label labelDispatchControlVDANumberOfScan;
        /// <summary>
        /// Separate from numCommonVDANumberOfScan and numDispatchControlPackageCodeNumberOfScan.
        /// Each of these three NumberOfScan controls keeps its own Value, so setting one leaves the
        /// other two unchanged.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numDispatchControlVDANumberOfScan;
        private System.Windows.Forms.Label labelDispatchControlExtraVieldOfScan;
        private System.Windows.Forms.TextBox tbxDispatchControlExtraVieldOfScan;
        private System.Windows.Forms.Button btnDispatchControlExtraVieldOfScan;
        private System.Windows.Forms.CheckBox chbCommonRequiredChoiceOfThePrinter;
        private System.Windows.Forms.CheckBox chbDispatchControlCheckItemViaQuantityPerPackage;
        private System.Windows.Forms.CheckBox chbDispatchControlDontCheckItemWhenPackageNumberNotFilledUp;
        private System.Windows.Forms.CheckBox chbDispatchControlUsedOddeteScannerBarCodeWhenScanBussinesPartNumber;
        /// <summary>
        /// Value is a decimal. Converting it to an integer with Convert.ToInt32 rounds a .5 to the
        /// nearest even number, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numCommonConnectionPoolCleanupPeriod;
        private System.Windows.Forms.Label label19;
        /// <summary>
        /// Value must lie between Minimum and Maximum. Assigning a value outside that range from
        /// code throws ArgumentOutOfRangeException rather than clamping it, so a stored value has
        /// to be checked before it is put back here.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numCommonReleaseConnectionIdleTime;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.CheckBox chbDispatchControlCheckOnlyForItem;
        private System.Windows.Forms.Label lblDispatchControlExtraFieldScanPrefix;
        private System.Windows.Forms.TextBox tbxDispatchControlExtraVieldScanPrefix;
        private System.Windows.Forms.CheckBox chbGRPOPickOnlyOneItemWhenUseSUCreatorFromBaseDocument;
        private System.Windows.Forms.CheckBox chbDispatchControlCheckQuantity;
        private System.Windows.Forms.CheckBox chbManagerExtraFieldSQLInMainListItemOnTransactionEnabled;
        /// <summary>
        /// One ComboBox with two load buttons beside it,
        /// btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne and LoadTwo. The selection
        /// here is the only value in the group, since the buttons store nothing.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbManagerExtraFieldSQLInMainListItemOnTransaction;
        private System.Windows.Forms.Button btnManagerExtraFieldSQLInMainListItemOnTransactionLoadOne;
        private System.Windows.Forms.Button btnManagerExtraFieldSQLInMainListItemOnTransactionLoadTwo;
        private System.Windows.Forms.Label lblSUChooseWhatSeeInMainListItem;
        private System.Windows.Forms.ComboBox cmbSUChooseWhatSeeInMainListItem;
        private System.Windows.Forms.CheckBox chbScanningGeneralGS1ScannnerStartTrimZeroWhenUsePrefixGTIN;
        private System.Windows.Forms.CheckBox chbStockCountingForceManualQty;
        private System.Windows.Forms.CheckBox chbScanningGeneralPartNumberWhenScanItem;
        private System.Windows.Forms.CheckBox chbCommonGetPrinterNameFromSQLQueryInCTLabelTransaction;
        private System.Windows.Forms.CheckBox chbSTCloseDismissInventoryTransferRequestDocument;
        private System.Windows.Forms.CheckBox chbStockCountingHideInWhsQtyInfo;
        private System.Windows.Forms.TabPage tbpReturn;
        private System.Windows.Forms.CheckBox chbReturnEnableAddingItemDifferentWarehouse;
        private System.Windows.Forms.CheckBox chbReturnForceManualQty;
        private System.Windows.Forms.Label lblReturnSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.ComboBox cmbReturnSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.TabPage tbpReturnPO;
        private System.Windows.Forms.CheckBox chbReturnPOEnableAddingItemDifferentWarehouse;
        private System.Windows.Forms.CheckBox chbReturnPOForceManualQty;
        private System.Windows.Forms.Label lblReturnPOSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.ComboBox cmbReturnPOSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.CheckBox chbReturnScanDocNumDelivery;
        private System.Windows.Forms.CheckBox chbReturnPOScanDocNumGoodsReceiptPO;
        private System.Windows.Forms.CheckBox chbManagerWorkflowManagerEnable;
        /// <summary>
        /// Like the other manager ComboBoxes, its items must be filled before a stored choice can
        /// be selected again. Setting SelectedItem to an object that is not in Items leaves nothing
        /// selected.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbManagerWorkflowManagerUsers;
        private System.Windows.Forms.Button btnManagerWorkflowManagerLoadTemplateCustomization;
        private System.Windows.Forms.Button btnManagerWorkflowManagerSetTemplateForUser;
        private System.Windows.Forms.CheckBox chbReturnItemOnlyFromBaseDocument;
        private System.Windows.Forms.CheckBox chbReturnNewReturnCustomerWarehouse;
        private System.Windows.Forms.CheckBox chbReturnShowCostDimensions;
        private System.Windows.Forms.CheckBox chbReturnPOItemOnlyFromBaseDocument;
        private System.Windows.Forms.CheckBox chbReturnPONewReturnSupplierWarehouse;
        private System.Windows.Forms.CheckBox chbReturnPOShowCostDimensions;
        private System.Windows.Forms.CheckBox chbPFPickReceiptShowOnlyFinalGoodItem;
        private System.Windows.Forms.CheckBox chbManagerBatchQueueManagerEnable;
        private System.Windows.Forms.ComboBox cmbManagerBatchQueueManagerTransactions;
        private System.Windows.Forms.Button btnManagerBatchQueueManagerLoad;
        private System.Windows.Forms.Button btnManagerBatchQueueManagerLoadDefaultSettings;
        private System.Windows.Forms.Button btnManagerBatchQueueManagerSelectTransaction;
        private System.Windows.Forms.CheckBox chbCommonChoosePrinterOnClientWMSEachTimeNewUserLogin;
        private System.Windows.Forms.CheckBox chbPickAndPackShowPickListEveryWMSUserWhenPickerEmpty;
        private System.Windows.Forms.ComboBox cmbSUFifiType;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.CheckBox chbPFBlockCreationNewPickOrders;
        private System.Windows.Forms.CheckBox chbPFBlockCreationNewPickReceipts;
        private System.Windows.Forms.CheckBox chbStockCountingScanDocNum;
        private System.Windows.Forms.Label lblReturnAutoSelectLocationToReturn;
        private System.Windows.Forms.ComboBox cmbReturnAutoSelectLocationToReturn;
        private System.Windows.Forms.CheckBox chbStockCountingAfterUpdateLineMarkAsCounted;
        private System.Windows.Forms.Label lblManagerWorkflowStepSettings;
        private System.Windows.Forms.ComboBox cmbManagerWorkflowStepSettingsTransaction;
        private System.Windows.Forms.Button btnManagerWorkflowStepSettingsLoad;
        private System.Windows.Forms.CheckBox chbCommonDraftSaveQtyOnlyPickedItems;
        private System.Windows.Forms.TabPage tbpScanningGeneral;
        private System.Windows.Forms.CheckBox chbScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate;
        /// <summary>
        /// The separator text is kept exactly as typed, including a single space. Any parsing that
        /// splits on it has to read it without trimming.
        /// </summary>
        private System.Windows.Forms.TextBox tbxScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator;
        private System.Windows.Forms.CheckBox chbScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt;
        private System.Windows.Forms.Label lblScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator;
        private System.Windows.Forms.CheckBox chbPickAndPAckShowAllPickListsToAllUsers;
        private System.Windows.Forms.CheckBox chbManagerEnableAdditionalHeaderFields;
        private System.Windows.Forms.ComboBox cmbManagerHeaderAdditionalFields;
        private System.Windows.Forms.Button btnManagerHeaderAddtionalFields;
        /// <summary>
        /// Holds the goods receipt options, which parallel the GRPO options further down. Their
        /// fields are distinct controls, so a change made on one page is not reflected on the
        /// other.
        /// </summary>
        private System.Windows.Forms.TabPage tbpGoodsReceipt;
        private System.Windows.Forms.CheckBox chbGoodsReceiptEnableSaveDocWhenDraftsOn;
        private System.Windows.Forms.CheckBox chbGoodsReceiptEnableSaveToDraft;
        private System.Windows.Forms.ComboBox cmbGoodsReceiptSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.Label lblGoodsReceiptSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.CheckBox chbGoodsReceiptShowProjectSelection;
        private System.Windows.Forms.Button btnGoodsReceiptDefaultProject;
        private System.Windows.Forms.TextBox tbxGoodsReceiptDefaultProject;
        private System.Windows.Forms.Label lblGoodsReceiptDefaultProject;
        private System.Windows.Forms.CheckBox chbGoodsReceipForceManualQty;
        private System.Windows.Forms.CheckBox chbGoodsReceipEnableAddingItemDifferentWarehouse;
        private System.Windows.Forms.CheckBox chbGoodsReceipEnableAddingItemWithEmptyBinCode;
        private System.Windows.Forms.CheckBox chbGoodsReceiptShowCostDimensions;
        private System.Windows.Forms.CheckBox chbGoodsReceiptKeepSelectedBinLocation;
        /// <summary>
        /// Labels such as lblGRPOSelectWorkflowItemDetailsReturn are separate controls. Hiding or
        /// moving this ComboBox does not affect its label unless code does both.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbGRPOSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.Label lblGRPOSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.CheckBox chbGRPOScanDocNumBaseDocument;
        private System.Windows.Forms.CheckBox chbGRPOForceManualQty;
        private System.Windows.Forms.CheckBox chbGRPOEnableAddingItemDifferentWarehouse;
        private System.Windows.Forms.CheckBox chbGRPOEnableAddingItemWithEmptyBinCode;
        private System.Windows.Forms.ComboBox cmbScanningGeneralCopyFieldBatchToEnum;
        private System.Windows.Forms.CheckBox chbDeliveryScanDocNumBaseDocument;
        private System.Windows.Forms.CheckBox chbPickAndPackForceManualQty;
        private System.Windows.Forms.CheckBox chbDeliveryCopyPackedItemsFromPickList;
        private System.Windows.Forms.CheckBox chbDeliveryNewDeliveryCustomerWarehouse;
        private System.Windows.Forms.CheckBox chbDeliveryShowCostDimensions;
        private System.Windows.Forms.CheckBox chbStockTransferBlockedAddingNewItemWhenUseBaseDocument;
        private System.Windows.Forms.CheckBox chbPFPickReceiptScanDocNumBaseDocument;
        private System.Windows.Forms.CheckBox chbPFPickOrderScanDocNumBaseDocument;
        /// <summary>
        /// Ends the stock transfer, pick and delivery options declared in this stretch. Options
        /// added for those transactions can go anywhere in the field list, because declaration
        /// order does not set on-screen order.
        /// </summary>
        private System.Windows.Forms.CheckBox chbStockTransferSkipDestinationWhsAndBinSelection;
        /// <summary>
        /// This is a second TabControl, separate from tabControl1. Pages placed in it are not part
        /// of tabControl1's TabPages collection, so code walking tabControl1's pages will not reach
        /// them.
        /// </summary>
        private System.Windows.Forms.TabControl tbcProduction;
        /// <summary>
        /// Sits just after tbcProduction in the declarations. Which container holds this page and
        /// the SAP production pages that follow depends on the TabPages collections they are added
        /// to, not on their order here.
        /// </summary>
        private System.Windows.Forms.TabPage tbpProduction;
        private System.Windows.Forms.TabPage tbpSAPProductionReceipt;
        private System.Windows.Forms.Label lblSAPProductionReceiptSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.ComboBox cmbSAPProductionReceiptSelectWorkflowItemDetailsReturn;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptForceManualQty;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptScanDocNumBaseDocument;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptEnableAddingItemWithEmptyBinCode;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptDoNotReceiptMoreThanOnOrder;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptAllowOnlyOneBatch;
        private System.Windows.Forms.CheckBox chbSAPProductionReceiptKeepSelectedBinLocation;
        private System.Windows.Forms.TabPage tbpSAPProductionIssue;
        private System.Windows.Forms.Label lblGRPOShowPopUpDateFromBaseDocWithDateToday;
        /// <summary>
        /// This ComboBox and the two validation ComboBoxes below it each have their own label. A
        /// value read from one applies only to the option named on that control.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbGRPOShowPopUpDateFromBaseDocWithDateToday;
        private System.Windows.Forms.Label lblGRPOValidationAddingNewItemWhenUseBaseDocument;
        private System.Windows.Forms.ComboBox cmbGRPOValidationAddingNewItemWhenUseBaseDocument;
        private System.Windows.Forms.Label lblGRPOValidationUpQtyItemWhenUseBaseDocument;
        private System.Windows.Forms.ComboBox cmbGRPOValidationUpQtyItemWhenUseBaseDocument;
        private System.Windows.Forms.Label lblGRPOValidationExpiryDateItem;
        private System.Windows.Forms.ComboBox cmbGRPOValidationExpiryDateItem;
        private System.Windows.Forms.CheckBox chbSUAddOnlyContentWhenAddSuToSu;
        private System.Windows.Forms.CheckBox chbManagerCustomQueryEnabled;
        private System.Windows.Forms.ComboBox cmbManagerCustomQueryTransaction;
        private System.Windows.Forms.Button btnManagerCustomQueryLoad;
        private System.Windows.Forms.CheckBox chbManagerCheckPointValidationEnabled;
        private System.Windows.Forms.ComboBox cmbManagerCheckPointValidationTransaction;
        private System.Windows.Forms.Button btnManagerCheckPointValidationLoad;
        private System.Windows.Forms.CheckBox chbCommonSetDocumentSeriesOnFirstScreen;
        private System.Windows.Forms.CheckBox chbStockTransferScanDocNumBaseDocument;
        private System.Windows.Forms.CheckBox chbStockTransferShowCostDimensions;
        /// <summary>
        /// Repeats the CT label group layout with a CheckBox, an address TextBox and a connect
        /// Button. The weight service address is held independently of the CT label address.
        /// </summary>
        private System.Windows.Forms.CheckBox chbCommonWebAdressCTWeightService;
        private System.Windows.Forms.TextBox tbxCommonWebAdressCTWeightService;
        private System.Windows.Forms.Button btnCommonConnectCTWeightService;
        private System.Windows.Forms.Label lblPFPickOrderPopUpTimer;
        /// <summary>
        /// Each pop-up timer ComboBox has its own load Button: this one and
        /// cmbPFPickReceiptPopUpTimerCheckPoint, with btnPFPickOrderPopUpTimerLoadSQL and
        /// btnPFPickReceiptPopUpTimerLoadSQL. Keep each pair together when editing either.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbPFPickOrderPopUpTimerCheckPoint;
        private System.Windows.Forms.Button btnPFPickOrderPopUpTimerLoadSQL;
        private System.Windows.Forms.Label lblPFPickReceiptPopUpTimer;
        private System.Windows.Forms.ComboBox cmbPFPickReceiptPopUpTimerCheckPoint;
        private System.Windows.Forms.Button btnPFPickReceiptPopUpTimerLoadSQL;
        private System.Windows.Forms.CheckBox chbGRPOEnableNegativeQuantityForUnmanagedItem;
        private System.Windows.Forms.Button btnGRPOValidationExpiryDateItemSqlQuery;
        private System.Windows.Forms.Button btnPackagingInstruction;
        private System.Windows.Forms.CheckBox chbGRPOEnableAddAttachment;
        private System.Windows.Forms.CheckBox chbSAPProductionIssueSkipWarehouseSelection;
        private System.Windows.Forms.CheckBox chbManagerPackageInstructionConstantCountLayer;
        private System.Windows.Forms.CheckBox chbCommonDeleteDraftAfterSaveAsDocument;
        /// <summary>
        /// Paired in name with chbManagerPackageInstructionConstantCountLayer. It keeps its Value
        /// whether or not that CheckBox is ticked, so any rule tying them together must live in
        /// code.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numManagerPackageInstructionConstanCountLayer;
        private System.Windows.Forms.TabPage tbpSerialization;
        /// <summary>
        /// The serialization CheckBoxes exist by the time CheckIsSerializationInstalled runs,
        /// because InitializeComponent is called first. That method can therefore read or change
        /// them before InitUI loads values.
        /// </summary>
        private System.Windows.Forms.CheckBox chbSerializationEnable;
        private System.Windows.Forms.CheckBox chbSerializationReUseStorageUnit;
        private System.Windows.Forms.CheckBox chbSerializationShowPrintStorageUnitButton;
        private System.Windows.Forms.CheckBox chbSerializationPossibilityFillUpSSCCCodeManually;
        private System.Windows.Forms.CheckBox chbSerializationPossibilityChangeSSCCCode;
        private System.Windows.Forms.CheckBox chbSerializationAlwaysDoProcessVerification;
        private System.Windows.Forms.CheckBox chbSUPickAndPackPickItemOnlyFromBaseDocument;
        private System.Windows.Forms.CheckBox chbManagerEnableDimensionsSQL;
        private System.Windows.Forms.ComboBox cmbManagerEnableDimensionsSQL;
        private System.Windows.Forms.Button btnManagerEnableDimensionsSQLLoad;
        private System.Windows.Forms.CheckBox chbSAPProductionIssueBlockIssueMoreThanOnOrder;
        private System.Windows.Forms.CheckBox chbStockTransferForceManualQty;
        private System.Windows.Forms.CheckBox chbStockTransferCannotPickMoreOnTransfer;
        private System.Windows.Forms.NumericUpDown numDispatchControlPackageCodeNumberOfScan;
        private System.Windows.Forms.Label lblDispatchControlPackageCodeNumberOfScan;
        /// <summary>
        /// Mirrors the part number scan group (tbxDispatchControlExtraVieldOfScan and its prefix
        /// box) for package numbers. Every control here is distinct from its part number
        /// counterpart.
        /// </summary>
        private System.Windows.Forms.Label lblDispatchControlPackageNumberExtraVieldOfScan;
        private System.Windows.Forms.TextBox tbxDispatchControlPackageNumberExtraVieldOfScan;
        private System.Windows.Forms.Button btnDispatchControlPackageNumberExtraVieldOfScan;
        private System.Windows.Forms.Label lblDispatchControlPackageNumberExtraFieldScanPrefix;
        private System.Windows.Forms.TextBox tbxDispatchControlPackageNumberExtraVieldScanPrefix;
        /// <summary>
        /// The package number BP check has its own CheckBox, TextBox and Button. It is independent
        /// of chbDispatchControlBPVerifyPartNumbers and its list.
        /// </summary>
        private System.Windows.Forms.CheckBox chbDispatchControlBPVerifyPackageNumber;
        private System.Windows.Forms.TextBox tbxDispatchControlVerifyPackageNumberBPs;
        private System.Windows.Forms.Button btnDispatchControlVerifyPackageNumberBPs;
        private System.Windows.Forms.CheckBox chbDispatchControlVerifyBPPartNumberForFirstItemInSU;
        private System.Windows.Forms.CheckBox chbPFBlockIssueMoreThanOnOrder;
        private System.Windows.Forms.CheckBox chbGRPOShowTaxDate;
        private System.Windows.Forms.CheckBox chbGRPOShowCostDimensions;
        private System.Windows.Forms.CheckBox chbGRPOKeepSelectedBinLocation;
        private System.Windows.Forms.CheckBox chbCommonEnableNegativeQtyOnUDF;
        private System.Windows.Forms.CheckBox chbCommonBlockManualChangeQuantity;
        private System.Windows.Forms.Button btnCommonBlockManualChangeQuantity;
        /// <summary>
        /// Declaring a field does not load or save anything. A new option control also needs code
        /// that sets it from the stored value and code that writes its value into SettingsToSave.
        /// </summary>
        private System.Windows.Forms.CheckBox chbPFPickOrderEnableSubstitutesItem;

        /// <summary>
        /// Public and static, so callers can add entries without a reference to a form. The getter
        /// never returns null: the first call creates an empty dictionary, and every later call
        /// returns that same instance. Keys are unique, so Add with an existing key throws, while
        /// the indexer overwrites the earlier value.
        /// </summary>
        public static Dictionary<String, String> SettingsToSave
        {
            // The property has no setter, so callers cannot replace the dictionary, only change
            // its contents. Add, Clear and the indexer all act on the one shared instance.
            get
            {
                // This is null only before the first access. After that the branch is skipped and
                // pending entries are kept.
                if (_settings == null)
                {
                    // Built with the default string comparer, which is case-sensitive. Keys "A"
                    // and "a" are two separate entries, so every writer of a given setting must
                    // spell its key identically.
                    _settings = new Dictionary<String, String>();
                }
                // Returns the live instance, not a copy. A change made by any caller is seen by
                // every other reader, including a Clear done by a newly built form.
                return _settings;
            }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this manager exists before
        /// InitializeComponent and before any connection is stored. It is built without the
        /// connection, and each form gets its own instance.
        /// </summary>
        CylaLia.Base.Managers.SAPLineFieldsManager _lineFieldsManager = new SAPLineFieldsManager();

        /// <summary>
        /// Główny konstruktor formatki ustawień. Definiuje połączenie do bazy danych oraz obiekty służące do zapisu i do odczytu.
        /// </summary>
        public frmMain(WMSConnection conn)
        {
            // Keep this first. In the usual Windows Forms pattern the control fields declared
            // above are created here, so the steps that follow can use them.
            InitializeComponent();
            // This must run before the reader and writer are built, because both constructors
            // receive _connection. Moving it down would hand them null.
            _connection = conn;
            // The reader and writer must name the same table, or options written on save would not
            // be the ones read back next time. Change the table string in both places together.
            _configReader = new CylaLia.Tools.CustomConfig.CustomConfigReaderDB(_connection, "@CT_WMS_OCCT");
            // The writer comes from CylaLia.Base and the reader from CylaLia.Tools, so the two
            // are separate types. Only the shared table argument ties them together.
            _configWriter = new CylaLia.Base.CustomConfig.CustomConfigWriterDB(_connection, "@CT_WMS_OCCT");
            // This uses the conn parameter, the same object just stored in _connection.
            _batchManagerModel = new BatchManagerModel(conn);
            // This is called only after the connection, reader, writer and batch manager are all
            // set, and before InitUI. Setup steps that need those fields belong between the batch
            // manager line and InitUI.
            CheckIsSerializationInstalled();
            // Runs after CheckIsSerializationInstalled, so anything that step set is already in
            // place. Entries that InitUI, or the change handlers it triggers while values load,
            // put into SettingsToSave are discarded by the Clear on the next line.
            InitUI();
            // The form starts with nothing to save: not the values it loaded, nor an edit of a form closed without Save.
            SettingsToSave.Clear();
        }

        /// <summary>The company connection the form was opened with (null when there is none).</summary>
        private WMSConnection GetConnection()
        {
            // Returns whatever _connection holds at the time of the call. The reader, writer and
            // batch manager model keep the reference they received in the constructor.
            return _connection;
        }
    }
}
