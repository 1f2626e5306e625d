/*
 * Applies a pick-and-pack submission to an existing pick list and, for lines that are not plain
 * inventory lines, to the pick list's base document. The first business item is validated at the
 * before-commit checkpoint. Its pick list is then loaded by DocEntry, and its lines are split by
 * Type inside a lock and a company transaction. Lines with Type "None" update the pick list
 * directly. All other lines, after catch weight rescaling, update the base document chosen by
 * BaseDocumentType and then the pick list. Any failed update or exception returns 500 and rolls
 * back, while success commits, starts background printing and returns 201.
 */
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.Documents;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.DocumentsTools.PickAndPack;

namespace CylaLia.WebAPI.Controllers
{
    using BaseLayer.DI;
    using Base;
    using Connection;
    using Model.BusinessItem;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;

    using Tools;

    using Base.Extensions.Warehouse;
    using static Tools.Extensions.ItemsExtensions;
    using System.Threading.Tasks;
    using static BaseLayer.DI.BoObjectTypes;

    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        public HttpResponseMessage Post([FromBody] BusinessItemPlaceholder items, string printerName = "")
        {
            WMSConnection conn = Request.GetWMSConnection();

            // Only the first business item is used; an empty list throws here, before the try
            // block, so it is not turned into the 500 response below.
            var businessItem = items.BusinessItems[0];



            // DocEntry is the pick list key used for loading, reloading and printing; a
            // non-numeric value throws outside the try block.
            var pickAbs = int.Parse(businessItem["DocEntry"]);
            // Validation runs before any transaction is opened, so nothing has been written yet
            // when it is evaluated.
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.Pick, CheckPointTypeEnum.BeforeTransactionCommit, businessItem,
                null, null, businessItem.UserFields);

            // The pick list is created before the try block so that the finally block can always
            // dispose of it.
            PickLists pickList = base.Connection.Company.GetBusinessObject(BoObjectTypes.oPickLists);
            pickList.GetByKey(pickAbs);
            var pickListLines = pickList.Lines;
            try
            {
                lock (LockObject(Request))
                {
                    // From here the transaction either reaches the commit at the end of the lock
                    // or is rolled back in the finally block.
                    base.Connection.StartTransaction();

                    var inventoryLines = new SubBusinessItemContainers();
                    // Lines whose Type is "None" go straight onto the pick list. Any other Type
                    // also updates the base document. The line of a unit (ItemType "SU", no Type)
                    // is no pick list line and is left out, as the pick-and-pack push leaves it out.
                    var pickLines = businessItem.Childs[0].Properties.Where(k => !"SU".Equals(k.GetValue<string>("ItemType"), StringComparison.InvariantCultureIgnoreCase));
                    // The comparison with "None" is ordinal and case-sensitive, so any other
                    // spelling sends the line down the base-document path.
                    inventoryLines.AddRange(pickLines.Where(prp => prp.Properties.GetValue<string>("Type").Equals("None")).ToList());

                    var nonInventoryLines = new SubBusinessItemContainers();
                    nonInventoryLines.AddRange(pickLines.Where(prp => !prp.Properties.GetValue<string>("Type").Equals("None")).ToList());
                    if(inventoryLines.Count > 0)
                    {
                        // Inventory lines go into the pick list first, and a failing Update
                        // returns 500 before any base document is touched.
                        Manager.UpdatePickList(conn, pickListLines, inventoryLines);
                        int res = pickList.Update();
                        if (res != 0)
                        {
                            var msg = base.Connection.Company.GetLastErrorDescription();
                            this.Log.Error(msg);
                            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            response.Content = new StringContent(msg);
                            return response;
                        }

                        if (nonInventoryLines.Count > 0)
                        {
                            // Reloading after the first Update makes the Lines collection reflect
                            // the stored pick list before the second pass.
                            pickList.GetByKey(pickAbs);
                            pickListLines = pickList.Lines;
                        }
                    }

                    if (nonInventoryLines.Count > 0)
                    {
                        var nonInventoryLinesPicklist = new SubBusinessItemContainers();
                        foreach (var line in nonInventoryLines)
                        {
                            string itemcode = line["ItemCode"];
                            double numPerMsr = line["NumPerMsr"];
                            // A catch weight line is rebuilt from a clone with empty sub lines and
                            // bins, so its quantities can be multiplied by NumPerMsr. Sub lines
                            // with the same DistNumber and bin are merged.
                            var isCWItem = conn.IsCatchWeightItem(itemcode);
                            if (isCWItem)
                            {
                                var tmpInvLine = (SubBusinessItemContainer)line.Clone();
                                tmpInvLine.SubLines.Clear();
                                tmpInvLine.BinAllocations.Clear();


                                foreach (var bl in line.SubLines)
                                {
                                    // Zero-quantity sub lines produce neither a sub line nor a bin
                                    // allocation.
                                    if (bl["Quantity"] == 0)
                                        continue;

                                    if (conn.BinEnabled(line.GetValue<string>("WhsCode")))
                                    {
                                        // Without a BinAbs the value −1 is used, the same key the
                                        // non-bin branch passes.
                                        var whsAbs = BusinessItemExtensions.GetValue<int>(bl, "BinAbs", -1);

                                        SubBusinessItemContainer ExistingLine = BusinessItemTools.GetExistingSubLine(tmpInvLine, bl["DistNumber"], whsAbs);

                                        if (ExistingLine == null)
                                        {
                                            var tmpsubline = (SubBusinessItemContainer)bl.Clone();
                                            tmpsubline["Quantity"] *= numPerMsr;
                                            tmpInvLine.SubLines.Add(tmpsubline);
                                            // LineId is renumbered to the index in the new
                                            // SubLines, and the bin allocation copies it to stay
                                            // linked. The source bin is still looked up by the
                                            // original LineId of bl.
                                            tmpsubline["LineId"] = tmpInvLine.SubLines.Count - 1;
                                            var tmpBin = (SubBusinessItemContainer)BusinessItemTools.GetBinFromLine(line, whsAbs, BusinessItemExtensions.GetValue<int>(bl, "LineId", -1)).Clone();
                                            tmpBin["LineId"] = tmpsubline["LineId"];
                                            tmpBin["Quantity"] *= numPerMsr;
                                            tmpInvLine.BinAllocations.Add(tmpBin);
                                        }
                                        else
                                        {
                                            // For example, two sub lines of batch B1 in the same
                                            // bin with quantities 2 and 3 and NumPerMsr 0.5 become
                                            // one sub line of 1 + 1.5 = 2.5. Its bin allocation
                                            // also ends at 2.5.
                                            ExistingLine["Quantity"] += bl["Quantity"] * numPerMsr;
                                            // The bin is found by the renumbered LineId of the
                                            // merged line, not by the LineId of bl.
                                            var bin = BusinessItemTools.GetBinFromLine(tmpInvLine, whsAbs, BusinessItemExtensions.GetValue<int>(ExistingLine, "LineId", -1));
                                            bin["Quantity"] += bl["Quantity"] * numPerMsr;
                                        }
                                    }
                                    else
                                    {
                                        // In a warehouse without bins, sub lines are matched on
                                        // DistNumber alone and no bin allocations are built.
                                        SubBusinessItemContainer ExistingLine = BusinessItemTools.GetExistingSubLine(tmpInvLine, bl["DistNumber"], -1);

                                        if (ExistingLine == null)
                                        {
                                            var tmpsubline = (SubBusinessItemContainer)bl.Clone();
                                            tmpsubline["Quantity"] *= numPerMsr;
                                            tmpInvLine.SubLines.Add(tmpsubline);
                                        }
                                        else
                                        {
                                            ExistingLine["Quantity"] += bl["Quantity"] * numPerMsr;

                                        }
                                    }
                                }

                                nonInventoryLinesPicklist.Add(tmpInvLine);
                            }
                            else
                            {
                                // Non catch weight lines pass through unchanged, with quantities
                                // not multiplied by NumPerMsr.
                                nonInventoryLinesPicklist.Add(line);
                            }
                        }

                        nonInventoryLines = nonInventoryLinesPicklist;


                        // The pick list is reloaded so that its Lines are current when the
                        // converted lines are applied after the base document update.
                        pickList.GetByKey(pickAbs);
                        pickListLines = pickList.Lines;


                        // A BaseDocumentType not listed here updates no base document, but the
                        // pick list is still updated below.
                        switch ((BoObjectTypes)businessItem.Header["BaseDocumentType"])
                        {
                            case BoObjectTypes.oInventoryTransferRequest:
                                Manager.UpdateBaseStockTransferDocument(conn, nonInventoryLines);
                                break;
                            case BoObjectTypes.oInvoices:
                            case BoObjectTypes.oOrders:
                                Manager.UpdateBaseDocument(conn, nonInventoryLines);
                                break;
                            case BoObjectTypes.oProductionOrders:
                                Manager.UpdateBaseProductionOrder(conn, nonInventoryLines);
                                break;
                        }

                        Manager.UpdatePickList(conn, pickListLines, nonInventoryLines);
                        int res = pickList.Update();
                        if (res == 0)
                        {
                            // The catch weight document runs only after a successful pick list
                            // update and is built from the original business item. Its result is
                            // read through GetLastErrorCode, so an error there also leads to the
                            // 500 response and rollback.
                            CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, businessItem, "156").Execute();
                            res = conn.Company.GetLastErrorCode();
                        }

                        if (res != 0)
                        {
                            var msg = base.Connection.Company.GetLastErrorDescription();
                            this.Log.Error(msg);
                            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            response.Content = new StringContent(msg);
                            return response;
                        }
                    }

                    // Commit is reached only when every update in both passes has returned zero.
                    base.Connection.EndTransaction(BoWfTransOpt.wf_Commit);
                }
            }
            catch (Exception exc)
            {
                // Exceptions from inside the lock, including those from the base document updates,
                // become a 500 carrying the exception message.
                this.Log.Error(exc, exc.Message);
                var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(exc.Message);
                return response;
            }

            finally
            {
                // The early 500 returns leave the transaction open, so this rollback is what
                // undoes any pick list or base document changes made before them.
                if (this.Connection.InTransaction)
                    this.Connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                ((IDisposable)pickList).Dispose();
            }

            // Printing starts only after the commit and outside the lock. Because the task is not
            // awaited, a print failure is only logged and never changes the response.
            Task.Run(() =>
            {
                try
                {
                    Printer p = new Printer("PickAndPack", conn, printerName);
                    p.PrintAfterAddDoc(pickAbs, "", 1, true);
                }
                catch (Exception exc)
                {
                    this.Log.Error(exc, exc.Message);
                }

            });



            // Success returns 201 Created with a translated message containing the pick list key.
            var okResponse = new HttpResponseMessage(HttpStatusCode.Created);

            okResponse.Content = new StringContent(string.Format(this.Translator.Translate("Pick List {0} was successfuly update"), pickAbs));

            return okResponse;
        }
    }
}
