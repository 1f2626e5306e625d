/*
 * Creates a goods-issue document against production order lines from a posted business item. Post
 * first runs UDF auto-selection and checks, checkpoint validation and a signature check. It then
 * builds the header and one document line per child row with a positive summed quantity, adding
 * batch, serial and bin allocations according to the item's manage type. The document is added
 * under a per-request lock and a company transaction, followed by catch-weight execution; a
 * failure rolls back and returns 500. On success it commits, closes license plates into the
 * inventory register, returns 201 with the new DocNum and deletes cached order files.
 */
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.UDF;
using CylaLia.BaseLayer.DI;
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Document_Lines = CylaLia.BaseLayer.DI.Document_Lines;
using System.IO;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
		public HttpResponseMessage Post([FromBody] Model.BusinessItem.BusinessItem value)
        {

            CylaLia.Connection.WMSConnection wmsSetup = Request.GetWMSConnection();
            // UDF auto-selection runs before the required-field and data checks, and all three
            // work on value.UserFields, which are copied onto the document later.
            UDFAutoSelectManager.Manager.Execute(Request, wmsSetup, value, UDFConfigReader.ConfigTransactionType.DispatchIssue);
            HelperUDF.Manager.CheckRequiredUDF(wmsSetup, UDFConfigReader.ConfigTransactionType.DispatchIssue, docUserFields: value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(wmsSetup, UDFConfigReader.ConfigTransactionType.DispatchIssue, value.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(wmsSetup, Request, CylaLia.Tools.Documents.TransactionWMS.Issue, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.After_execution_form_new_document, userFields: value.UserFields, businessItem: value);
            SignatureDocumentManager.Manager.CheckRequiredSignature(wmsSetup, value);
            var doc = (CylaLia.BaseLayer.DI.Documents)wmsSetup.Company.GetBusinessObject(CylaLia.BaseLayer.DI.BoObjectTypes.oInventoryGenExit);
            // The document date is always today; nothing in the request sets it.
            doc.DocDate = DateTime.Today;
            // Remarks and Ref2 are optional; a null or empty value leaves the document's own
            // default in place.
            var comments = (string)value.Header["Remarks"];
            if (!String.IsNullOrEmpty(comments))
                doc.Comments = comments;
            var ref2 = (string)value.Header["Ref2"];
            if (!String.IsNullOrEmpty(ref2))
                doc.Reference2 = ref2;

            DocumentsTools.SetDocumentUdfs(value.UserFields, doc);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), doc);
            DocumentsTools.AddDocumentSignature(Connection, doc, value);
            List<int> docEntryList = new List<int>();
            // The same Lines object is filled on each loop pass and appended by line.Add() at the
            // end of that pass, so every field set in the loop belongs to the line being built.
            Document_Lines line = doc.Lines;
            // Only rows of the first child whose sub-line quantities sum above zero become lines:
            // sub-lines of 2 and 3 give a line of 5, while a row summing to 0 is skipped entirely.
            foreach (var item in value.Childs[0].Properties.Where(sbi => sbi.SubLines.Sum(prp => prp.GetValue<double>("Quantity")) > 0))
            {
                var qty = item.SubLines.Sum(prp => prp.GetValue<double>("Quantity"));
                var itemCode = (string)item["ItemCode"];
                var whsCode = (string)item["WhsCode"];
                var docEntry = (int)item["DocEntry"];
                var lineNumn = (int)item["LineNum"];
                line.Quantity = qty;
                line.WarehouseCode = whsCode;
                // DocEntry and LineNum tie the issue line to its production order row, with
                // BaseType naming production orders as the base object.
                line.BaseEntry = docEntry;
                line.BaseLine = lineNumn;
                line.BaseType = (int)BoObjectTypes.oProductionOrders;
                docEntryList.Add(docEntry);//Add production Order DocEntry number to DocEntryList. This list will be useed to clear cache folder.

                bool binEnabled = wmsSetup.BinEnabled(whsCode);
                var binAllocations = line.BinAllocations;
                var batchNumbers = line.BatchNumbers;
                var serialNumbers = line.SerialNumbers;

                DocumentsTools.SetLineUdfs(item.UserFields, line);
                // Manage type "B" takes the batch branch and "S" the serial branch, compared
                // case-insensitively; any other value is treated as neither.
                string manageType = ItemUtils.GetItemManageType(wmsSetup.Token, itemCode);
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    for (int i = 0; i < item.SubLines.Count; i++)
                    {
                        double batchQty = NumberParser.ParseToDouble(item.SubLines[i].Properties["Quantity"].ToString());
                        // Zero-quantity batches are skipped; the parsed value is written back into
                        // the sub-line as a double.
                        if (batchQty == 0) continue;

                        var batchCode = item.SubLines[i].Properties["DistNumber"].ToString();
                        var lineId = (int)item.SubLines[i].Properties["LineId"];

                        item.SubLines[i].Properties["Quantity"] = batchQty;
                        batchNumbers.BatchNumber = batchCode;
                        batchNumbers.Quantity = batchQty;

                        // binQty is the part of this batch still to place in bins with the same
                        // LineId. Example: batch 10, bins holding 4 then 8: the first gives 4 and
                        // drops to 0 (6 left), the second gives 6 and keeps 2, then the loop
                        // breaks.
                        double binQty = batchQty;
                        if (binEnabled)
                        {
                            foreach (var bin in item.BinAllocations.Where(b => (int)b["LineId"] == lineId))
                            {
                                double binAllocQty = bin.GetValue<double>("Quantity");
                                if (binAllocQty == 0) continue;

                                if (binAllocQty - binQty > 0)
                                {
                                    bin["Quantity"] = binAllocQty - binQty;
                                    binAllocQty = binQty;
                                    binQty = 0;
                                }
                                else
                                {
                                    bin["Quantity"] = 0;
                                    binQty -= binAllocQty;
                                }

                                binAllocations.Quantity = binAllocQty;
                                binAllocations.BinAbsEntry = bin.GetValue<int>("BinAbsEntry");
                                // Count - 1 points the allocation at the batch row currently being
                                // filled, which is only appended at batchNumbers.Add() below, so
                                // the allocations must be added first.
                                binAllocations.SerialAndBatchNumbersBaseLine = line.BatchNumbers.Count - 1;
                                binAllocations.Add();
                                if (binQty == 0) break;
                            }
                        }
                        batchNumbers.Add();
                    }
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    for (int k = 0; k < item.SubLines.Count; k++)
                    {
                        string serialCode = item.SubLines[k].Properties["DistNumber"].ToString();
                        // Sub-lines with no serial code are skipped.
                        if (string.IsNullOrEmpty(serialCode)) continue;

                        serialNumbers.InternalSerialNumber = serialCode;
                        serialNumbers.SystemSerialNumber = Connection.SysNumberForSerialNumber(itemCode, serialCode);
                        // The serial is cleared in the request data once it has been placed on the
                        // line.
                        item.SubLines[k].Properties["DistNumber"] = "";
                        var lineId = (int)item.SubLines[k].Properties["LineId"];
                        if (binEnabled)
                        {
                            // Only the first bin allocation with the matching LineId is used, and
                            // each serial takes quantity 1 in it.
                            var bin = item.BinAllocations.FirstOrDefault(b => (int)b["LineId"] == lineId);
                            if (bin != null)
                            {
                                binAllocations.SerialAndBatchNumbersBaseLine = serialNumbers.Count - 1;
                                var binAbsEntry = (int)bin.GetValue<int>("BinAbsEntry");
                                binAllocations.BinAbsEntry = binAbsEntry;
                                binAllocations.Quantity = 1;
                                binAllocations.SerialAndBatchNumbersBaseLine = serialNumbers.Count - 1;
                                binAllocations.Add();
                            }
                        }
                        serialNumbers.Add();
                    }

                }
                else
                {
                    // Items with neither batch nor serial management spread the whole line
                    // quantity over the bin allocations.
                    var qtyToAllocate = qty;
                    if (binEnabled)
                    {
                        // Allocations are grouped by bin and their quantities summed, so two
                        // entries of 3 in the same bin become one entry of 6.
                        var allocatedBinCodes = item.BinAllocations.GroupBy(slne => slne.GetValue<int>("BinAbsEntry")).Select(c1 => new SubBusinessItemContainer()
                        {
                            Properties = new BusinessProperties() { new BusinessProperty { Value = c1.Key, Name = "BinAbsEntry" }, new BusinessProperty { Value = c1.Sum(s => (double)s["Quantity"]), Name = "Quantity" } }
                        }).ToList();
                        for (int i = 0; i < allocatedBinCodes.Count; i++)
                        {
                            double binQty = allocatedBinCodes[i].GetValue<double>("Quantity");
                            if (binQty == 0) continue;

                            // Example: qty 5 and a bin holding 6 give an allocation of 5, leave 1
                            // in the bin and stop. If the bins together hold less than qty, the
                            // remainder is left unallocated.
                            if (binQty - qtyToAllocate > 0)
                            {
                                allocatedBinCodes[i]["Quantity"] = binQty - qtyToAllocate;
                                binQty = qtyToAllocate;
                                qtyToAllocate = 0;
                            }
                            else
                            {
                                allocatedBinCodes[i]["Quantity"] = 0;
                                qtyToAllocate -= binQty;
                            }
                            binAllocations.Quantity = binQty;
                            binAllocations.BinAbsEntry = allocatedBinCodes[i].GetValue<int>("BinAbsEntry");
                            binAllocations.Add();
                            if (qtyToAllocate == 0) break;
                        }
                    }
                }

                // UoM is optional on the row; when present, its code is turned into a UoMEntry.
                if (item.Properties.Exists((prp) => prp.Name.Equals("UoM"))) line.UoMEntry = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetUomEntryByUomCode(wmsSetup, item.Properties.GetValue<string>("UoM"));
                line.Add();
            }
            // Branch assignment and catch-item setup run after all lines exist and before the add.
            if (CylaLia.Base.Branches.Branches.BranchEnabled(wmsSetup))
                CylaLia.Base.Branches.Branches.AssignBranchToDocument(wmsSetup, doc);
            CatchWeightManager.Manager.SetCatchItems(wmsSetup, value);

            // The lock serializes document creation for requests that share the same lock object.
            lock (LockObject(Request))
            {
                // A transaction is started only when none is open, and the commit at the end
                // happens only when this method started it, so an outer transaction stays with its
                // owner.
                bool startedTransaction = !wmsSetup.Company.InTransaction;
                if (startedTransaction)
                    wmsSetup.Company.StartTransaction();
                var returnCode = doc.Add();
                // The document is disposed right after Add; the new key is read later from the
                // company with GetNewObjectKey.
                doc.Dispose();
                if (returnCode == 0)
                {
                    CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(wmsSetup, value, ((int)CylaLia.BaseLayer.DI.BoObjectTypes.oInventoryGenExit).ToString()).Execute();
                    // The catch-weight result is read through the company's last error code, so a
                    // failure there also leads to rollback and a 500.
                    returnCode = wmsSetup.Company.GetLastErrorCode();
                }
                if (returnCode != 0)
                {
                    // The rollback happens whenever a transaction is open, including one this
                    // method did not start.
                    if (wmsSetup.InTransaction)
                        wmsSetup.EndTransaction(BoWfTransOpt.wf_RollBack);

                    _log.Error($"Error when saving production issue. SAP Code: {wmsSetup.Company.GetLastErrorCode()}, SAP Message: {wmsSetup.Company.GetLastErrorDescription()}");
                    var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    // The company's error description is returned to the caller as plain text.
                    response.Content = new StringContent(wmsSetup.Company.GetLastErrorDescription());
                    return response;
                }
                var igeDocEntry = wmsSetup.Company.GetNewObjectKey();
                if (startedTransaction && wmsSetup.Company.InTransaction)
                    wmsSetup.Company.EndTransaction(BoWfTransOpt.wf_Commit);
                // License plates are handled after the commit: each SUCode is looked up and
                // closed, and the resulting items are saved in the inventory register against the
                // new issue's DocEntry and the production order object type.
                if (value.LicensePlates.Any())
                {
                    SUManager sUManager = new SUManager(Request.GetWMSConnection());
                    List<SimpleBusinessItem> sbis = new List<SimpleBusinessItem>();
                    var irManager = new IRManager(wmsSetup);
                    foreach (var lp in value.LicensePlates)
                    {
                        LicensePlate kvp = sUManager.GetSU(lp["SUCode"]);
                        sbis.AddRange(sUManager.CloseSU(kvp, true));
                    }
                    irManager.SaveInventoryRegister(sbis, int.Parse(igeDocEntry), (int)BoObjectTypes.oProductionOrders, true, "", "");

                }
                var createdResponse = new HttpResponseMessage(HttpStatusCode.Created);
                // The new DocEntry is inserted into the query to read the document number shown to
                // the user.
                var docNumQuery = $"SELECT \"DocNum\" FROM \"OIGE\" WHERE \"DocEntry\" = {igeDocEntry}";
                var docNum = wmsSetup.ExecuteScalar<int>(docNumQuery);

                createdResponse.Content = new StringContent(string.Format(Translator.Translate("Production issue {0} successfully created"), docNum));


                var fileCachePath = Path.Combine(CylaLia.Tools.FileTools.DataFolder, "SAPProductionOrder");
                // Each listed order's cache file, named DocEntry plus .data, is removed if it
                // exists. A DocEntry listed twice is harmless because the existence check skips
                // files already deleted.
                foreach (var orderDocEntry in docEntryList)//remove cache files .data for each doc entry compliting process.
                {
                    var cacheFile = Path.Combine(fileCachePath, $"{orderDocEntry}.data");
                    if (File.Exists(cacheFile))
                    {
                        File.Delete(cacheFile);
                    }

                }
                return createdResponse;
            }

        }
    }
}
