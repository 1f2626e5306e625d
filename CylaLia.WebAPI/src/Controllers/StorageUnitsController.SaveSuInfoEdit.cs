/*
 * Saves the edits made to one storage unit (SU) in a single web call, after a confirmation round
 * trip. Lines moved in from another warehouse or bin, and existing units added from elsewhere, are
 * first moved with a stock transfer document. Child units are then closed or resaved as their
 * SUAction asks, and the edited unit is saved. Every change is written to the inventory register
 * under one master header. All of this commits or rolls back as one transaction. Once the lock is
 * released, the saved unit's label is printed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Session;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.WMS.API.Services.SU;

using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        #region "Save SU"
        /// <summary>
        /// POST endpoint. The first call without ignoreQuestion returns only a question; the client
        /// must call again with ignoreQuestion set to true to perform the save.
        /// </summary>
        [HttpPost]
        [Route("api/su/suinfo/savesu")]
        public HttpResponseMessage SaveSuInfoEdit(BusinessItem suToSave, string printerName, bool ignoreQuestion = false)
        {
            // Nothing is read or changed before the user confirms, so the first request has no
            // side effects.
            if (!ignoreQuestion)
            {
                return ResponseTools.GetConfirmationResponse(Translator.Translate("Save changes"), Translator.Translate("Yes"), Translator.Translate("No"), "");
            }
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);

            var suManager = new SUManager(Connection);
            var irManager = new IRManager(Connection);

            List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> saveIRLog = new List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem>();
            List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> closeIRLog = new List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem>();
            List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> createIRLog = new List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem>();

            string suCode = suToSave.GetValue<string>("CardCode", null);

            // A null or empty CardCode passes; only a code longer than SUConstans.SUCardCodeLength
            // is rejected, before any lock or transaction is taken.
            if (!String.IsNullOrEmpty(suCode) && suCode.Length > SUConstans.SUCardCodeLength)
                return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect CardCode"));

            // The whole save, up to the commit or rollback, runs inside the lock that LockObject
            // returns for this request.
            lock (LockObject(this.Request))
            {
                try
                {
                    // Picks the content lines with LineId -2 whose source warehouse (compared
                    // ignoring case) or source bin differs from the unit's own. These are the
                    // lines that must be physically moved into the unit's location.
                    var suLines = suToSave.Childs[0].Properties.Where(ln => ln["UoM"] != "STU" && ln["LineId"] == -2 && (!ln.GetValue<string>("FromWhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) || ln["BinAbsEntry"] != suToSave["BinAbs"])); //lines except STU
                    // Existing units being added to this one that currently sit in another
                    // warehouse or bin; they too need a transfer.
                    var importedSUs = suToSave.LicensePlates.Where(su => su.Header.GetValue<int>("SUAction") == (int)SUActionsEnum.AddExistingSU && (!su.GetValue<string>("WhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) || su["BinAbs"] != suToSave["BinAbs"]));
                   
                    // One transaction holds the transfer, if any, and every unit and register
                    // change below, so a failure rolls them all back.
                    Connection.StartTransaction();
                    // A transfer document is built only when something has to move; otherwise the
                    // code goes straight to the unit and register updates.
                    if (suLines.Count() > 0 ||  importedSUs.Count() > 0)
                    {
                        var _items = suLines.ToList();
                        // _items is passed in as a list so PrepareSUInfoSaveSUContent can work
                        // with the same collection that the loop below turns into transfer lines,
                        // and it can add entries to createIRLog.
                        PrepareSUInfoSaveSUContent(suManager, suToSave, importedSUs, _items, createIRLog);
                        var st = (StockTransfer)Connection.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
                        st.ToWarehouse = suToSave["WhsCode"];
                        // The series comes from the user's default for document type "67".
                        st.Series = DocumentSeriesTool.DefaultSeriesForUer(Connection, "67");
                        var line = st.Lines;
                        // The header's source warehouse is taken from the first item, falling back
                        // to the unit's warehouse. Each line still sets its own source warehouse
                        // below.
                        st.FromWarehouse = _items.First().GetValue<string>("FromWhsCode", suToSave["WhsCode"] as string);
                        foreach (var item in _items)
                        {
                            line.ItemCode = item.GetValue<string>("ItemCode");
                            line.FromWarehouseCode = item.GetValue<string>("FromWhsCode", suToSave["WhsCode"] as string );
                            line.WarehouseCode = suToSave["WhsCode"];
                            line.InventoryQuantity = item.GetValue<double>("Quantity");

                            var manage = item.GetValue<string>("ManageType");
                            var ba = line.BinAllocations;
                            int baseline = -1;
                            // ManageType "B" adds a batch entry and "S" adds a serial entry; any
                            // other value adds neither, and baseline stays -1.
                            if (manage.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var bn = line.BatchNumbers;
                                // The last batch line is reused while its number is still empty,
                                // otherwise a new one is added. For example, a new collection has
                                // Count 1 with an empty number, so the batch is written at index 0
                                // and baseline becomes 0.
                                bn.SetCurrentLine(bn.Count - 1);
                                if (!String.IsNullOrEmpty(bn.BatchNumber)) bn.Add();
                                bn.BatchNumber = item.SubLines[0].GetValue<string>("DistNumber");
                                bn.Quantity = item.GetValue<double>("Quantity");
                                // baseline records the index of the batch or serial line just
                                // filled, so the bin allocations below can link to it through
                                // SerialAndBatchNumbersBaseLine.
                                baseline = bn.Count - 1;
                                bn.Add();
                            }
                            else if (manage.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var sn = line.SerialNumbers;
                                sn.SetCurrentLine(sn.Count - 1);
                                if (!String.IsNullOrEmpty(sn.InternalSerialNumber)) sn.Add();
                                sn.InternalSerialNumber = item.SubLines[0].GetValue<string>("DistNumber");
                                // The system serial number is looked up from the item code and the
                                // DistNumber of the item's first sub-line.
                                sn.SystemSerialNumber = Connection.SysNumberForSerialNumber(item.GetValue<string>("ItemCode"), item.SubLines[0].GetValue<string>("DistNumber"));
                                
                                sn.Quantity = item.GetValue<double>("Quantity");
                                baseline = sn.Count - 1;
                                sn.Add();
                            }
                            var fromBinAbs = item.GetValue<int>("BinAbsEntry");
                            var toBinAbs = suToSave.GetValue<int>("BinAbs");
                            // A source bin allocation is added only when the item has a positive
                            // BinAbsEntry, and a target allocation only when the unit has a
                            // positive BinAbs. A warehouse without bins gets neither.
                            if (fromBinAbs > 0 )
                            {
                                ba.BinActionType = BinActionTypeEnum.batFromWarehouse;
                                ba.BinAbsEntry = item.GetValue<int>("BinAbsEntry");
                                ba.Quantity = item.GetValue<double>("Quantity");
                                ba.SerialAndBatchNumbersBaseLine = baseline;
                                ba.Add();
                            }
                            if (toBinAbs > 0)
                            {
                                ba.BinActionType = BinActionTypeEnum.batToWarehouse;
                                ba.BinAbsEntry = suToSave.Header.GetValue<int>("BinAbs");
                                ba.Quantity = item.GetValue<double>("Quantity");
                                ba.SerialAndBatchNumbersBaseLine = baseline;
                                ba.Add();
                            }
                            line.Add();
                        }
                        // A nonzero result from Add means the document was rejected. The company's
                        // last error text is thrown, which sends control to the catch block and
                        // rolls back the transaction.
                        var ret = st.Add();
                        if (ret != 0)
                        {
                            string lastError = Connection.Company.GetLastErrorDescription();
                            throw new Exception(lastError);
                        }
                        st.Dispose();
                    }

                    // Only units whose header actually carries an SUAction property are
                    // considered; the ones marked CloseSU are closed and their register entries
                    // are collected for one batch write.
                    var closeSuList = suToSave.LicensePlates.Where(su => su.Header.Count(pr => pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)) > 0 && su.Header.GetValue<int>("SUAction") == (int)SUActionsEnum.CloseSU);
                    foreach (var licensePlate in closeSuList)
                    {
                        closeIRLog.AddRange(suManager.CloseSU(licensePlate));
                    }
                    // Units marked EditContentOfSU are saved. Each one is then reread, and closed
                    // if it has no content lines left.
                    var saveSuList = suToSave.LicensePlates.Where(su => su.Header.Count(pr => pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)) > 0 && su.Header.GetValue<int>("SUAction") == (int)SUActionsEnum.EditContentOfSU);
                    foreach (var licensePlate in saveSuList)
                    {
                        saveIRLog.AddRange(suManager.SaveSU(licensePlate, false, false));
                        LicensePlate su = suManager.GetSU(licensePlate["SUCode"]);
                        if ( !su.Childs[0].Properties.Any()) closeIRLog.AddRange(suManager.CloseSU(su));
                    }
                    // The edited unit itself is saved last, after its children have been closed or
                    // changed.
                    var changedSU = suManager.SaveSU(suToSave, false, false, true);
                    // The register entry for the edited unit becomes the master header, which the
                    // three following writes attach their entries to.
                    var masterIRHeader = irManager.SaveInventoryRegister(changedSU, (int)IRDocumentTypes.SUEditDoc, (int)IRDocumentTypes.SUEditDoc, true);
                    // Entries from closed units are registered as InternalRemove, while saved and
                    // created entries are registered as SUEditDoc.
                    irManager.SaveInventoryRegister(closeIRLog, (int)IRDocumentTypes.InternalRemove, (int)IRDocumentTypes.InternalRemove, true, masterIRHeader);
                    irManager.SaveInventoryRegister(saveIRLog, (int)IRDocumentTypes.SUEditDoc, (int)IRDocumentTypes.SUEditDoc, true, masterIRHeader);
                    irManager.SaveInventoryRegister(createIRLog, (int)IRDocumentTypes.SUEditDoc, (int)IRDocumentTypes.SUEditDoc, true, masterIRHeader);

                    // Validation runs inside the lock before the commit, so an exception here
                    // rolls back the transfer and the unit changes.
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.OSTU, CheckPointTypeEnum.Edit, suToSave);

                    // The unit itself is closed when it holds nothing after the save, as a child unit
                    // above (the saved lines are the register's changes, which total zero for an
                    // edit that moves quantity from one line to another).
                    if (!suManager.GetSU(suToSave.GetValue<string>("SUCode")).Childs[0].Properties.Any())
                    {
                        suManager.CloseSU(suToSave);
                    }

                    // Commits only if a transaction is still open.
                    if (Connection.InTransaction)
                        Connection.EndTransaction(BoWfTransOpt.wf_Commit);

                }
                catch (Exception e)
                {
                    // Any failure, including a rejected transfer or a failed validation, rolls
                    // back the open transaction before the exception is rethrown.
                    if (Connection.InTransaction)
                        Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw e;
                }
            }
            string suCodeToPrint = suToSave.Header["SUCode"];
            // The unit's DocEntry is read by its code for printing. Single quotes in the code are
            // doubled so the value stays inside the SQL string literal.
            int docEntry = Connection.ExecuteScalar<int>(string.Format("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", suCodeToPrint?.Replace("'", "''")));
            var printer = new CylaLia.WebAPI.Model.Printer.Printer(DocumentType.StorageUnit, Connection, printerName);
            printer.PrintAfterAddDoc(docEntry, "");
            resp.Content = new StringContent(Translator.Translate("SUs created"));
            // The response body is the submitted unit, serialised as JSON.
            resp.Content = new ObjectContent<BusinessItem>(suToSave, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }
        #endregion
    }
}
