using CylaLia.Base.Managers;
#region Prerequisites

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.SU;
using Force.DeepCloner;
using OpenNETCF.IoC;
using Newtonsoft.Json;
using NLog;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Net.Http.Formatting;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem;
#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {

        internal static HttpResponseMessage HandleAdOrRemoveExistingSU(ISUTransaction transaction, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader)
        {
            HttpResponseMessage httpResponse = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            // GetCachedBO take parent BusinesItem to Cache (if there is no such. it takes it from DB) and returns from cache instance of Parent so we can add or remove there SU

            IBOCacheService cachedService = RootWorkItem.Services.Get<IBOCacheService>();
            // From here on the cached instance is changed, and the same instance is written back
            // with UpdateBO.
            transaction.ParentTransactionBI = cachedService.GetCachedBO(transaction.ParentTransactionBI);

            // Parent of transaction it is document from which we used to add SU (or remove it)
            BusinessItem.BusinessItem parent = transaction.ParentTransactionBI;

            // get SU to add or remove (suToAdd is SU, that transaction concerns)
            LicensePlate suToAdd = transaction.LicensePlates.FirstOrDefault();

            //check if suToAdd exists in parent so we can remove it (if we change qtys or duplicate it)
            LicensePlate suToRemove = parent.LicensePlates.FirstOrDefault(su => su["Code"].Equals((suToAdd as BusinessItem.BusinessItem)["Code"], StringComparison.InvariantCultureIgnoreCase));

            // binEnabled is true when the SU has a positive BinAbs. Only then are bin allocations
            // written for moved quantities.
            bool binEnabled = (suToAdd as BusinessItem.BusinessItem)["BinAbs"] > 0;
            int binAbs = (suToAdd as BusinessItem.BusinessItem).GetValue<int>("BinAbs");
            string cardCode = (suToAdd as BusinessItem.BusinessItem).GetValue<string>("CardCode");

            // tempBI wraps only suToAdd, so the helper iterations reach this SU and its nested
            // plates but none of the parent's other SUs.
            BusinessItem.BusinessItem tempBI = new BusinessItem.BusinessItem();
            tempBI.LicensePlates.Add(suToAdd);

            List<LicensePlate> items = null;
            DocumentsTools.IterateActionOverItemsLicencePlates(tempBI, items, (kk) => (kk as BusinessItem.BusinessItem).Childs.Any(z => z.Properties.Any(p => p.Properties.Exists(pr => pr.Name.EqualsICIC("SelectedQty")) && p.GetValue<float>("SelectedQty") != 0))).ToList();

            bool SUFullyPicked = true;

            //precompute data in one enumeration
            DocumentsTools.IterateActionOverItemsLicencePlates(tempBI, items, (stu) =>
             {
                 // copy cardcode to SU below
                 (stu as BusinessItem.BusinessItem)["CardCode"] = cardCode;

                 stu.Childs[0].Properties.ForEach(item =>
                 {

                     bool haveSubLines = item.SubLines.Count > 0;
                     // We remove out sublines from SU and quantities will be set to 0 because we want to have lines with 0 selected qty in picking as in every case(Delivery / Transfer / Return) use lines with 0 qty to remove it if they were moved to SU
                     if (haveSubLines)
                     {
                         item.SubLines.ForEach(subl =>
                                               {
                                                   // Clearing OutFromSU resets which sublines count as
                                                   // already moved out of the SU before they are marked
                                                   // again below.
                                                   var outFromSU = subl.Properties.Where(z => z.Name.EqualsICIC("OutFromSU")).FirstOrDefault();
                                                   if (outFromSU != null) subl.Properties.Remove(outFromSU);
                                               });
                     }


                     // Lines without SelectedQty get 0 on the line and its sublines, so they stay
                     // in picking as zero lines and can later be removed.
                     if (!item.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                     {
                         item.Properties["SelectedQty"] = 0;

                         if (haveSubLines) item.SubLines.ForEach(subl => subl.Properties["SelectedQty"] = 0);
                     }

                     // this check is for PNP
                     if (item.Properties["Quantity"] != item.Properties["SelectedQty"]) SUFullyPicked = false;
                 });
                 // The lambda returns false so that no plate is collected and it runs only for its
                 // side effects. ToList forces the iteration to run.
                 return false;
             }).ToList();

            // we set SUFullyPickedToSU to know if we need to switch Pick and Pack column for transfer
            (suToAdd as BusinessItem.BusinessItem)["SUFullyPicked"] = SUFullyPicked;
            double countSelectedQty = DocumentsTools.LicencePlateCountSelected(suToAdd);
            // Adding an SU needs at least one selected quantity, while a delete goes ahead with
            // zero selected.
            if (countSelectedQty == 0 && !transaction.IsDelete)
            {
                httpResponse = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                httpResponse.Content = new StringContent("Must select at least one item");
            }
            else
            {
                // remove existing suToAdd, cause we also add it in savesu_consolidated as suToAdd variable
                if (suToRemove != null) parent.LicensePlates.Remove(suToRemove);

                SubBusinessItem child = null;
                // Later steps read and write Childs[0], so the parent must have at least one
                // child.
                if (parent.Childs.Count == 0) parent.Childs.Add(new SubBusinessItem());
                child = parent.Childs[0];

                SUTools supply = new SUTools();
                supply.Connection = conn;

                // remove unpicked items
                DocumentsTools.RemoveSublinesOutedFromSU(parent, DocumentsTools.GetSUsWithAllSubSU(tempBI));

                // Add missing itemcodes (first from SU then more from BOMs)
                var itemCodesAdded = DocumentsTools.AddMissingItemsFromSU(conn, parent, suToAdd, child, false);

                // Based on added lines create reference to WMSLineNum in SU or MSU and to set pick and pack column = SU or MSU (matrix UoM)
                DocumentsTools.ChangeUoMsToExisting(conn, parent, suToAdd);

                // Add SU
                BusinessItemTools.AddSUToParent(parent, suToAdd as BusinessItem.BusinessItem, false);

                // Add picked quantities to LicencePlate - get Lines from SU
                DocumentsTools.IterateActionOverItemsLicencePlates(tempBI, items, (stu) =>
                {
                    // We take item lines (IT) that are not assigned to a new SU
                    var childList = (stu as BusinessItem.BusinessItem).Childs[0].Properties.Where(lpl => lpl.Properties.GetValue<string>("ItemType").EqualsICIC("IT") && lpl.Properties.Exists(k => k.Name.EqualsICIC("NewSuParent")) && lpl.Properties.GetValue<string>("NewSuParent").EqualsICIC("None")).ToList();
                    var masterSUCode = (stu as BusinessItem.BusinessItem)["SUCode"];
                    childList.ForEach(suLine =>
                    {
                        // check if we have that item already in document
                        var item = parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(suLine.GetValue<string>("ItemCode")) && z.GetValue<string>("UoM").EqualsICIC(suLine.GetValue<string>("UoM"))).FirstOrDefault();
                        // if not, we take empty line with same ItemCode to fill this line with selected qty from LP and not override options like batches etc
                        if (item == null) item = parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(suLine.GetValue<string>("ItemCode"))).FirstOrDefault();
                        if (item != null)
                        {
                            
                            string manageType = item.GetValue<string>("ManageType");
                            double numPerMsr = item.GetValue<double>("NumPerMsr", 1);
                            float addedQuantity = 0;
                            
                            suLine.SubLines.Where(q => q["SelectedQty"] != 0).ToList()
                                .ForEach(subSource =>
                                {
                                    // The subline is cloned so the Quantity, FromSUCode and
                                    // SerialNumber changes land on the document copy and leave the
                                    // SU's own subline untouched.
                                    SubBusinessItemContainer subLine = subSource.DeepClone();
                                    
                                    subLine["Quantity"] = subLine["SelectedQty"];
                                    // Base units come from the line's NumPerMsr, which defaults to
                                    // 1, so selecting 4 in a measure of 6 gives 24.
                                    subLine["QuantityBaseUnits"] = subLine["SelectedQty"] * numPerMsr;
                                    subLine["FromSUCode"] = masterSUCode;
                                    // Marking the source subline OutFromSU lets
                                    // RemoveSublinesOutedFromSU remove these quantities again on
                                    // the next add or remove of the same SU.
                                    subSource["OutFromSU"] = true;
                                    addedQuantity += subLine["Quantity"];


                                    // For serial-managed items, the serial number is taken from
                                    // DistNumber.
                                    if (manageType.EqualsICIC("S") || manageType.EqualsICIC("SN")) subLine["SerialNumber"] = subLine["DistNumber"];
                                    item.SubLines.Add(subLine);

                                    // add added quantities to bins
                                    object lineId = subLine["LineId"];
                                    if (binEnabled)
                                    {
                                        SubBusinessItemContainer binAllocation = new SubBusinessItemContainer();
                                        binAllocation["OutFromSU"] = true;
                                        binAllocation["BinAbsEntry"] = binAbs;
                                        binAllocation["BinCode"] = conn.BinCode(binAbs);
                                        // The bin allocation takes this subline's own quantity,
                                        // so with two sublines of 3 and 2 the bin rows get 3
                                        // and 2.
                                        binAllocation["Quantity"] = subLine["Quantity"];
                                        binAllocation["QuantityBaseUnits"] = subLine["Quantity"] * numPerMsr;
                                        binAllocation["DistNumber"] = subLine["DistNumber"];
                                        binAllocation["LineId"] = lineId;
                                        item.BinAllocations.Add(binAllocation);
                                    }
                                }
                             );
                            // addedQuantity holds the sum of every selected subline for this line,
                            // for example 3 + 2 = 5 added to the existing Quantity, and
                            // QuantityBaseUnits is then recomputed from the new total (5 *
                            // NumPerMsr of 12 gives 60).
                            item["Quantity"] += addedQuantity;
                            item["QuantityBaseUnits"] = item["Quantity"] * numPerMsr;
                            addedQuantity = 0;
                            DocumentsTools.RenumerateLines(item.SubLines);
                            DocumentsTools.RenumerateLines(item.BinAllocations);
                            
                        }
                    });
                    return false;
                }).ToList();


                // Renumerate LineIds and BinAllocation (Usefull when user change SU but SU not export, then we have to renumerate)
                DocumentsTools.ChangeSUWMSLineToDocument(parent, tempBI, items);

                // if SU has document customer selected and users didn't select external use CardCode from SU(Document Customer === Customer) otherwise leave it empty
                if (((BusinessItemBase)suToAdd as BusinessItem.BusinessItem).Header.Count(pr => pr.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)) > 0) {
                    cardCode = (string)((BusinessItem.BusinessItem)suToAdd)["CardCode"];
                }
                else cardCode = string.Empty;
                // Create SU Row

                string suCode = ((suToAdd as BusinessItem.BusinessItem).Header.Exists(k => k.Name.EqualsICIC("SUCode"))) ? (suToAdd as BusinessItem.BusinessItem).GetValue<string>("SUCode") : (suToAdd as BusinessItem.BusinessItem).GetValue<string>("ItemCode");
                string sscc = (string)(suToAdd as BusinessItem.BusinessItem)["SSCC"];

                // The STU row is only created when this SU was not already on the parent, so
                // adding the same SU again replaces its data without a duplicate row.
                if (suToRemove == null)
                {
                    BusinessItemTools.AddLineToBusinessItem(child, suCode, (string.IsNullOrEmpty((string)(suToAdd as BusinessItem.BusinessItem)["SSCC"])) ? suCode : (suToAdd as BusinessItem.BusinessItem)["SSCC"], (suToAdd as BusinessItem.BusinessItem)["WhsCode"], (suToAdd as BusinessItem.BusinessItem)["WhsCode"], cardCode, "1", "STU", "SU", -1, -1, 1, -1, 1, "0", "1");
                }
                else if (transaction.IsDelete)
                {
                    // On delete, the row whose ItemCode equals the SU code is removed from the
                    // document lines.
                    var existingSubBI = parent.Childs[0].Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(suCode)).FirstOrDefault();
                    if (existingSubBI != null) parent.Childs[0].Properties.Remove(existingSubBI);
                }

                // remove existing cusom SUs added to document
                parent.Childs[0].Properties.RemoveAll(k => k.Properties.Exists(w => w.Name.EqualsICIC("ClonedFromSU")) && k.Properties.GetValue<string>("ClonedFromSU").EqualsICIC((suToAdd as BusinessItem.BusinessItem).GetValue<string>("SUCode")));

                ReturnDecomp decompose = CylaLia.WebAPI.Tools.SUDecompose.Manager.GetDecompose(tempBI);

                var childRow = child.Properties.Where(k => k.Properties.Exists(p => p.Name.EqualsICIC("SUCode")) && k.GetValue<string>("SUCode").EqualsICIC(suCode) && k.GetValue<string>("UoM").EqualsICIC("STU")).FirstOrDefault();
                // ItemsOutOfSU is true when decomposition gives no SUs.
                if (childRow != null) childRow["ItemsOutOfSU"] = (decompose.susDecomposed.LicensePlates.Count == 0);

                // having bool ItemsOutFromSU we can use it to remove/add SU sublines after removeSublineOutedFromSU

                var childWithSU = parent.Childs[0].Properties.Where(it => it["ItemCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (childWithSU != null) childWithSU.Properties.RemoveAll(k => k.Name.EqualsICIC("SUOutFromSU"));

                // Sub-SU rows are only created when decomposition gives SUs other than the master
                // one itself.
                if (decompose.susDecomposed.LicensePlates.Count > 0 && decompose.susDecomposed.LicensePlates.Any(k => k["SUCode"] != suCode))
                {
                    decompose.susDecomposed.LicensePlates.ForEach(decomposedPlate =>
                    {
                        var alreadyListed = parent.Childs[0].Properties.Any(k => k.GetValue<string>("ItemCode").EqualsICIC((decomposedPlate as BusinessItem.BusinessItem).GetValue<string>("SUCode")));
                        if (!alreadyListed)
                        {
                            var existingSubBI = parent.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(suCode)).FirstOrDefault();
                            var suClone = childWithSU.DeepClone();
                            suClone["ClonedFromSU"] = suClone["ItemCode"];
                            // The leading spaces in ItemCode and ItemName set the cloned sub-SU
                            // rows apart from the master SU row, and ClonedFromSU links them back
                            // so the RemoveAll above can drop them on the next call.
                            suClone["ItemCode"] = "   " + (decomposedPlate as BusinessItem.BusinessItem)["SUCode"];
                            suClone["ItemName"] = "   " + (decomposedPlate as BusinessItem.BusinessItem)["SSCC"];
                            suClone["FirstLocation"] = string.Empty;
                            // The clone gets a WMSLineNum one above the current highest on the
                            // document, so line numbers stay unique.
                            var number = parent.Childs[0].Properties.Max(k => Convert.ToInt32(k["WMSLineNum"]));
                            suClone["WMSLineNum"] = ++number;

                            // The clone goes directly after the master SU row when one exists,
                            // otherwise at the end of the lines.
                            if (existingSubBI != null)
                            {
                                int i = parent.Childs[0].Properties.IndexOf(existingSubBI);
                                parent.Childs[0].Properties.Insert(i + 1, suClone);
                            }
                            else parent.Childs[0].Properties.Add(suClone);
                        }
                    });
                    childWithSU["SUOutFromSU"] = true;
                }

                //Add custom consolidation - extra properties are taken from SO
                CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(conn, parent);

                foreach (var itemCode in itemCodesAdded)
                {
                    SubBusinessItemContainer subBI = child.Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode) && pp.GetValue<string>("UoM").EqualsICIC(itemCode.Uom)).FirstOrDefault();
                    if (subBI == null) subBI = child.Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode)).FirstOrDefault();
                    if (subBI != null)
                    {
                        var transLPs = parent.LicensePlates;
                        CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(conn, parent);
                        ExtraFieldConfigReader.LoadExtraFieldsValueToLine((TransactionWMS)parent["TransactionWMS"], parent, subBI, conn);
                        // Quantities for each added line are recomputed against all plates now on
                        // the parent, including the SU added above.
                        HelperQty helperQty = new HelperQty(parent, subBI.Properties, conn, itemCode.Itemcode, (int)subBI["WMSLineNum"], transLPs, -1);
                        helperQty.SetQuantityProperty();
                        helperQty.SetQuantityInSU();
                        var baseDocEntry = subBI.GetValue<int>("BaseDocEntry", -1);
                        var baseDocLine = subBI.GetValue<int>("BaseDocLineNum", -1);
                        // The limit applies only to lines copied from a base document, and only
                        // when the StockTransferBlockTransferMoreThanOnRequest setting is on.
                        if (baseDocEntry > 0 && baseDocLine > -1 && customConfigReader.ReadBoolValue("StockTransferBlockTransferMoreThanOnRequest"))
                        {
                            double ordered = subBI.GetValue<double>("Ordered");
                            // leftForPick is ordered minus (picked quantity plus quantity already
                            // in SUs), for example 10 - (8 + 3) = -1. Any negative result blocks
                            // the transfer.
                            double leftForPick = ordered - (subBI.GetValue<double>("Quantity") + (subBI.Properties.Exists(k => k.Name.EqualsICIC("QtyInSU")) ? subBI.GetValue<double>("QtyInSU") : 0));
                            // Comparing as decimal keeps the check from depending on double
                            // rounding right around zero.
                            if ((decimal)leftForPick < decimal.Zero)
                            {
                                httpResponse = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                                httpResponse.Content = new StringContent(string.Format("Cannot pick more than {0}", ordered));
                                // This returns before UpdateBO, so the parent changed above is not
                                // written back to the cache on this path.
                                return httpResponse;
                            }
                        }
                    }
                }
                //Delete master SU from new document
                if (suToAdd != null && transaction.IsDelete) parent.LicensePlates.Remove(suToAdd);

                // vendor number sets based on header information that is why we define cardCode before because it is taken from there
                DocumentsTools.SetTitleInfo(parent);

                // Remove lines from BI
                parent.Childs.RemoveAll(k => k.Id.EqualsICIC("PutAwayItems"));

                // CLIENT - save object in Cache
                cachedService.UpdateBO(transaction.ParentTransactionBI);

                // Return business item without SUs (Machine attributes, BOMs, Remarks) so client can merge it without cache to non whole object
                transaction.ParentTransactionBI = cachedService.ThinnerBO(transaction.ParentTransactionBI);

                httpResponse.Content = new ObjectContent<BusinessItem.BusinessItem>(transaction.ParentTransactionBI, new JsonMediaTypeFormatter());
            }
            return httpResponse;
        }
    }
}
