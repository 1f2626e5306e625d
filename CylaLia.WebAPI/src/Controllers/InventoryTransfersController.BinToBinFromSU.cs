/*
 * Turns the rows flagged 'S' in the @CT_WMS_OWSP table into a bin-to-bin inventory transfer to one
 * destination bin. BinToBinFromSU writes the destination bin onto those rows, reads them back with
 * GetSelectedTransferToBinItemRecord, and hands them to ValidateToBin_SelectedToSuGroup, which
 * rejects bad quantities and groups the rows by item code and then by WMSLineNum. Each line group
 * is cast to a LicensePlate, checked, converted to SU line numbers and inventory units, and then
 * saved, decomposed, transferred or closed through an SUManager that is shared per item. After
 * every item is handled, one BaseInventoryTransferClass call generates the transfer, and the
 * company's last error code picks OK or BadRequest. The whole request runs under
 * Connection.Lock(), and exceptions come back as error responses instead of leaving the action.
 */
using CylaLia.Core;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Session;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    partial class InventoryTransfersController
    {
        /// <summary>
        /// Returns a dictionary keyed by item code whose values are that item's rows grouped by
        /// WMSLineNum. Before grouping it throws an APIException with BadRequest in two cases: an
        /// item-batch-serial group whose total is not above zero, or a line group whose summed Qty
        /// does not match its first row's Qty after rounding.
        /// </summary>
        private Dictionary<string, List<IGrouping<int,SubBusinessItemContainer>>> ValidateToBin_SelectedToSuGroup(List<SubBusinessItemContainer> parsedSelToBin)
        {
  
            // Rows that share an item code form one group, and the controller later builds one
            // pass of its document loop from each group.
            var groupedSelToBinItemsList = parsedSelToBin.GroupBy(selToBin => (string)selToBin["ItemCode"]).ToList();

            // This inner item-batch-serial grouping is used only for the check inside it. For
            // example, rows of Qty 2 and -2 for the same batch sum to 0 and throw, while rows of 3
            // and -1 sum to 2 and pass.
            groupedSelToBinItemsList.ForEach(selToBinGroup =>

                selToBinGroup.GroupBy(
                    selToBin => $"{selToBin["ItemCode"]}-" +
                                $"{selToBin["BatchNumber"]}-" +
                                $"{selToBin["SystemSerialNumber"]}").ToList()
                            .ForEach(selToBinByBatch =>
                                {
                                    var selToBinByBatchItemQty = selToBinByBatch.Sum(selToBin => (double)Convert.ToDouble(selToBin["Qty"]));

                                    // The check is on the group total, so a single negative row is
                                    // accepted when the other rows of the same batch outweigh it.
                                    if (selToBinByBatchItemQty <= 0)
                                        throw new APIException(1,
                                            $"Object {selToBinByBatch.Key}: selected objects quantity have to be more than 0")
                                        {
                                            HttpStatusCode = (int)HTTPStatusCode.BadRequest,
                                            ErrorDescription = $@"
Expected more than 0
Detected {selToBinByBatchItemQty}",
                                            ExceptionType = ExceptionType.WithoutException,
                                        };
                                }));

            // The second grouping is by WMSLineNum, which is the from-SU line (the unit's entry),
            // not a bin.
            var groupedBySelObj = groupedSelToBinItemsList.ToDictionary(groupsBySelToBin => groupsBySelToBin.Key, groupsBySelToBin => groupsBySelToBin.GroupBy(selToBin => (int)selToBin["WMSLineNum"]).ToList());

            // For each line group, the summed Qty must match the first row's Qty when both are
            // rounded to that row's DecimalPlaces. A one-row group always passes because its sum
            // is its own Qty. With rows 1.25 and 0.75 at 2 places, the sum 2.00 is compared with
            // 1.25 and the request is rejected. Rows 1.5 and 0 sum to 1.5 and pass.
            groupedBySelObj.ForEach(atItemGrKvp => atItemGrKvp.Value.ForEach(atLNumGrKvp =>
                {
                    var qty = atLNumGrKvp.Sum(k => (double)Convert.ToDouble(k["Qty"]));
                    // A line whose rows net to exactly 0 skips the rounding comparison rather than
                    // being rejected.
                    if (qty == 0) return;
                    // DecimalPlaces and Qty come from the first row only. The direct casts succeed
                    // because the reader already stored these values as int and double.
                    var decimalPlaces = (int) atLNumGrKvp.First()["DecimalPlaces"];
                    if (!MathExtension.IsSameRounded(qty, (double)atLNumGrKvp.First()["Qty"], decimalPlaces))
                        throw new APIException(1,
                            $"Inventory Line: {atLNumGrKvp.Key}: To-SU don't sum to From-SU"){ HttpStatusCode = (int)HTTPStatusCode.BadRequest,
                            ErrorDescription =$@"WMSLineNum: {atLNumGrKvp.Key}
Expected (to-SU): {atLNumGrKvp.First()["Qty"]}
Detected: {qty}
",
                            ExceptionType = ExceptionType.WithoutException, };
                }));

            // GroupBy keeps the order in which each key first appears, so callers visit items, and
            // lines within an item, in the order the rows were read.
            return groupedBySelObj;
        }
        private List<SubBusinessItemContainer> GetSelectedTransferToBinItemRecord()
        {
            // The query has no ORDER BY, so the database decides row order, and that order decides
            // which row counts as first in each line group during validation and SU conversion.
            var records = this.Connection.GetRecordset(@"SELECT
""Object"" as ""ItemCode"", 
""U_CT_WMS_AbsEntry"" as ""WMSLineNum"",
""U_CT_WMS_BatchNumber"" as ""BatchNumber"",
""U_CT_WMS_SystemSerialNumber"" as ""SystemSerialNumber"",
""U_CT_WMS_Qty"" as ""Qty"",
""U_CT_WMS_DecimalPlaces"" as ""DecimalPlaces"",
""U_CT_WMS_FromBinAbsEntry"" as ""FromBinAbsEntry"",
""U_CT_WMS_WhsCode"" as ""WhsCode"",
""U_CT_WMS_BinAbsEntry"" as ""BinAbsEntry"",
""U_CT_WMS_UomCode"" as ""UomCode""
FROM ""@CT_WMS_OWSP"" WHERE ""U_CT_WMS_Selected""='S'");
            List<SubBusinessItemContainer> parsedSelToBin = new List<SubBusinessItemContainer>();
            // The usual recordset loop: EoF is already true for an empty result, which gives an
            // empty list, and MoveNext advances to the next row.
            while (!records.EoF)
            {
                parsedSelToBin.Add(new SubBusinessItemContainer
                {
                    ["ItemCode"] = records.Fields.Item("ItemCode").Value,
                    ["WMSLineNum"] = Convert.ToInt32(records.Fields.Item("WMSLineNum").Value),
                    ["BatchNumber"] = records.Fields.Item("BatchNumber").Value,
                    ["SystemSerialNumber"] = records.Fields.Item("SystemSerialNumber").Value,
                    ["Qty"] = Convert.ToDouble(records.Fields.Item("Qty").Value),
                    ["DecimalPlaces"] = Convert.ToInt32(records.Fields.Item("DecimalPlaces").Value),
                    ["FromBinAbsEntry"] = records.Fields.Item("FromBinAbsEntry").Value,
                    ["WhsCode"] = Convert.ToString(records.Fields.Item("WhsCode").Value),
                    ["BinAbsEntry"] = Convert.ToInt32(records.Fields.Item("BinAbsEntry").Value),
                    ["UomCode"] = records.Fields.Item("UomCode").Value,

                });
                records.MoveNext();
            }

            return parsedSelToBin;
        }       

        /// <summary>
        /// GET action that takes the destination bin abs entry. A value of 0 is rejected before
        /// anything is written.
        /// </summary>
        [HttpGet]
        [Route("inventoryTransfers/BinToBinFromSU/{toBinAbs}")]
        public APIResponseMessage BinToBinFromSU(int toBinAbs)
        {
            // The lock is held for the whole request, from the UPDATE through transfer generation,
            // so the selected rows and SU state are changed by one request at a time.
            using (Connection.Lock())
            {
                int result = 0;

                try
                {
                    // ArgumentException has no dedicated catch here, so a missing bin is answered
                    // by the generic handler with InternalServerError.
                    if (toBinAbs == 0)
                        throw new ArgumentException("Destination Bin not selected");
                    // Stores toBinAbs as U_CT_WMS_ToBinAbsEntry on every selected row before the
                    // rows are read back. toBinAbs is an int, so the interpolated value is a bare
                    // number.
                    if (Connection.Connection.Database.ServerType == SAPDBServerType.dst_HANADB)
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = {toBinAbs} WHERE ""U_CT_WMS_Selected"" = 'S'");
                    else
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = {toBinAbs} WHERE ""U_CT_WMS_Selected"" = 'S'");

                    var parsedSelToBin = GetSelectedTransferToBinItemRecord();


                    var suTools = SUTools.GetManager();

                    // Validation runs before any SU is touched, so a quantity mismatch ends the
                    // request with only the UPDATE above applied.
                    var selToBinFromSorted =  ValidateToBin_SelectedToSuGroup(parsedSelToBin);

                    // One pass per item code. Each pass gets its own irLines list and SUManager.
                    foreach (var singleDocument in selToBinFromSorted)
                    {
                        // True only when every selected row of this item has the target bin as its bin.
                        // This flag controls how non-main SUs are split.
                        bool toBinFullSUTransfer = singleDocument.Value.All(k => k.All(selToBin => Convert.ToInt32(selToBin["BinAbsEntry"]) == toBinAbs));
                        List<SimpleBusinessItem> irLines = new List<SimpleBusinessItem>();
                        // irLines collects the lines returned by every save and transfer for this
                        // item, and the closing test below reads it.
                        SUManager suManager = new SUManager(Connection);

                        foreach (var account in singleDocument.Value)
                        {
                            // Only the first row of each line group becomes the SU. The other rows
                            // of the group take part only in validation.
                            LicensePlate su = account.Select(selToBin => (LicensePlate)selToBin).ToList().FirstOrDefault();
                            // The item code key and the SU are checked before either is changed.
                            suTools.CheckSUForDocumentInventoryTransfer(singleDocument.Key, su);

                            // Line numbers and units are converted before the IsMain branch, so
                            // every save, decomposition and transfer below works on the converted
                            // values.
                            DocumentsTools.ChangeWmsLineNumToSU(su);
                            DocumentsTools.ChangeUoMsToInventory(su, su, true);

                            //for detached SUS do not save detached suses in sap--> from inventory universal save or sap validations,it is interpreted as transfer lines doesn't sum to su line!!
                            if (!(bool) su["IsMain"])
                            {
                                var detachedAndDecomposedSus = SUDecompose.Manager.GetDetachedAndDecomposedSUs(su, toBinFullSUTransfer);
                                // The decomposed path is chosen from the detached list's count
                                // alone, but once chosen it updates both the decomposed and the
                                // detached lists in the same way before saving.
                                bool isDecomposed = detachedAndDecomposedSus.susDetached.LicensePlates.Count > 0;
                                if (isDecomposed)
                                {
                                    //set target bins forr decomposed and detached:
                                    detachedAndDecomposedSus.susDecomposed.LicensePlates.ForEach(lpl =>
                                    {
                                        DocumentsTools.ChangeWmsLineNumToSU(lpl);
                                        DocumentsTools.ChangeUoMsToInventory(lpl, lpl, true);
                                    });
                                    detachedAndDecomposedSus.susDetached.LicensePlates.ForEach(lpl =>
                                    {
                                        DocumentsTools.ChangeWmsLineNumToSU(lpl);
                                        DocumentsTools.ChangeUoMsToInventory(lpl, lpl, true);
                                    });

                                    //transfer
                                    SUDecompose.Manager.SaveSUDecomposedAndCloseWhenEmpty(suManager, irLines, (string)su["SUCode"], detachedAndDecomposedSus);
                                }
                                else
                                {
                                    //transfer
                                    irLines.AddRange(suManager.SaveSU(su, false, false, true));
                                }
                            }


                            // This block runs for main and non-main SUs alike, after any saving
                            // above.
                            if (su != null)
                            {
                                //keeping old functionality for what could be in future made more with scanners. ActionAtTransactionEnd as changin default could have different results
                                if (su != null && su.Header.Exists(k => k.Name.EqualsICIC("ActionAtTransactionEnd")) && su.Header["ActionAtTransactionEnd"] == "AddSU")
                                    irLines.AddRange(suManager.TransferSU(su, su["ToWhsCode"], su["ToBinAbs"], su["ToBinCode"]));
                                // irLines holds every line collected for this item so far, not
                                // only this SU's lines. For example, once an earlier line of the
                                // item saved 5 units, a later SU that moved nothing is not closed.
                                if (irLines.Sum(k => k.Header.GetValue<double>("SULineQty")) == 0)
                                    suManager.CloseSU(su, true);//close all regardless of actionAtTransaction
                            }
                            // result is overwritten for each SU and again after generation, so
                            // only the generation's error code reaches the response.
                            result = Connection.Company.GetLastErrorCode();
                        }

                    };

                    // A single transfer generation covers every item handled in the loop above.
                    BaseInventoryTransferClass transfer = new BaseInventoryTransferClass
                    {
                        CylaLia_WMS_InventoryMoveType = InventoryMoveTypes.InventoryTransfer,
                        CylaLia_WMS_InventoryItems = WMSObjectTypes.SerialAndBatch
                    };

                    transfer.InogenerateMode_InventoryTransferBase(Connection, InventoryMoveTypes.InventoryTransfer);
                    result = Connection.Company.GetLastErrorCode();
                    // The status comes only from the last error code after generation, and the
                    // body carries empty strings plus a fixed message.
                    return new APIResponseMessage(result == 0 ? HTTPStatusCode.OK : HTTPStatusCode.BadRequest, string.Empty, string.Empty, string.Empty, "This action had no response!");
                }
                catch (ExceptionDuringSave ex)
                {
                    // ExceptionDuringSave and APIException keep the HTTP status they carry.
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, this.Connection.Company);
                }
                catch (APIException ex)
                {
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, this.Connection.Company);
                }
                catch (ProcessForceException ex)
                {
                    // A ProcessForceException without its own status is reported as BadRequest.
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode ?? (int)HTTPStatusCode.BadRequest, ex, this.Connection.Company);
                }
                catch (Exception ex)
                {
                    // Every other exception, including the ArgumentException for a missing bin,
                    // becomes InternalServerError.
                    return new APIResponseMessage(ex.Message, true, (int)HTTPStatusCode.InternalServerError, ex, this.Connection.Company);
                }
            }
        }



        // Bins are of same whscode
        private void CopySUToNewBin(SUManager suManager, LicensePlate baseSU, int toBinAbs)
        {

            // Leaves the SU unchanged when the destination logic owner has the IgnoreBins
            // parameter set.
            if (suManager.DestinationLogicOwner.GetParameter(CylaLia.ProcessForce.API.Items.Fields.TransactionType.ProductionMaterial.Parameters.IgnoreBins).GetValueBool())
                return;

            var toBinCode = Connection.GetValueOrDefault_String(CylaLia.Core.Helpers.QueryTools.Select_BinCodeByBinAbsEntry(Connection, toBinAbs));

            // Adds a container of type "BinToBin" to the SU, holding the target bin's abs entry
            // and its looked-up code.
            baseSU.AllContainers.AddContainer(new SubBusinessItemContainer
            {
                Types = { "BinToBin" },
                ["ToBinAbs"] = toBinAbs,
                ["ToBinCode"] = toBinCode
            });
        }
    }
}
