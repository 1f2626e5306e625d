/*
 * Serves PUT endpoints that prepare a pick-receipt row before a new sub-line is added, working on
 * a header item and a row item sent as the first and second entries of a placeholder.
 * RefreshItemData copies the matching child line's display quantity onto the row, runs
 * BeforeAddNewSubLine on that same row object in place, then restores the earlier bin code and
 * moves the storage-unit action from NewSU to ContinueSU. BeforeAddNewSubLine uses configuration
 * switches to decide whether the bin, the batch or serial number and the quantity are cleared or
 * regenerated, and resets storage-unit weights. Each endpoint returns the row or item it worked on
 * with an OK status.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        [HttpPut]
        [Route("api/PickReceipts/EnableNewSU")]
        public HttpResponseMessage EnableNewSU(BusinessItem value)
        {
            // The prefix test is literal: a DisplayQty of "0/12" counts, while "10/12" does not.
            bool isOverPicking = value["DisplayQty"].StartsWith("0/");

            // Only ContinueSU is switched to NewSU; any other action is passed back untouched.
            if (isOverPicking && value["SUAction"] == "ContinueSU")
                value["SUAction"] = "NewSU";

            return ResponseTools.GetResponse(value, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/CheckBin")]
        public HttpResponseMessage CheckBin(BusinessItemPlaceholder items)
        {
            BusinessItem sHeader = items.BusinessItems[0];
            BusinessItem sRow = items.BusinessItems[1];
            int binAbsEntry = sRow.GetValue("BinAbsEntry", 0);
            string warehouseCode = sRow.GetValue("WhsCode", "");
            // Takes the header's first storage unit whose Status is O, compared without case; its
            // bin, when set, overrides the row's own bin entry read above.
            LicensePlate plate = sHeader.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("Status").Equals("O", StringComparison.InvariantCultureIgnoreCase));
            if (plate != null && !string.IsNullOrEmpty(plate.GetValue<string>("BinCode")))
            {
                string strBinCode = plate.GetValue<string>("BinCode");
                // The bin code is resolved to its entry within the row's warehouse, so the row
                // gets a matching code and entry pair.
                binAbsEntry = WarehouseExtensions.BinAbsEntry(Connection, strBinCode, warehouseCode);
                sRow["BinAbsEntry"] = binAbsEntry;
                sRow["BinCode"] = strBinCode;
            }
            // With no open plate, or a plate with an empty bin, the row comes back unchanged.
            return ResponseTools.GetResponse(sRow, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems, bool callFromScanner = false, bool refreshAfterSave = false)
        {
            BusinessItem sHeader = bItems.BusinessItems[0];
            BusinessItem sRow = bItems.BusinessItems[1];

            int wmsLineNum = sRow.GetValue("WMSLineNum", 0);
            // Expects the header's first child collection to hold a line with the row's
            // WMSLineNum; that line supplies DisplayQty and the row's new child entry below.
            SubBusinessItemContainer childLine = sHeader.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            // Saved before BeforeAddNewSubLine, which may clear the bin or set it to the default
            // bin, so the storage-unit branches can put it back.
            string binCodeBeforeRefresh = sRow.GetValue<string>("BinCode");

            //////////////  PREPARE ROW FIELDS  ///////////////////////////
            sRow["Quantity"] = sRow.GetValue("Quantity", 0d);
            sRow["DisplayQty"] = childLine.GetValue<string>("DisplayQty");

            // Changes sRow in place; its response is discarded and only the field changes matter.
            BeforeAddNewSubLine(sRow, callFromScanner, refreshAfterSave);

            // The row's children are replaced by a single entry built from the matched header
            // child line.
            sRow.Childs.Clear();
            sRow.Childs.Add(GetChildsLine(childLine));
            // ***** STORAGE UNITS *****

            // set default logic
            if (sRow.GetValue<string>("SUAction").Equals("NewSU", StringComparison.InvariantCultureIgnoreCase))
            {
                // A NewSU row is moved to ContinueSU with the bin box locked, so the next refresh
                // takes the ContinueSU branch.
                sRow["BinLocationTbxDisabled"] = true;
                sRow["SUAction"] = "ContinueSU";
                sRow["BinCode"] = binCodeBeforeRefresh;
            }
            // set behaviour until storage unit is closed
            else if (sRow.GetValue<string>("SUAction").Equals("ContinueSU", StringComparison.InvariantCultureIgnoreCase))
            {
                sRow["BinCode"] = binCodeBeforeRefresh;
                LicensePlate plate = sRow.LicensePlates.First();

                // A storage unit whose first child list has no entries counts as empty; only then
                // is the bin box left editable.
                bool status = plate.Childs[0].Properties.Count == 0;

                sRow["BinLocationTbxDisabled"] = !status;

                if (status)
                {
                    string suCode = plate.GetValue<string>("SUCode");
                    // The empty unit is dropped from the header by matching the header plates'
                    // Code to this plate's SUCode, and its bin is cleared, so a later CheckBin on
                    // this header cannot take its bin.
                    LicensePlate removePlate = bItems.BusinessItems[0].LicensePlates.FirstOrDefault(su => su.GetValue<string>("Code").Equals(suCode, StringComparison.InvariantCultureIgnoreCase));

                    bItems.BusinessItems[0].LicensePlates.Remove(removePlate);

                    plate["BinCode"] = "";
                }
            }

            return ResponseTools.GetResponse(sRow, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/RefreshExtraField")]
        public HttpResponseMessage RefreshExtraField(BusinessItemPlaceholder bItems)
        {
            // Only the row, the second entry, is used; the header is ignored.
            BusinessItem sRow = bItems.BusinessItems[1];

            //////////////  PREPARE ROW FIELDS  ///////////////////////////
            SetExtraFieldForBatch(sRow);

            return ResponseTools.GetResponse(sRow, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/BeforeAddNewSubLine")]
        public HttpResponseMessage BeforeAddNewSubLine(BusinessItem value, bool callFromScanner = false, bool refreshAfterSave = false)
        {
            WMSConnection connection = Connection;

            // ***** STORAGE UNITS *****
            bool suActionIsEmpty = !string.IsNullOrEmpty(value.GetValue<string>("SUAction"));
            bool cleanAfterPick = CustomConfiguration.ReadBoolValue("PFPickReceiptCleanBatchSerialAndQuantityAfterPick");
            bool doNotSaveAfterScan = CustomConfiguration.ReadBoolValue("PFPickReceiptDoNotSaveAfterScan");
            bool cleanSerialBatch = cleanAfterPick;

            // ***** BIN LOCATIONS *****
            bool keepBin = true;
            bool alwaysDefaultBin = CustomConfiguration.ReadBoolValue("PFPickReceiptAlwaysToDefaultBin");

            // The default bin wins over every other bin rule; otherwise the bin is cleared only
            // when keeping the selected bin is off, an SU action is set and save-after-scan is on.
            if (alwaysDefaultBin)
                value["BinCode"] = value.GetValue<string>("DefaultBinCode");
            else
            {
                if (!CustomConfiguration.ReadBoolValue("PFPickReceiptKeepSelectedBinLocation") && !suActionIsEmpty && !doNotSaveAfterScan)
                    value["BinCode"] = "";
            }
            // this means: always show reminding picking qty column
            value["ShowEditQty"] = false;

            // *** X FIELDS ***
            ((List<BusinessProperty>)value.UserFields).Clear();

            string type = value.GetValue<string>("Type");

            // A scanner call with save-after-scan off keeps the batch or serial number and the
            // quantity, and keeps the SSCC below; for example, cleanAfterPick on,
            // doNotSaveAfterScan on and callFromScanner true give cleanSerialBatch false and
            // keepBin false.
            if (doNotSaveAfterScan & callFromScanner)
            {
                cleanSerialBatch = false;
                keepBin = false;
            }

            if ((doNotSaveAfterScan && !callFromScanner) && refreshAfterSave)
            {
                if (cleanAfterPick)
                    cleanSerialBatch = true;
                else
                    cleanSerialBatch = false;
            }

            // Clearing resets the batch or serial number, the quantity and the create count; the
            // SN branch below then sets the quantity back to 1.
            if (cleanSerialBatch)
            {
                value["DistNumber"] = "";
                value["Quantity"] = 0;
                value["NoOfCreate"] = 0;
            }
            else
            {
                //////////// BATCH PREPARING /////////////////////////    
                if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A fresh batch is generated only for BN rows that are not cleared, and only
                    // if configuration leaves generation on; a null from the generator leaves
                    // DistNumber null.
                    if (CustomConfiguration.ReadBoolValue("DoNotGenBatchOnPickReceiptOnSave") == false)
                    {
                        value["DistNumber"] = GenerateNewBatch(value);
                    }
                }
            }

            ////////////// EXTRA FIELD FOR BATCH //////////////////////
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
            {
                // User fields were cleared above, so the extra-field query runs here with an empty
                // user-field list.
                SetExtraFieldForBatch(value);
                value["ShowGenLastBatch"] = true;

                CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader reader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Batch);
                reader.Clean(value);
            }
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
            {
                // Serial rows always end with quantity 1, whatever the clean step set.
                value["Quantity"] = 1;
                CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader reader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.SerialNumber);
                reader.Clean(value);
            }

            ////////////// NEW SU ONLY WHEN THERE IS A PICK /////////////////          
            if (value.GetValue<string>("SUAction").Equals("NewSUForEachPick", StringComparison.InvariantCultureIgnoreCase))
            {
                // An existing first storage unit is reused with its weights zeroed, and its SSCC
                // is cleared unless this was a scanner call with save-after-scan off; with no
                // unit, an empty one is added.
                if (value.LicensePlates.FirstOrDefault() != null)
                {
                    LicensePlate plate = value.LicensePlates.FirstOrDefault();
                    plate["GrossWgt"] = 0;
                    plate["NetWgt"] = 0;
                    if (keepBin)
                        plate["SSCC"] = "";
                }
                else
                    value.LicensePlates.Add(SUTools.GetEmptyStorageUnit());
            }

            return ResponseTools.GetResponse(value, HttpStatusCode.OK);
        }

        /// A new batch number for the row's item from the add-on's generator (with its manufacturing order and pick receipt numbers).
        private string GenerateNewBatch(BusinessItem value) =>
            DocumentsTools.GenBatchNumber(Connection, value.GetValue<string>("ItemCode"), value.GetValue<string>("Classification"), value.GetValue("Revision", ""),
                value.GetValue("RevisionName", ""), false, value.GetValue("MorDocNum", ""), value.GetValue("DocNum", ""))?.DistNumber;

        /// The batch row's extra field: what the PFPickReceiptPickBatchExtraFieldSqlQuery query gives for the row (shown only when it gives something).
        private void SetExtraFieldForBatch(BusinessItem value)
        {
            var sqlquery = CustomConfiguration.ReadValue("PFPickReceiptPickBatchExtraFieldSqlQuery");
            // Without a configured query the row is left as is, including any earlier
            // ShowExtraField and ExtraField values.
            if (String.IsNullOrEmpty(sqlquery)) return;
            // The configured query is built from the row's values and user fields, and its single
            // scalar result is read.
            var extraField = Connection.ExecuteScalar<object>(CylaLia.Tools.SQL.SQLTools.Manager.GetSQLQuery(Connection, sqlquery, value, null, null, value.UserFields));
            value["ShowExtraField"] = !String.IsNullOrEmpty(extraField?.ToString());
            // A null or empty result hides the field but leaves the previous ExtraField value in
            // place.
            if (!String.IsNullOrEmpty(extraField?.ToString())) value["ExtraField"] = extraField;
        }
    }
}
