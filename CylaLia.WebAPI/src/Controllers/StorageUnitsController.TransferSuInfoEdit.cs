/*
 * Under a per-request lock, moves stock into a storage unit's target warehouse and bin by posting
 * one stock transfer document. Inventory sub lines and license plates that sit in another
 * warehouse or bin are selected, handed to PrepareSUInfoSaveSUContent, and turned into transfer
 * lines with batch or serial rows and bin allocations. The document is added inside a transaction,
 * checkpoint validation then runs, and the transaction commits. Any exception rolls the
 * transaction back and is rethrown; otherwise the results list is returned.
 */
using CylaLia.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.SU;
using CylaLia.Base.Extensions.Warehouse;
using System.Web.Http;

using CylaLia.Base.CheckPointValidation;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        [NonAction] // a helper of the SU info save, no action of api/StorageUnits
        public List<SimpleBusinessItem> TransferSuInfoEdit(BusinessItem suToSave)
        {
            // The lock is held through the transfer, validation and commit or rollback, so another
            // caller using the same lock object waits until this save has fully finished.
            lock (LockObject(Request))
            {
                SUManager sUManager = new SUManager(Connection);
                IRManager iRManager = new IRManager(Connection);
                List<SimpleBusinessItem> results = new List<SimpleBusinessItem>();
                List<SimpleBusinessItem> su_headers = new List<SimpleBusinessItem>();
                List<SimpleBusinessItem> orgStoaredSu = new List<SimpleBusinessItem>();
                List<SimpleBusinessItem> zeroSu = new List<SimpleBusinessItem>();

                try
                {
                    // Takes lines of the first child whose UoM is not "STU" and whose LineId is
                    // -2, and whose source differs from the target. The warehouse is compared
                    // case-insensitively, and a different bin also counts. For example, WH01 bin 5
                    // into WH01 bin 7 is taken, but wh01 bin 7 into WH01 bin 7 is not.
                    var zeroBinSubLines = suToSave.Childs[0].Properties.Where(ln => ln["UoM"] != "STU" && ln["LineId"] == -2 && (!ln.GetValue<string>("FromWhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) || ln["BinAbsEntry"] != suToSave["BinAbs"]));
                    // Takes plates whose header SUAction is 1 and that are in another warehouse or
                    // in another bin. A plate bin of -1 does not count as a bin move.
                    var licensePlates = suToSave.LicensePlates.Where(su => su.Header.GetValue<int>("SUAction") == 1 && (!su.GetValue<string>("WhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) || (su["BinAbs"] != suToSave["BinAbs"] && su["BinAbs"] != -1)));
                    // Both queries are deferred and are enumerated here. When neither finds
                    // anything, no document or transaction is created, but validation below still
                    // runs.
                    if (zeroBinSubLines.Count() > 0 || licensePlates.Count() > 0)
                    {
                        // The list is materialized once, so the helper, First() and the loop all
                        // see the same list, including any changes the helper makes to it.
                        List<SubBusinessItemContainer> subLines = zeroBinSubLines.ToList();
                        PrepareSUInfoSaveSUContent(sUManager, suToSave, licensePlates, subLines, results);
                        StockTransfer oDocument = Connection.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);

                        oDocument.ToWarehouse = suToSave["WhsCode"];
                        oDocument.Series = DocumentSeriesTool.DefaultSeriesForUer(Connection, ((int)BoObjectTypes.oStockTransfer).ToString());
                        var oLines = oDocument.Lines;
                        // The header source comes from the first line, falling back to the target
                        // warehouse. First() needs the list to hold at least one line at this
                        // point.
                        oDocument.FromWarehouse = subLines.First().GetValue<string>("FromWhsCode", suToSave["WhsCode"] as string);
                        // Each sub line fills the current document line, and oLines.Add() at the
                        // end of the loop opens the next one.
                        foreach (SubBusinessItemContainer subLine in subLines)
                        {
                      

                            oLines.ItemCode = subLine.GetValue<string>("ItemCode");
                            oLines.FromWarehouseCode = subLine.GetValue<string>("FromWhsCode", suToSave["WhsCode"] as string); 
                            oLines.WarehouseCode = suToSave["WhsCode"]; 
                            oLines.InventoryQuantity = subLine.GetValue<double>("Quantity");

                            var manageType = subLine.GetValue<string>("ManageType");
                            var oBinAllocations = oLines.BinAllocations;
                            int serialOrBatchNumberLine = -1;
                            // ManageType "B" adds a batch row and "S" adds a serial row. Any other
                            // type adds neither, and serialOrBatchNumberLine stays -1.
                            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var oBatchNumbers = oLines.BatchNumbers;
                                // The last row is reused if it is still empty; otherwise a new one
                                // is added first, so no filled row is overwritten. Only the first
                                // entry of SubLines supplies the number.
                                oBatchNumbers.SetCurrentLine(oBatchNumbers.Count - 1);
                                if (!String.IsNullOrEmpty(oBatchNumbers.BatchNumber))
                                    oBatchNumbers.Add();

                                oBatchNumbers.BatchNumber = subLine.SubLines[0].GetValue<string>("DistNumber");
                                oBatchNumbers.Quantity = subLine.GetValue<double>("Quantity");

                                // This records the index of the row just filled, which links the
                                // bin allocations to it. For example, a count of 1 gives index 0,
                                // and the Add() after it raises the count to 2.
                                serialOrBatchNumberLine = oBatchNumbers.Count - 1;
                                oBatchNumbers.Add();
                            }
                            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var oSerialNumbers = oLines.SerialNumbers;
                                oSerialNumbers.SetCurrentLine(oSerialNumbers.Count - 1);
                                if (!String.IsNullOrEmpty(oSerialNumbers.InternalSerialNumber))
                                    oSerialNumbers.Add();
                                oSerialNumbers.InternalSerialNumber = subLine.SubLines[0].GetValue<string>("DistNumber");
                                // The system serial number is looked up from the item code and the
                                // serial's DistNumber.
                                oSerialNumbers.SystemSerialNumber = WarehouseExtensions.SysNumberForSerialNumber(Connection, subLine.GetValue<string>("ItemCode"), subLine.SubLines[0].GetValue<string>("DistNumber"));

                                oSerialNumbers.Quantity = subLine.GetValue<double>("Quantity");

                                serialOrBatchNumberLine = oSerialNumbers.Count - 1;
                                oSerialNumbers.Add();
                            }


                            var binAbsEntry = subLine.GetValue<int>("BinAbsEntry");
                            var stuToSaveBinAbsEntry = suToSave.GetValue<int>("BinAbs", 0);

                            // A positive source bin adds a from-bin allocation, and a positive
                            // target bin adds a to-bin one. A line can get both, or neither when
                            // both values are zero or less.
                            if (binAbsEntry > 0) // picking
                            {
                                oBinAllocations.BinActionType = BinActionTypeEnum.batFromWarehouse;
                                oBinAllocations.BinAbsEntry = subLine.GetValue<int>("BinAbsEntry");
                                oBinAllocations.Quantity = subLine.GetValue<double>("Quantity");
                                oBinAllocations.SerialAndBatchNumbersBaseLine = serialOrBatchNumberLine;
                                oBinAllocations.Add();
                            }
                            if (stuToSaveBinAbsEntry > 0)// receiving
                            {
                                oBinAllocations.BinActionType = BinActionTypeEnum.batToWarehouse;
                                // The bin number itself is read from the header, while the check
                                // above reads BinAbs from suToSave.
                                oBinAllocations.BinAbsEntry = suToSave.Header.GetValue<int>("BinAbs");
                                oBinAllocations.Quantity = subLine.GetValue<double>("Quantity");
                                oBinAllocations.SerialAndBatchNumbersBaseLine = serialOrBatchNumberLine;
                                oBinAllocations.Add();
                            }

                            oLines.Add();
                        }

                        // The transaction opens only once the document is fully built. A nonzero
                        // result from Add() is turned into an exception carrying the last error
                        // text, which the catch rolls back.
                        Connection.StartTransaction();
                        int res = oDocument.Add();
                        if (res != 0)
                        {
                            string lastError = Connection.Company.GetLastErrorDescription();
                            throw new Exception(lastError);
                        }
                        oDocument.Dispose();
                    }

           

                    // When a transfer was added, validation runs inside its open transaction, so a
                    // validation exception also undoes the transfer.
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.None, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.StorageUnits, suToSave);

                    if (Connection.InTransaction)
                        Connection.EndTransaction(BoWfTransOpt.wf_Commit);

                    return results;
                }
                catch (Exception e)
                {
                    // The transaction is rolled back only if one is open, and the exception is
                    // then rethrown.
                    if (Connection.InTransaction)
                        Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw e;
                    // if exception is not transfered to client there is problem with internal transactions and whole process get stuck 
                }
            }
        }



    }

}
