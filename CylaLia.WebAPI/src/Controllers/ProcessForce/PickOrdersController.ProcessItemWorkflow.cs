/*
 * Handles a PUT that merges one picked item into a pick order held in the request body. The pick
 * order and its picked item travel together, and the picked item's header is checked for stock,
 * catch-weight and required fields. The item is then matched to a pick-order line by WMSLineNum
 * and recorded as sublines (batch, serial or plain) and bin allocations. The line's quantities are
 * rewritten, UDF, checkpoint, timer and label hooks run, and the document is stored in the session
 * under its WorkflowID before Post is called. The updated document is returned as JSON, even when
 * validation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Web.UI.WebControls;
using System.Web.Http.Description;
using System.Data;
using System.Security.Cryptography;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Threading;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Helper;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Process Item Workflow
        /// </summary>
        [HttpPut]
        [Route("api/pickorders/processworkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody]BusinessItemPlaceholder items, string printerName = "")
        {
            // BusinessItems[0] is the pick-order document being built up, and BusinessItems[1] is
            // the item just picked; both must be present or the indexers throw.
            var connection = base.Connection;
            var itemFromPlaceHolder = items.BusinessItems[0];
            var fromItem = items.BusinessItems[1];
            Log.Info(String.Format("start Process item select, docEntry={0}", itemFromPlaceHolder["DocEntry"]));
            string itemCode = fromItem.Header["ItemCode"];
            var type = (string)fromItem.Header["Type"];
            bool isFromBin = fromItem.Header["FromBinEnabled"];
            int binAbs = fromItem.Header["BinAbsEntry"];
            bool isValid = true;
            int index = -1;

            // These header flags are optional: a flag that is missing from the header counts as
            // false, and one that is present takes the header's value.
            dynamic editBatchQty, editSerQty, editNoneQty, fromScan, editQuantity;
            var newProperty = fromItem.Header.Exists(k => k.Name.EqualsICIC("EditBatchQty"));
            if (newProperty)
                editBatchQty = newProperty && fromItem.Header["EditBatchQty"];
            else
                editBatchQty = newProperty;
            newProperty = fromItem.Header.Exists(k => k.Name.EqualsICIC("EditSerQty"));
            if (newProperty)
                editSerQty = newProperty && fromItem.Header["EditSerQty"];
            else
                editSerQty = newProperty;
            newProperty = fromItem.Header.Exists(k => k.Name.EqualsICIC("EditNoneQty"));
            if (newProperty)
                editNoneQty = newProperty && fromItem.Header["EditNoneQty"];
            else
                editNoneQty = newProperty;
            newProperty = fromItem.Header.Exists(k => k.Name.EqualsICIC("FromScan"));
            if (newProperty)
                fromScan = newProperty && fromItem.Header["FromScan"];
            else
                fromScan = newProperty;

            // Manual edits only count when the pick did not come from a scan. For example,
            // FromScan=false with EditBatchQty=true gives editQuantity=true, while FromScan=true
            // always gives false.
            editQuantity = !fromScan && (editBatchQty || editSerQty || editNoneQty);

            // The quantity shown before the user edited it; the edit branch below uses it to
            // compute the change to apply.
            double previousQuantity = fromItem.Header["PreviousQuantity"];

            bool notEnoughStock;
            // For batch and plain items the requested quantity must not exceed StockQuantity. For
            // serials, an empty DistNumber means no serial was chosen and is treated as lacking
            // stock.
            if (type != "SN")
                notEnoughStock = fromItem["Quantity"] > fromItem["StockQuantity"];
            else
                notEnoughStock = string.IsNullOrEmpty(fromItem.Header["DistNumber"]);

            if (notEnoughStock)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
            }
            // A catch-weight item needs a whole-number QuantityCatchWeight; for example, 2.5 is
            // rejected and the message names the item's catch-weight unit of measure.
            if (ItemsExtensions.IsCatchWeightItem(Connection, itemCode) && !CommonTools.Manager.IsInteger(fromItem.Header.GetValue<double>("QuantityCatchWeight")))
            {
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), fromItem["UoMCatchWeight"]));
            }
            else
            {
                // Batches need a positive quantity (or a manual edit) and a batch number. Serials
                // always pass the quantity test. Plain items need a positive quantity or an edit.
                // Bin-managed picks additionally need a bin AbsEntry above zero.
                if (type == "BN")
                {
                    bool hasQuantity = fromItem.Header["Quantity"] > 0;
                    bool hasDistNumber = !string.IsNullOrEmpty(fromItem.Header["DistNumber"]);
                    if (isFromBin)
                    {
                        isValid = (hasQuantity || editQuantity) && hasDistNumber && binAbs > 0;
                    }
                    else
                    {
                        isValid = (hasQuantity || editQuantity) && hasDistNumber;
                    }
                }
                else
                {
                    bool hasQuantity;
                    if (type == "SN")
                        hasQuantity = true;
                    else
                        hasQuantity = fromItem.Header["Quantity"] > 0 || editQuantity;
                    if (isFromBin)
                        isValid = hasQuantity && binAbs > 0;
                    else
                        isValid = hasQuantity;
                }
                // An invalid pick still answers 200 OK, returning the document unchanged so the
                // client can redisplay it without the item being applied.
                if (!isValid)
                {
                    HttpResponseMessage httpResponseMessage1 = new HttpResponseMessage(HttpStatusCode.OK);
                    httpResponseMessage1.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(itemFromPlaceHolder, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return httpResponseMessage1;
                }
                else
                {
                    // The header ItemCode is blanked on the document before the picked item is
                    // merged into its line.
                    itemFromPlaceHolder.Header["ItemCode"] = "";

                    // The target line is the first line of the document's first child whose
                    // WMSLineNum equals the picked item's WMSLineNum; with no match, nothing below
                    // is applied to a line.
                    var itm = itemFromPlaceHolder.Childs[0].Properties.FirstOrDefault(p => (int)p.Properties["WMSLineNum"] == (int)fromItem.Header["WMSLineNum"]);

                    // Return the index of the Item Found in Sub Childs
                    index = itemFromPlaceHolder.Childs[0].Properties
                        .Select((item, i) => new { Item = item, Index = i })
                        .Where(p => (int)p.Item.Properties["WMSLineNum"] == (int)fromItem.Header["WMSLineNum"]).Select(x => x.Index).FirstOrDefault();

                    // All line updates happen only when a matching line exists; otherwise the
                    // document is still saved and posted as is.
                    if (itm != null)
                    {
                        // UDF auto-selection runs on the matched line before required UDFs are
                        // checked, so auto-filled values can satisfy the check.
                        Base.UDF.UDFAutoSelectManager.Manager.Execute(base.Request, connection, itemFromPlaceHolder, Base.UDF.UDFConfigReader.ConfigTransactionType.PickOrder, itm, null, Base.UDF.UDFAutoSelectManager.ConfigShowType.None);

                        HelperUDF.Manager.CheckRequiredUDF(connection, Base.UDF.UDFConfigReader.ConfigTransactionType.PickOrder, itm);
                        // Both running totals start from the line's current quantity; each branch
                        // below adds the picked amount to quantityToChange.
                        double quantityToChangeAvaliable = (double)itm.Properties["Quantity"];
                        bool isLocationEnabled = (bool)fromItem.Header["FromBinEnabled"];

                        CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer m_line = null;

                        var quantityToChange = (double)itm.Properties["Quantity"];


                        // An edit applies only the difference from the previous value. For
                        // example, previous 5 and new 8 give diff 3, so a line quantity of 10
                        // becomes 13 and the matching subline also changes by 3.
                        if (editQuantity)
                        {
                            double newQty = (double)fromItem.Header["Quantity"];
                            double diff = newQty - previousQuantity;
                            quantityToChangeAvaliable += diff;
                            quantityToChange = quantityToChangeAvaliable;

                            // Batch and serial edits locate the subline by distribution number and
                            // bin. Plain items locate it by bin alone, and bin AbsEntries are
                            // first copied onto the sublines when the item is bin-managed.
                            if (editBatchQty || editSerQty)
                            {
                                if (isFromBin)
                                    BusinessItemTools.AddBinAbsToSublines(itm);
                                m_line = BusinessItemTools.GetExistingSubLine(itm, fromItem["DistNumber"], fromItem["BinAbsEntry"]);
                            }
                            else
                            {
                                m_line = BusinessItemTools.GetExistingSubLineNoneItem(itm, fromItem["BinAbsEntry"]);
                            }
                            if (m_line != null)
                            {
                                BusinessItemTools.ModifyExistingSubLineQuantity(m_line, diff, false, 1d, 0d);
                                if (isLocationEnabled)
                                {
                                    BusinessItemTools.ModifyLineBinAllocations(itm, diff, (int)fromItem.Header["BinAbsEntry"], m_line.Properties.GetValue<int>("LineId"));
                                }

                                // A subline reduced to zero is removed, together with its bin
                                // allocation when bins are used, so no empty rows remain on the
                                // line.
                                if(m_line["Quantity"] == 0)
                                {
                                    if (isLocationEnabled)
                                    {
                                        var kvpBin = BusinessItemTools.GetBinFromLine(itm, (int)fromItem.Header["BinAbsEntry"], m_line.Properties.GetValue<int>("LineId"));
                                        itm.BinAllocations.Remove(kvpBin);
                                    }
                                    itm.SubLines.Remove(m_line);
                                }
                            }
                        }

                        else
                        {
                            // Plain items go into a single subline per bin that has no SUCode;
                            // sublines carrying an SUCode belong to storage units and are left
                            // alone.
                            if ((string)fromItem.Header["Type"] == "None")
                            {
                                var quantity = (double)fromItem.Header["Quantity"];
                                quantityToChange += quantity;

                                int lineID = 0;
                                if (!isLocationEnabled)
                                {
                                    // Without bins, the LineId is taken from the first subline
                                    // lacking an SUCode, or -1 if there is none.
                                    lineID = (int)(itm.SubLines.FirstOrDefault(k => !k.Properties.Exists(e => e.Name.EqualsICIC("SUCode")))?.Properties["LineId"] ?? -1);
                                }
                                if (isLocationEnabled)
                                {
                                    // With bins, the code looks for an allocation on the same bin
                                    // whose LineId is not used by an SUCode subline.
                                    var binLine = itm.BinAllocations.FirstOrDefault(b => b["BinAbsEntry"] == fromItem.Header["BinAbsEntry"] && !itm.SubLines.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("SUCode"))).Select(ln => ln.GetValue<int>("LineId")).ToList().Contains(b["LineId"]));
                                    if (binLine == null)
                                    {
                                        binLine = new SubBusinessItemContainer();
                                        binLine["BinAbsEntry"] = fromItem.Header["BinAbsEntry"];
                                        binLine["Quantity"] = quantity;
                                        itm.BinAllocations.Add(binLine);
                                        // A new bin allocation's LineId is its index in
                                        // BinAllocations; for example, with two allocations
                                        // already present, the new one gets LineId 2.
                                        lineID = itm.BinAllocations.Count - 1;
                                        binLine["LineId"] = lineID;
                                    }
                                    else
                                    {
                                        binLine["Quantity"] += quantity;
                                    }
                                    lineID = binLine["LineId"];
                                }
                                m_line = null;

                                // The subline is matched to the bin allocation through the shared
                                // LineId; if none has that id, a new subline is created carrying
                                // the picked quantity.
                                m_line = itm.SubLines.FirstOrDefault(k => k["LineId"] == lineID);

                                if (m_line == null)
                                {
                                    m_line = new SubBusinessItemContainer();
                                    m_line["DistNumber"] = fromItem["ItemCode"];
                                    m_line["Quantity"] = quantity;
                                    m_line["BinAbsEntry"] = fromItem.Header["BinAbsEntry"];
                                    m_line["QuantityCatchWeight"] = (double)fromItem["QuantityCatchWeight"];
                                    m_line["LineId"] = lineID;
                                    itm.SubLines.Add(m_line);
                                }
                                else
                                {
                                    m_line["Quantity"] += quantity;
                                }
                                // This is called with a zero difference after the quantity has
                                // already been set directly on the subline.
                                BusinessItemTools.ModifyExistingSubLineQuantity(m_line, 0, false, 1d, 0d);
                            }
                            else
                            {
                                // Batch picks add to an existing subline for the same batch that
                                // has no SUCode. With bins, that subline must also be tied to an
                                // allocation on the same bin.
                                if (fromItem.Header["Type"] == "BN")
                                {
                                    var quantity = (double)fromItem.Header["Quantity"];
                                    quantityToChange += quantity;
                                    m_line = null;
                                    string batch = fromItem.Header["DistNumber"];
                                    int lineID = -1;
                                    if (!isLocationEnabled)
                                    {
                                        m_line = itm.SubLines.FirstOrDefault(b => b["DistNumber"] == batch && string.IsNullOrEmpty(b.GetValue<string>("SUCode", "")));
                                    }
                                    else
                                    {
                                        var existingBinsW = itm.BinAllocations.Where(k => k["BinAbsEntry"] == binAbs).ToList().Select(w => w.GetValue<int>("LineId")).ToList();
                                        m_line = itm.SubLines.FirstOrDefault(b => b["DistNumber"] == batch && existingBinsW.Contains((int)b["LineId"]) && string.IsNullOrEmpty(b.GetValue<string>("SUCode", "")));
                                    }

                                    var catchWeightFlag = ItemsExtensions.IsCatchWeightItem(connection, itemCode);

                                    // Catch-weight items always get a new subline, even when the
                                    // batch already has one, so each pick keeps its own
                                    // catch-weight value.
                                    if (m_line != null && !catchWeightFlag)
                                    {
                                        // The stored quantity is reparsed from its string form
                                        // before the picked quantity is added to it.
                                        m_line["Quantity"] = CylaLia.WebAPI.Model.NumberParser.ParseToDouble(m_line["Quantity"].ToString()) + quantity;
                                        lineID = m_line["LineId"];

                                        BusinessItemTools.ModifyExistingSubLineQuantity(m_line, 0, false, 1d, 0d);
                                    }
                                    else
                                    {
                                        var kvp = new SubBusinessItemContainer();
                                        kvp["DistNumber"] = batch;
                                        kvp["Quantity"] = quantity;
                                        kvp["QuantityCatchWeight"] = (double)fromItem["QuantityCatchWeight"];
                                        // A new subline's LineId is one above the highest LineId
                                        // in SubLines. It is also the key for its bin allocation below.
                                        lineID = itm.SubLines.Select(s => s.GetValue<int>("LineId")).DefaultIfEmpty(-1).Max() + 1;
                                        itm.SubLines.Add(kvp);
                                        kvp["LineId"] = lineID;
                                    }

                                    // The bin allocation is found by bin and LineId. A new one
                                    // records both the source bin and ToBinAbs with BinAction
                                    // "both", and an existing one grows by the picked quantity.
                                    if (isLocationEnabled)
                                    {
                                        var boxn = BusinessItemTools.GetBinFromLine(itm, binAbs, lineID);
                                        if (boxn == null)
                                        {
                                            boxn = new SubBusinessItemContainer();
                                            boxn["BinAbsEntry"] = binAbs;
                                            boxn["ToBinAbsEntry"] = fromItem.Header["ToBinAbs"];
                                            boxn["Quantity"] = quantity;
                                            boxn["BinAction"] = "both";
                                            boxn["LineId"] = lineID;
                                            itm.BinAllocations.Add(boxn);
                                        }
                                        else
                                        {
                                            boxn["Quantity"] += quantity;
                                        }
                                    }

                                }
                                else
                                {
                                    if (fromItem.Header["Type"] == "SN")
                                    {
                                        // DistNumber may hold several serials separated by
                                        // semicolons; for example, "A;B" adds two sublines and
                                        // raises the line total by 2.
                                        if (string.IsNullOrEmpty(fromItem.Header["DistNumber"])) return ResponseTools.GetErrorResponse(Translator.Translate("No Serial Number selected"));
                                        var distNumbers = ((string)fromItem.Header["DistNumber"]).Split(';');

                                        var snabs = (int)fromItem.Header["SnAbs"];
                                        foreach (var sn in distNumbers)
                                        {
                                            quantityToChange++;
                                            SubBusinessItemContainer m_line1 = new SubBusinessItemContainer();
                                            m_line1["SerialNumber"] = sn;
                                            m_line1["DistNumber"] = sn;
                                            m_line1["SnAbs"] = snabs;
                                            m_line1["Quantity"] = (double)1;
                                            // The serial's SysNumber is read from OSRN by
                                            // distribution number and item code; single quotes in
                                            // the serial are doubled before it is placed in the
                                            // SQL text.
                                            m_line1["SnSysNum"] = connection.ExecuteScalar<int>(string.Format("SELECT \"SysNumber\" FROM \"OSRN\" WHERE \"DistNumber\" = '{0}' AND \"ItemCode\" = @p0", sn.Replace("'", "''")), CylaLia.Connection.WMSConnection.Args(itemCode));
                                            // The LineId is one above the highest LineId in
                                            // SubLines, and the bin row uses the same id.
                                            int snLineId = itm.SubLines.Select(s => s.GetValue<int>("LineId")).DefaultIfEmpty(-1).Max() + 1;
                                            itm.SubLines.Add(m_line1);
                                            m_line1["LineId"] = snLineId;
                                            // Each serial gets its own bin allocation of quantity
                                            // 1 on the picked bin, sharing the subline's LineId.
                                            if (isLocationEnabled)
                                            {
                                                CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer mm = new SubBusinessItemContainer();
                                                mm["BinAbsEntry"] = fromItem.Header["BinAbsEntry"];
                                                mm["Quantity"] = (double)1;
                                                mm["LineId"] = snLineId;
                                                itm.BinAllocations.Add(mm);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // When PFBlockIssueMoreThanOnOrder is on, the new line total may not
                        // exceed OpenQuantity; for example, open 10 and total 12 is rejected.
                        // Decimal conversion keeps the comparison free of binary rounding.
                        if (base.CustomConfiguration.ReadBoolValue("PFBlockIssueMoreThanOnOrder"))
                        {
                            double orderOpen = itm.GetValue<double>("OpenQuantity");
                            if (Convert.ToDecimal(quantityToChange) > Convert.ToDecimal(orderOpen))
                                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), orderOpen));
                        }
                        // The line is marked Deleted only when it had a nonzero quantity and the
                        // new total is zero.
                        itm.Properties["Deleted"] = itm.Properties["Quantity"] != 0 && quantityToChange == 0;
                        // Quantity and PickedQty both take the new total, and Picked holds the
                        // translated label shown to the user, for example "Picked: 13".
                        itm.Properties["Quantity"] = quantityToChange;
                        itm.Properties["PickedQty"] = quantityToChange;
                        itm.Properties["Picked"] = string.Format("{0} {1}", Translator.Translate("Picked:"), quantityToChange);
                        itm.Properties["WhsCode"] = fromItem.Header["WhsCode"];

                        // Checkpoint validation runs after the line has been updated, so it sees
                        // the new quantities and sublines.
                        Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, CylaLia.Tools.Documents.TransactionWMS.PickOrder, Base.CheckPointValidation.CheckPointValidationManager.Manager.GetCheckPointPickedType((string)fromItem.Header["Type"]), itemFromPlaceHolder, fromItem, itm, itm.UserFields);

                        // Two timers are fed: the picked-time checkpoint is stamped with the
                        // current time, and the total process time uses the client-sent
                        // TimeStampCheckPoint.
                        Base.PopUpOptions.Timer.PopUpTimerManager.Manager.PreparingDataToUseTimer(base.Connection, itemFromPlaceHolder, fromItem, null, CylaLia.Tools.Documents.TransactionWMS.PickOrder, Base.PopUpOptions.Timer.CheckPointTimerEnum.CheckPointPickedTime, DateTime.Now);
                        Base.PopUpOptions.Timer.PopUpTimerManager.Manager.PreparingDataToUseTimer(base.Connection, itemFromPlaceHolder, fromItem, null, CylaLia.Tools.Documents.TransactionWMS.PickOrder, Base.PopUpOptions.Timer.CheckPointTimerEnum.TotalProcessTime, fromItem["TimeStampCheckPoint"]);

                        // A catch-weight label is printed on the given printer using the picked
                        // quantity, its catch weight and its distribution number.
                        Base.CatchWeight.CatchWeightManager.Manager.PrintingCatchWeightLabel(connection, "CT_PF_PICKORDER_CatchWeight", printerName, itemCode, fromItem["Quantity"], fromItem["QuantityCatchWeight"], fromItem["DistNumber"]);
                        var helperQuantity = new HelperQty(itemFromPlaceHolder, itm.Properties, base.Connection, itm["ItemCode"], fromItem.Header["WMSLineNum"]);
                        helperQuantity.SetQuantityProperty();
                    }

                    // Tells the client which line was scanned; FirstOrDefault already gives 0 when
                    // no line matched.
                    itemFromPlaceHolder["ScannedLineNumber"] = index >= 0 ? index : 0;


                    // The updated document is stored in the session under its WorkflowID before
                    // Post runs.
                    base.Session.Set(itemFromPlaceHolder.WorkflowID, itemFromPlaceHolder);

                    Post(itemFromPlaceHolder, "", printerName, true, true);

                    HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    // The response is serialized with the document's runtime type, so members of a
                    // derived type are included in the JSON.
                    httpResponseMessage.Content = new ObjectContent(itemFromPlaceHolder.GetType(), itemFromPlaceHolder, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return httpResponseMessage;
                }
            }
        }
    }
}
