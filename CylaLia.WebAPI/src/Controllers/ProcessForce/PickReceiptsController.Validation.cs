/*
 * Validates pick receipt data before it is saved. It auto-fills and checks user-defined fields,
 * starts the pop-up timers, runs checkpoint validations, checks document series, and checks
 * storage unit, bin, quantity, batch and serial rules. ValidateItemWorkflow calls its three line
 * checks in a fixed order, and the storage unit check can write BinAbsEntry before the others run.
 * Each failure throws an Exception whose message has been run through Translator.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base;
using CylaLia.Base.UDF;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base.PopUpOptions.Timer;
namespace CylaLia.WebAPI.Controllers.ProcessForce {
    public partial class PickReceiptsController : BaseController {
        /// <summary>
        /// Auto-selection runs before each required-field check, so values it fills in count as
        /// present. Line-level fields (PRDR_DR12) are checked first. Then the value's own user
        /// fields are checked under the serial (PRDR_DR36) or batch (PRDR_DR20) configuration, and
        /// other item types skip that step. The timer is started with the current time and given a
        /// checkpoint from the value's TimeStampCheckPoint. Finally the checkpoint validation runs
        /// with a picked type derived from the item type.
        /// </summary>
        private void CheckRequiredUDFWithPopUpTimerAndSimilarSapTransact(BusinessItem parent, BusinessItem value, SubBusinessItemContainer line) {
            UDFAutoSelectManager.Manager.Execute(Request, Connection, parent, UDFConfigReader.ConfigTransactionType.PRDR_DR12, line, null);
            HelperUDF.Manager.CheckRequiredUDF(Connection, UDFConfigReader.ConfigTransactionType.PRDR_DR12, line);
            var itemType = value.GetValue<string>("Type");
            if (itemType.Equals("SN", StringComparison.InvariantCultureIgnoreCase)) {
                UDFAutoSelectManager.Manager.Execute(this.Request, Connection, parent, UDFConfigReader.ConfigTransactionType.PRDR_DR36, null, value.UserFields);
                HelperUDF.Manager.CheckRequiredUDF(Connection, UDFConfigReader.ConfigTransactionType.PRDR_DR36, null, value.UserFields);
            } else if (itemType.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) {
                UDFAutoSelectManager.Manager.Execute(this.Request, Connection, parent, UDFConfigReader.ConfigTransactionType.PRDR_DR20, null, value.UserFields);
                HelperUDF.Manager.CheckRequiredUDF(Connection, UDFConfigReader.ConfigTransactionType.PRDR_DR20, null, value.UserFields);
            }
            PopUpTimerManager.Manager.PreparingDataToUseTimer(this.Connection, parent, value, null, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CheckPointTimerEnum.Start, DateTime.Now);
            PopUpTimerManager.Manager.PreparingDataToUseTimer(this.Connection, parent, value, null, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CheckPointTimerEnum.CheckPoint, value["TimeStampCheckPoint"]);
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CheckPointValidationManager.Manager.GetCheckPointPickedType(itemType), parent, value, line);
        }
        /// <summary>
        /// Runs header-level checks: a receipt series and a journal entry series must both be
        /// available. After that, header user fields are auto-selected, required fields and data
        /// are validated, and the Save checkpoint runs.
        /// </summary>
        private void PostUpdateValidation(BusinessItem value) {
            var conn = Connection;
            var Series = value.GetValue<string>("Series");
            // A missing series and a series of "0" are both treated as no series.
            if (string.IsNullOrEmpty(Series) || Series.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                throw new Exception(Translator.Translate("UserDoesNotHaveInventoryReceiptSeries"));
            var JESeries = value.GetValue<int>("JESeries", 0);
            // When JESeries is missing or 0, the user's default series is looked up. An exception
            // is thrown only if that lookup also yields 0.
            if (JESeries == 0)
                JESeries = CylaLia.Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(conn, "30");
            if (JESeries == 0)
                throw new Exception(Translator.Translate("UserDoesNotHaveJournalEntrySeries"));
            UDFAutoSelectManager.Manager.Execute(this.Request, Connection, value, UDFConfigReader.ConfigTransactionType.PRDR_DR28, null, null);
            HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.PRDR_DR28, null, value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(conn, UDFConfigReader.ConfigTransactionType.PRDR_DR28, value.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CheckPointTypeEnum.Save, value, null, null, value.UserFields);
        }
        
        /// <summary>
        /// Relies on BusinessItems holding the parent at index 0 and the line at index 1. The
        /// storage unit check runs first because it can overwrite BinAbsEntry from the open license
        /// plate.
        /// </summary>
        private void ValidateItemWorkflow(BusinessItemPlaceholder items) {
            BusinessItem parent = items.BusinessItems[0];
            BusinessItem child = items.BusinessItems[1];
            ValidateStorageUnit(parent, child);
            ValidateQuantityAndDistNumber(parent, child);
            ValidateBinLocation(parent, child);
        }

        private void ValidateStorageUnit(BusinessItem parent, BusinessItem value) {
            int binAbsEntry = value.GetValue<int>("BinAbsEntry", 0);
            // WhsCode falls back to an empty string when the value has no header property with
            // that name, compared case-insensitively.
            string whsCode = (value.Header.Any(prp => prp.Name.Equals("WhsCode", System.StringComparison.InvariantCultureIgnoreCase))) ? value.GetValue<string>("WhsCode") : "";
            bool binEnabled = value.GetValue<bool>("BinEnabled", false);
            bool licensePlateEnabled = value.GetValue<bool>("LplEnabled", false);
            // Only applies when license plates are enabled. The item must be a warehouse item, and
            // only the first plate with Status "O" is used.
            if (licensePlateEnabled) {
                string itemCode = value.GetValue<string>("ItemCode");
                if (!Connection.IsWarehouseItem(itemCode))
                    throw new System.Exception(Translator.Translate("On license plate must be only warehouse items"));
                LicensePlate licensePlate = parent.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase));
                // The bin is replaced only when bins are enabled and the open plate has a
                // non-empty BinCode. Otherwise BinAbsEntry keeps its original value.
                if (licensePlate != null && binEnabled) {
                    if (!String.IsNullOrEmpty(licensePlate.GetValue<string>("BinCode", null))) {
                        string binCode = licensePlate.GetValue<string>("BinCode", null);
                        binAbsEntry = Connection.BinAbsEntry(binCode, whsCode);
                        value["BinAbsEntry"] = binAbsEntry;
                    }
                }
            }
        }

        /// <summary>
        /// BinCode is required only when ShowBinSelection is true. BinAbsEntry, even if set by
        /// ValidateStorageUnit, is not consulted here.
        /// </summary>
        private void ValidateBinLocation(BusinessItem parent, BusinessItem value) {
            bool showBinSelection = value.GetValue<bool>("ShowBinSelection", false);
            string binCode = value.GetValue<string>("BinCode", null);
            if (showBinSelection && String.IsNullOrEmpty(binCode))
                throw new System.Exception(Translator.Translate("Please select a location"));
        }

        private void ValidateQuantityAndDistNumber(BusinessItem parent, BusinessItem value) {
            string itemType = value.GetValue<string>("Type");
            // A missing Quantity reads as 0, so it fails every greater-than-zero check below.
            bool qtyGreterThanZero = value.GetValue<double>("Quantity", 0) > 0.0;
            string distNumber = value.GetValue<string>("DistNumber", null);
            if (itemType.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) {
                // An empty batch is rejected only when the DoNotGenBatchOnPickReceiptOnSave
                // setting is true.
                if (String.IsNullOrEmpty(distNumber) && this.CustomConfiguration.ReadBoolValue("DoNotGenBatchOnPickReceiptOnSave")) {
                    throw new System.Exception(Translator.Translate("Batch must be filled."));
                }
                if (!qtyGreterThanZero) {
                    throw new System.Exception(Translator.Translate("Quanity must be greater than zero"));
                }
                if (this.CustomConfiguration.ReadBoolValue("ProductionReceptAllowOnlyOneBatch")) {
                    // Searches the sub lines of every property of the first child, whatever their
                    // item code. The comparison ignores case, so an existing "B1" blocks a new
                    // "b1".
                    bool exists = parent.Childs[0].Properties.Exists(prp => prp.SubLines.Exists(sl => sl.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)));
                    if (exists) {
                        throw new System.Exception(Translator.Translate("Batch exists"));
                    }
                }
            } else if (itemType.Equals("SN", StringComparison.InvariantCultureIgnoreCase)) {
                
                string itemCode = value.GetValue<string>("ItemCode");
                // For serials, only lines with the same item code are searched, and the serial is
                // also checked against existing serials for that item through the connection. The
                // duplicate check runs before the empty check, and serial lines have no quantity
                // check.
                if (parent.Childs[0].Properties
                    .Where(prp => prp.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                    .Any(line => line.SubLines.Exists(sl => sl.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)))
                    || Connection.SerialExists(distNumber, itemCode)) {
                    throw new System.Exception(Translator.Translate("This serial number entry already exists"));
                }
                if (string.IsNullOrEmpty(distNumber)) {
                    throw new System.Exception(Translator.Translate("Serial cannot be empty"));
                }
            } else {
                // Items that are neither batch nor serial only need a quantity greater than zero.
                if (!qtyGreterThanZero) {
                    throw new System.Exception(Translator.Translate("Quanity must be greater than zero"));
                }
            }
        }
    }
}
