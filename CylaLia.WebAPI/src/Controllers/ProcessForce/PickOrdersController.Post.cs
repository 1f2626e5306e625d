/*
 * Saves picked quantities, batch and serial picks and bin allocations onto an existing pick order
 * and, depending on configuration and header flags, also creates a goods issue from it. The posted
 * business item is validated first (document series, UDFs, checkpoints), and its license plates
 * are expanded into document content. Then, under a lock, the order is loaded by DocEntry. Each
 * posted sub item is matched to a required line, or a substitute line is appended, and its picked
 * rows and bin rows are rewritten. After the update, storage units are saved or issued and, when a
 * document results, closed and registered, all inside one transaction.
 */
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.Tools.Documents;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using CylaLia.Core.DI.Tools;
using System.Linq;
using CylaLia.Base.SU;
using CylaLia.Base;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CatchWeight;
using CylaLia.BaseLayer.DI;
using CylaLia.WMS.API.Tools;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using CylaLia.WMS.API.Services.PickAndPack;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// Returns 201 with a text message, an error response when a series is missing, or 500 with
        /// the company's last error description when the update fails. Draft suppresses goods issue
        /// creation unless the header's CompleteProductionIssue is set. fromProcessWorkFlow keeps
        /// fully consumed bin quantities and picked serial numbers in the posted data instead of
        /// clearing them.
        /// </summary>
        public HttpResponseMessage Post([FromBody]BusinessItem value, string DistNumber = "", string printerName = "", bool Draft = false, bool fromProcessWorkFlow = false)
        {
            // Starts as Created and is replaced by a 500 response only on the failure path inside
            // the transaction.
            var response = new HttpResponseMessage(HttpStatusCode.Created);
            string docEntry = "";

            var conn = this.Request.GetWMSConnection(true);            

            // Both series are parsed with Int32.Parse when a goods issue is created, so an empty
            // or "0" value stops the request here, before anything is validated or written.
            if (string.IsNullOrEmpty(((dynamic)value.Header["Series"]).ToString()) || ((dynamic)value.Header["Series"]).ToString() == "0")
            {
                return ResponseTools.GetErrorResponse(base.Translator.Translate("User does not have set Issue series."));
            }

            if (string.IsNullOrEmpty(((dynamic)value.Header["JESeries"]).ToString()) || ((dynamic)value.Header["JESeries"]).ToString() == "0")
            {
                return ResponseTools.GetErrorResponse(base.Translator.Translate("User does not have set Journal Entry series."));
            }

            // May be empty here; it is then taken from the first child's PickOrderDocEntry inside
            // the lock.
            docEntry = ((dynamic)value.Header["DocEntry"]).ToString();
            // Holds the entry of the created document. It stays 0 when none was created, which
            // selects the "updated" message at the end.
            object result = 0;
            // These four checks run in this order, each on the posted item's user fields or the
            // whole item, before the pick order is loaded.
            UDFAutoSelectManager.Manager.Execute(base.Request, conn, value, UDFConfigReader.ConfigTransactionType.PickOrders, null, null, UDFAutoSelectManager.ConfigShowType.All);
            HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.PickOrders, null, value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(conn, UDFConfigReader.ConfigTransactionType.PickOrders, value.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(conn, this.Request, TransactionWMS.PickOrders, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.Add, value, null, null, value.UserFields);
            var suTools = new SUTools();
            suTools.Connection = conn;

            // Only entries typed LicensePlate are expanded. A plate flagged SUFullyPicked is
            // replaced by the stored storage unit reloaded by its SUCode, so the stored content
            // rather than the posted one is added to the document. Every expanded entry is marked
            // Processed.
            var suLicensePlates = value.LicensePlates.Where(x => x.Type == SBIType.LicensePlate);
            if (suLicensePlates.Any())
            {
                var manager = new SUManager(base.Connection);

                foreach (var suLicensePlateOrSSCC in suLicensePlates)
                {
                    var licensePlate = suLicensePlateOrSSCC;
                    if (suLicensePlateOrSSCC.GetValue<bool>("SUFullyPicked", false))
                    {
                        var suCode = suLicensePlateOrSSCC.GetValue<string>("SUCode");
                        licensePlate = manager.GetSU(suCode, true, false);
                    }
                    suTools.AddSUContentToDocument(licensePlate, value);
                    suLicensePlateOrSSCC["Processed"] = true;
                }
            }

            // Loading, editing, updating and committing the pick order all run under the object
            // LockObject returns for this request, so posts sharing that object cannot interleave
            // their edits.
            lock (LockObject(base.Request))
            {
                var PFCompany = (conn.PFCompany as CylaLia.ProcessForce.API.IProcessForceCompany);
                var pick = PFCompany.CreatePFObject(CylaLia.ProcessForce.API.Core.ObjectTypes.PickOrder) as IPickOrder;
                Log.Info(string.Format("start Post: docEntry={0}", docEntry));
                if (string.IsNullOrEmpty(docEntry))
                {
                    // Fallback when the header has no DocEntry: the first property of the first
                    // child may carry PickOrderDocEntry.
                    if (value.Childs[0].Properties[0].Properties.Count(x => x.Name == "PickOrderDocEntry") > 0)
                        docEntry = value.Childs[0].Properties[0].Properties["PickOrderDocEntry"];
                }
                Log.Info(string.Format("middle post: docEntry={0}", docEntry));
                if(string.IsNullOrEmpty(docEntry))
                {
                    // Thrown inside the lock before the pick order is loaded, so nothing has been
                    // changed yet.
                    throw new Exception("Pick Order not selected");
                }
                pick.GetByKey(docEntry);            

                // Header UDFs and remarks from the request overwrite the loaded order's values.
                DocumentsTools.SetPFUdfs(value.UserFields, pick.UDFItems);

                pick.U_Remarks = value["Remarks"];

                // Each SubItem property of the first child is one posted pick line. The same
                // sequence is walked again after commit to reset the lines when auto issue is on.
                var itemsList = value.Childs[0].Properties.Where(x => x.Type == SBOType.SubItem);
                foreach (var itm in itemsList)
                {
                    // LineNum identifies the required line by its U_LineNum, not by its position
                    // in the collection.
                    var iqty = (double)NumberParser.ParseToDouble(itm["Quantity"].ToString());
                    var baseLineNum = (int)itm["LineNum"];
                    int current = 0;
                    var pickLine = pick.RequiredItems.Where(x => x.U_LineNum == baseLineNum).FirstOrDefault();
                    // A substitute gets a new required line only once: the line must exist,
                    // Substitutes must be true, a source line must be given (above -1), and
                    // SubstituteAdded must not be set yet. Planned quantity is U_Result minus
                    // U_ActualQty minus what the source line already picked, and 0 unless U_Result
                    // is larger. For example, result 10, actual 4 and picked 2 give 4, while
                    // result 3 and actual 5 give 0.
                    if (pickLine != null && ((dynamic)itm.Properties["Substitutes"]) && ((dynamic)itm.Properties["SubstituteSourceWMSLineNum"]) > -1 && !itm.GetValue<bool>("SubstituteAdded", false))
                    {
                        var manufacturingOrder = PFCompany.CreatePFObject(ObjectTypes.ManufacturingOrder) as IManufacturingOrder;
                        int docEntryMor = (int)itm.GetValue<int>("MorDocEntry");
                        manufacturingOrder.GetByKey(docEntryMor.ToString());
                        // The component is matched on U_LineID equal to the posted MorDocLine; its
                        // warehouse, dimensions, project and line number fill the new row.
                        var manufacturingOrderItem = manufacturingOrder.Items.FirstOrDefault(x => x.U_LineID == itm.GetValue<int>("MorDocLine"));
                        pick.RequiredItems.Add();
                        double issueQty = manufacturingOrderItem.U_Result;
                        double orderedQty = manufacturingOrderItem.U_ActualQty;
                        double plannedQty = 0;
                        if (issueQty > orderedQty)
                            plannedQty = issueQty - orderedQty - pickLine.U_PickedQty;

                        pick.RequiredItems.U_DocType = "60";
                        pick.RequiredItems.U_BaseLineNo = manufacturingOrderItem.U_LineNum;
                        pick.RequiredItems.U_BaseEntry = manufacturingOrder.DocEntry;
                        pick.RequiredItems.U_BaseRef = "IT";
                        pick.RequiredItems.U_BaseType = "999000001";
                        pick.RequiredItems.U_ItemCode = (string)(itm["Itemcode"]);
                        pick.RequiredItems.U_Revision = (string)(itm["Revision"]);
                        pick.RequiredItems.U_SrcWhsCode = manufacturingOrderItem.U_WhsCode;
                        pick.RequiredItems.U_PlannedQty = plannedQty;
                        // The account is chosen from the order's product and warehouse together
                        // with the component's item and warehouse, at the company date.
                        pick.RequiredItems.U_AccCode = AccountPicker.GetIssueAccount(manufacturingOrder.U_ItemCode, manufacturingOrder.U_Warehouse, manufacturingOrderItem.U_ItemCode, manufacturingOrderItem.U_WhsCode, conn.Token, ConnectionHolder.GetCompanyDate(conn.Token));

                        pick.RequiredItems.U_OcrCode = manufacturingOrderItem.U_OcrCode;
                        pick.RequiredItems.U_OcrCode2 = manufacturingOrderItem.U_OcrCode2;
                        pick.RequiredItems.U_OcrCode3 = manufacturingOrderItem.U_OcrCode3;
                        pick.RequiredItems.U_OcrCode4 = manufacturingOrderItem.U_OcrCode4;
                        pick.RequiredItems.U_OcrCode5 = manufacturingOrderItem.U_OcrCode5;
                        pick.RequiredItems.U_Project = manufacturingOrderItem.U_Project;
                        pick.RequiredItems.U_BPCode = pickLine.U_BPCode;

                        // From here on the item works on the appended row. SubstituteAdded and the
                        // new LineNum are written back onto the posted item, so a later pass over
                        // this item takes the branch below and updates that row instead of
                        // appending another.
                        pickLine = pick.RequiredItems;
                        baseLineNum = pick.RequiredItems.U_LineNum;
                        itm.Properties["SubstituteAdded"] = true;
                        itm.Properties["LineNum"] = baseLineNum;
                    }
                    else if (pickLine != null && (dynamic)itm.Properties["Substitutes"])
                    {
                        pickLine.U_ItemCode = (string)(itm["Itemcode"]);
                        pickLine.U_Revision = (string)(itm["Revision"]);
                    }
                    // Finds the collection index of the row whose U_LineNum equals baseLineNum.
                    // For rows numbered 0, 1 and 3 with baseLineNum 3, current ends at 2; when no
                    // row matches, current equals the row count. SetCurrentLine makes the
                    // collection's current-row fields, read later as pick.RequiredItems.U_LineNum,
                    // refer to this line.
                    foreach (IPickOrderRequiredItems line in pick.RequiredItems)
                    {
                        if (line.U_LineNum == baseLineNum)
                            break;
                        current++;
                    }
                    pick.RequiredItems.SetCurrentLine(current);
                    // A posted item with no matching required line is skipped after positioning,
                    // so none of its picks are written.
                    if (pickLine == null)
                        continue;
                    // For a line with picks already recorded, every non-public instance method
                    // whose name contains LoadItemInfoFromDI is invoked by reflection with no
                    // arguments before the picked quantity is reset. When none match, nothing
                    // runs.
                    if (pickLine.U_PickedQty > 0)
                    {
                        Type typePickLine = pickLine.GetType();

                        MethodInfo[] methodsPickLine = typePickLine.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
                        var privateSetter = methodsPickLine.Where(p => p.Name.IndexOf("LoadItemInfoFromDI",StringComparison.CurrentCulture)!=-1);

                        foreach (var met in privateSetter)
                        {
                            met.Invoke(pickLine, null);
                        }

                    }
                    // The picked quantity is cleared before the source warehouse changes and is
                    // set to the posted quantity only afterwards, so the posted quantity replaces,
                    // not adds to, what was picked before.
                    pickLine.U_PickedQty = 0.0;
                    pickLine.U_SrcWhsCode = (string)(itm["WhsCode"]);
                    pickLine.U_PickedQty = iqty;

                    // The picked quantity and its translated label are echoed back onto the posted
                    // item.
                    itm["PickedQty"] = pickLine.U_PickedQty;
                    itm["Picked"] = string.Format("{0} {1}", Translator.Translate("Picked:"), itm["PickedQty"]);

                    DocumentsTools.SetPFUdfs(itm.UserFields, pickLine.UDFItems);
                    // Bin enablement of the source warehouse decides whether bin rows are written.
                    // Manage type "B" takes the batch branch, "S" takes the serial branch, and any
                    // other value takes the quantity-only branch.
                    var binned = conn.BinEnabled(pickLine.U_SrcWhsCode);
                    var itemManageType = ItemUtils.GetItemManageType(conn.Token, pickLine.U_ItemCode);
                    if (itemManageType == "B")
                    {
                        var batch = string.Empty;
                        // Batch rows are read from a clone regrouped by
                        // UpdateBatchesAndBinLocationsByGroupDistNumber, not from the posted
                        // item's own sub lines.
                        var clonedItem = (SubBusinessItemContainer)itm.Clone();
                        CylaLia.WebAPI.Tools.DocumentsTools.Draft.Manager.UpdateBatchesAndBinLocationsByGroupDistNumber(clonedItem);
                        Dictionary<string, double> batchQty = new Dictionary<string, double>();
                        for (var j = 0; j < clonedItem.SubLines.Count; j++)
                        {
                            double quantity = (double)NumberParser.ParseToDouble(clonedItem.SubLines[j].Properties["Quantity"].ToString());
                            // A batch line with zero quantity creates no picked row and consumes
                            // no bins.
                            if (quantity == 0)
                                continue;
                            batch = clonedItem.SubLines[j].Properties["DistNumber"].ToString();
                            int binRef = -1;

                            // A batch already picked on the order (an earlier save of the same
                            // item, e.g. the process workflow's) takes the item's batch quantity in
                            // its existing picked row, as the line takes its picked quantity.
                            var pickedItm = pick.PickedItems.FirstOrDefault(x => x.U_BnDistNumber.Equals(batch) && x.U_ItemCode == pickLine.U_ItemCode);
                            if (pickedItm != null)
                            {
                                binRef = pickedItm.U_LineNum;
                                pickedItm.U_Quantity = quantity;
                            }
                            else
                            {
                                // When there is no earlier row for this batch and item, the last
                                // picked row is reused if its item code is empty; otherwise a row
                                // is added. U_ReqItmLn ties the row to the required line
                                // positioned earlier. binRef keeps the picked row's U_LineNum so
                                // bin rows can point to it.
                                pick.PickedItems.SetCurrentLine(pick.PickedItems.Count - 1);
                                if (!string.IsNullOrEmpty(pick.PickedItems.U_ItemCode))
                                    pick.PickedItems.Add();

                                pick.PickedItems.U_ItemCode = pickLine.U_ItemCode;
                                pick.PickedItems.U_BnDistNumber = batch;
                                pick.PickedItems.U_Quantity = quantity;
                                pick.PickedItems.U_ReqItmLn = pick.RequiredItems.U_LineNum;
                                binRef = pick.PickedItems.U_LineNum;
                            }
                            batchQty[batch] = quantity;

                            // The bins listed for this batch are consumed in order until the batch
                            // quantity is covered. For example, batch 5 with bins of 3 and 4
                            // writes a row of 3 and zeroes the first bin (left becomes 2). It then
                            // writes a row of 2 and leaves the second bin at 2, and the loop
                            // stops.
                            var left = quantity;
                            if (binned)
                            {
                                var bins = clonedItem.BinAllocations.Where(fltr => fltr.GetValue<string>("DistNumber").Equals(batch));
                                foreach (var bin in bins)
                                {
                                    double qty = bin.GetValue<double>("Quantity");
                                    // Bins already at zero, for example consumed by an earlier
                                    // batch line, are passed over.
                                    if (qty == 0)
                                        continue;
                                    if ((qty - left) > 0)
                                    {
                                        bin["Quantity"] = qty - left;
                                        qty = left;
                                        left = 0;
                                    }
                                    else
                                    {
                                        // In a process workflow save, a fully consumed bin keeps
                                        // its quantity in the posted data.
                                        if (!fromProcessWorkFlow)
                                            bin["Quantity"] = 0;
                                        left -= qty;
                                    }

                                    var bnAbs = bin.GetValue<int>("BinAbsEntry");
                                    // Bin rows are matched on bin and picked row; a batch saved
                                    // again (e.g. after the process workflow's save) takes its bin
                                    // quantity in its existing row, as its picked row does.
                                    var binaItem = pick.BinAllocations.FirstOrDefault(x => x.U_BinAbsEntry == bnAbs && x.U_SnAndBnLine == binRef);
                                    if (binaItem != null)
                                    {
                                        binaItem.U_Quantity = qty;
                                    }
                                    else
                                    {
                                        // A new bin row reuses the last row when its U_BinAbsEntry
                                        // is not positive; otherwise a row is added first. The Add
                                        // after filling appends a row for a later insertion.
                                        pick.BinAllocations.SetCurrentLine(pick.BinAllocations.Count - 1);
                                        if (pick.BinAllocations.U_BinAbsEntry > 0)
                                        {
                                            pick.BinAllocations.Add();
                                        }
                                        pick.BinAllocations.U_BinAbsEntry = bnAbs;
                                        pick.BinAllocations.U_Quantity = qty;
                                        pick.BinAllocations.U_SnAndBnLine = binRef;
                                        pick.BinAllocations.Add();
                                    }

                                    // Once the batch is covered, any further bins for it are left
                                    // untouched.
                                    if (left == 0)
                                        break;
                                }
                            }
                        }
                    }
                    //Serial
                    else if (itemManageType == "S")
                    {
                        // Each non-empty serial number becomes its own picked row with quantity 1.
                        // Unlike batches, these rows are always inserted and never matched to
                        // existing picked rows.
                        int key = 0;
                        var picked_sn = new List<string>();

                        for (var j = 0; j < itm.SubLines.Count; j++)
                        {                            
                            string distNumber = itm.SubLines[j].Properties["DistNumber"].ToString();
                            // SysNumber is read from OSRN by serial number and item code. Quotes
                            // in the serial number are doubled, and the item code goes in as
                            // parameter @p0.
                            int sysNumber = conn.ExecuteScalar<int>($"SELECT \"SysNumber\" FROM \"OSRN\" WHERE \"DistNumber\" = '{(distNumber ?? string.Empty).Replace("'", "''")}' AND \"ItemCode\" = @p0", CylaLia.Connection.WMSConnection.Args(pickLine.U_ItemCode));

                            if (string.IsNullOrEmpty(distNumber))
                                continue;

                            pick.PickedItems.SetCurrentLine(pick.PickedItems.Count - 1);
                            if (!string.IsNullOrEmpty(pick.PickedItems.U_ItemCode))
                                pick.PickedItems.Add();

                            pick.PickedItems.U_ItemCode = pickLine.U_ItemCode;
                            pick.PickedItems.U_SnDistNumber = distNumber;
                            pick.PickedItems.U_SnSysNumber = sysNumber;
                            pick.PickedItems.U_Quantity = 1;
                            pick.PickedItems.U_ReqItmLn = pick.RequiredItems.U_LineNum;
                            picked_sn.Add(distNumber);
                            key++;
                            // Outside a process workflow, the posted serial number is cleared once
                            // it has been written to the order.
                            if (!fromProcessWorkFlow)
                                itm.SubLines[j].Properties["DistNumber"] = "";                            

                            // The first bin allocation carrying this serial number gives the bin.
                            // Its row has quantity 1 and points to the picked row just filled. A
                            // serial number without an allocation gets no bin row.
                            if (binned)
                            {
                                var bin = itm.BinAllocations.FirstOrDefault(x => x.GetValue<string>("DistNumber") == distNumber);
                                if (bin != null)
                                {
                                    pick.BinAllocations.SetCurrentLine(pick.BinAllocations.Count - 1);
                                    if (pick.BinAllocations.U_BinAbsEntry > 0)
                                    {
                                        pick.BinAllocations.Add();
                                    }

                                    pick.BinAllocations.U_BinAbsEntry = bin.GetValue<int>("BinAbsEntry");
                                    pick.BinAllocations.U_Quantity = 1;
                                    pick.BinAllocations.U_SnAndBnLine = pick.PickedItems.U_LineNum;
                                    pick.BinAllocations.Add();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Items managed by neither batch nor serial get picked and bin rows only
                        // in a bin-enabled warehouse. Otherwise only the required line's picked
                        // quantity changes. The picked row for this item and line is updated, or
                        // added when missing.
                        if (binned)
                        {
                            var sbi = pick.PickedItems.FirstOrDefault(x => x.U_ItemCode == pickLine.U_ItemCode && x.U_ReqItmLn == baseLineNum);

                            if (sbi == null)
                            {
                                pick.PickedItems.Add();
                                pick.PickedItems.U_ItemCode = pickLine.U_ItemCode;
                                pick.PickedItems.U_Quantity = iqty;
                                pick.PickedItems.U_ReqItmLn = pick.RequiredItems.U_LineNum;
                            }
                            else
                            {
                                sbi.U_Quantity = iqty;
                            }

                            // The picked row is looked up again by the posted item code and the
                            // current required line, so a row just added is found as well. All bin
                            // rows pointing to it are then removed. Their indices are collected in
                            // ascending order and removed in reverse, so that earlier removals do
                            // not shift indices still pending.
                            sbi = pick.PickedItems.FirstOrDefault(x => x.U_ItemCode == itm.GetValue<string>("Itemcode") && x.U_ReqItmLn == pick.RequiredItems.U_LineNum);

                            List<int> toDel = new List<int>();
                            for (int i = 0; i < pick.BinAllocations.Count; i++)
                            {
                                pick.BinAllocations.SetCurrentLine(i);
                                if (pick.BinAllocations.U_SnAndBnLine == sbi.U_LineNum)
                                    toDel.Add(i);
                            }
                            toDel.Reverse();

                            toDel.ForEach(x => pick.BinAllocations.Remove(x));

                            // Rebuilds one bin row per bin, carrying the sum of the posted
                            // allocations for it. For example, bin 7 with 2 and 3 plus bin 9 with
                            // 0 yields a single row of 5 for bin 7, and no row for bin 9.
                            var grouppedByBinAbsEntry = itm.BinAllocations.GroupBy(x => x.GetValue<int>("BinAbsEntry"));
                            foreach (var bin in grouppedByBinAbsEntry)
                            {
                                pick.BinAllocations.SetCurrentLine(pick.BinAllocations.Count - 1);
                                if (pick.BinAllocations.U_BinAbsEntry > 0)
                                {
                                    pick.BinAllocations.Add();
                                }
                                double sum = bin.Sum(x => x.GetValue<double>("Quantity"));
                                if (sum == 0)
                                    continue;
                                pick.BinAllocations.U_Quantity = sum;
                                pick.BinAllocations.U_BinAbsEntry = bin.Key;
                                pick.BinAllocations.U_SnAndBnLine = sbi.U_LineNum;
                                pick.BinAllocations.Add();
                            }
                        }
                    }
                }

                // Catch weight items are set on the posted item before the transaction starts.
                CatchWeightManager.Manager.SetCatchItems(conn, value);
                // The order update, goods issue creation and storage unit changes all run in this
                // transaction. A failed outcome or any exception rolls it back.
                conn.StartTransaction();
                try
                {
                    // A result of 0 is treated as success further down; any other value fails the
                    // request.
                    var updateResponse = pick.Update();
                    bool isSapOk = true;

                    string autoIssue = conn.ExecuteScalar<string>("SELECT \"U_AutoIssue\" FROM \"@CT_PF_CONFIG\"");

                    dynamic noDc = value.Header["DoNotCreateGoodsIssue"];
                    
                    dynamic complete = value.Header["CompleteProductionIssue"];

                    // Evaluates as (auto issue off and DoNotCreateGoodsIssue false and not Draft)
                    // or CompleteProductionIssue. CompleteProductionIssue therefore creates the
                    // goods issue even when auto issue is "Y" or Draft is set. With auto issue
                    // "N", Draft set and no complete flag, no goods issue is created here.
                    if (autoIssue != "Y" && !noDc && !Draft || complete)
                    {                            
                        var action = (ICreateGoodsIssueFromPickOrderBasedOnProductionIssue)((conn.PFCompany as IProcessForceCompany).CreatePFAction(ActionType.CreateGoodsIssueBasedOnProductionIssue));
                        // The memo names the MorDocNum of the first posted line with a positive
                        // MorDocEntry, followed by the header remarks, with surrounding whitespace
                        // trimmed.
                        int morEntry = value.Childs[0].Properties.FirstOrDefault(x => x.GetValue<int>("MorDocEntry") > 0).GetValue<int>("MorDocNum");
                        string remarks = (base.Translator.Translate("Based on Manufacturing Order ") + " " + morEntry + " " + value.Header.GetValue<string>("Remarks")).Trim();

                        action.DocDate = DateTime.Today;
                        action.DocumentMemo = remarks;
                        action.GeExitSeries = Int32.Parse(((dynamic)value.Header["Series"]).ToString());
                        action.JurnalEntrySeries = Int32.Parse(((dynamic)value.Header["JESeries"]).ToString());
                        action.JurnalMemo = remarks;
                        // docEntry must be numeric here, since Int32.Parse throws otherwise and
                        // the catch below rolls back.
                        action.PickOrderID = Int32.Parse(docEntry);
                        action.TaxDate = DateTime.Today;

                        // The action's success flag becomes the outcome, and its output becomes
                        // the result reported to the client.
                        isSapOk = action.DoAction(out result);
                    }
                    else
                    {
                        // When no goods issue is created here, result takes the DocEntry of the
                        // last document reference the order reports, and stays 0 when there are
                        // none.
                        var newDocumentReferences = pick.GetCreatedDocumentReferences();
                        foreach (var doc in newDocumentReferences)
                            result = doc.DocEntry;
                    }

                    //Storage Unit                    
                    var suManager = new SUManager(base.Connection);
                    // Deltas from saved and closed storage units are gathered here and recorded in
                    // the inventory register once a document exists.
                    var irManager = new IRManager(base.Connection);
                    var deltasToUpdate = new List<SimpleBusinessItem>();
                    foreach (var lp in value.LicensePlates)
                    {
                        // Plates whose SUAction is "3" are saved through SaveSU. Every other plate
                        // is set to status "PR", and an Issue activity tied to this pick order
                        // (base type 15) is pushed for it.
                        if (lp.Header.Count(x => x.Name == "SUAction") > 0 && ((BusinessItem)lp)["SUAction"].ToString() == "3")
                            deltasToUpdate.AddRange(suManager.SaveSU(lp, false, false, false, null, false, true, null));
                        else
                        {
                            var suCode = lp.GetValue<string>("SUCode", null);
                            suManager.UpdateSUStatus(suCode, "PR");
                            IStorageUnitActionTypeService storageUnitActionTypeService = StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(conn);
                            IActivityValidator<PickAndPackDelta> diValidator = new NewSUPickAndPackDeltaValidator();
                            IActivityPushService<PickAndPackDelta> pickAndPackActivityPushService = new PickAndPackActivityPushService(diValidator, storageUnitActionTypeService);
                            IPickAndPackDocumentsTools pickAndPackDocumentsTools = new DocumentsTools();
                            ICodeGenerator irgCodeGenerator = IRManager.GetIRCodegenerator();
                            var options = new AddItemToSUOptions()
                            {
                                IRGCodeGenerator = irgCodeGenerator,
                                Translator = base.Translator,
                                Code = (string)((BusinessItem)lp)["Code"],
                                DocumentsTools = pickAndPackDocumentsTools,
                                AllowPickListWithEmptyBinLocation = false
                            };

                            // The issue delta carries only the storage unit, its bin and
                            // warehouse, and the pick order as base document; item fields are
                            // empty and quantities are 0.
                            var deltaToAdd = new PickAndPackDelta()
                            {
                                ActionType = SuActionType.Issue,
                                SUCode = suCode,
                                PickAndPackEntry = 0,
                                PickAndPackLineNum = 0,
                                BaseDocLineNum = 0,
                                BaseDocEntry = int.Parse(docEntry.ToString()),
                                BaseDocumentType = 15,
                                DeltaQuantity = 0,
                                DeltaQuantityBaseUnit = 0,
                                ItemCode = "",
                                Pkl2LinNum = 0,
                                MngMethod = "",
                                BinAbs = lp.GetValue<int>("BinAbs", 0),
                                WhsCode = lp.GetValue<string>("WhsCode", null),
                                UoMCode = "",
                                NumPerMsr = 1,
                                BatchNumber = "",
                                SerialNumber = "",
                                SysNumber = 0,
                                WMSLineNum = 0,
                                RelQtty = 0,
                                UseSalesUoMFromBaseDocument = false
                            };

                            pickAndPackActivityPushService.Push(deltaToAdd, base.Connection, options);
                        }
                    }

                    // After a successful update, catch weight documents run. When result parses to
                    // a positive integer, each issue action on this pick order whose storage unit
                    // is still "PR" is closed and marked Done. All collected deltas are then
                    // registered against that document. A result that fails to parse counts as 0
                    // and skips this step.
                    if (updateResponse == 0)
                    {
                        int plannedRes;
                        Int32.TryParse(result.ToString(), out plannedRes);
                        CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "CT_PF_PickOrder").Execute();
                        if (plannedRes > 0)
                        {
                            var repo = new StorageUnitActionTypeRepository();
                            var issues = repo.GetByBaseDocEntry(int.Parse(docEntry.ToString()), 15, conn.Token);
                            foreach (var issue in issues.Where(fltr => fltr.SUCode != null).ToList())
                            {
                                var lp = suManager.GetSU(issue.SUCode, true, false);
                                if (lp != null && lp.GetValue<string>("Status", null).EqualsICIC("PR"))
                                {
                                    deltasToUpdate.AddRange(suManager.CloseSU(lp, true));
                                    issue.ActionStatus = StorageUnitActionStatus.Done;
                                    repo.Update(issue, conn.Token);
                                }
                            }

                            irManager.SaveInventoryRegister(deltasToUpdate, int.Parse(result.ToString()), 15, true, "", "");
                        }
                        // The outcome also requires the last error code of the company
                        // connection to be 0.
                        isSapOk = isSapOk && conn.Company.GetLastErrorCode() == 0;
                    }
                    else
                        isSapOk = false;

                    // Failure rolls back and returns 500 with the company's last error
                    // description; leaving the lock block releases the lock.
                    if (!isSapOk)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        _log.Error("Error when saving production issue. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent(conn.Company.GetLastErrorDescription());
                        return response;
                    }
                    else
                    {
                        // After commit with auto issue on, each line's picked quantity moves to
                        // issued. For example, issued 2, open 10 and picked 3 become issued 5,
                        // open 7, with DisplayQty "0/7". Sub lines, bin allocations and license
                        // plates are cleared.
                        conn.EndTransaction(BoWfTransOpt.wf_Commit);
                        if (autoIssue == "Y")
                        {
                            foreach (var sbc in itemsList)
                            {
                                sbc["IssueQty"] += sbc["PickedQty"];
                                sbc["OpenQuantity"] -= sbc["PickedQty"];
                                sbc["Quantity"] = 0;
                                sbc["PickedQty"] = 0;
                                ((List<SubBusinessItemContainer>)sbc.SubLines).Clear();
                                ((List<SubBusinessItemContainer>)sbc.BinAllocations).Clear();
                                sbc.Properties["Picked"] = string.Format("{0} {1}", Translator.Translate("Picked:"), 0);
                                sbc.Properties["Issued"] = string.Format("{0} {1}", Translator.Translate("Issued:"), sbc["IssueQty"]);
                                sbc.Properties["DisplayQty"] = string.Format("{0}/{1}", sbc["Quantity"], sbc["OpenQuantity"]);
                            }
                            value.LicensePlates.Clear();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception rolls back an open transaction and is rethrown with the same
                    // message, keeping the original as the inner exception.
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw new Exception(ex.Message, ex);
                }
            }

            // A nonzero result reports the created document's entry; otherwise only the order
            // update is reported.
            if (result.ToString() != "0")
                response.Content = new StringContent(string.Format(base.Translator.Translate("Production issue {0} successfully created"), result.ToString()));
            else
                response.Content = new StringContent(base.Translator.Translate("Pick Order successfuly updated"));

            return response;
        }
    }
}
