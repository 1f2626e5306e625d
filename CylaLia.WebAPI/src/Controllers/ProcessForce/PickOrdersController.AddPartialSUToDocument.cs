/*
 * Puts an SU onto a pick order, either fully or with only some of its quantities, and returns the
 * updated order. The request carries the pick order as its first business item and an SU display,
 * with the chosen quantities, as its second. The SU is taken from the order's license plates or
 * loaded through SUManager, its selected quantities are filled in, and it is attached to the
 * order. Then one of three paths merges its content into the order lines that match by item and
 * warehouse: partial pick, full pick taking content, or full pick as one unit. Each path runs
 * check-point validation, and the order is posted last.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using NLog;
using CylaLia.Tools.Documents;
using CylaLia.Configuration;
using System.ComponentModel.Design;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.Tools;
using CylaLia.Base.SU;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// Returns an error response, not an exception, when nothing is selected in a partial add.
        /// Failures to match order lines, or an SU the order cannot use, throw instead.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/pfpickorder/su/addsu")]
        public IHttpActionResult AddPartialSUToDocument(BusinessItemPlaceholder items, string biUid, string suAction = "", bool entireSU = false)
        {
            // The order of items in the placeholder matters: index 0 must be the pick order and
            // index 1 the SU display.
            var pOrder = items.BusinessItems[0];
            var suDisp = items.BusinessItems[1];
            // A partial add needs at least one display line with SelectedQty above 0. When
            // entireSU is set, this check and the whole quantity-selection step below are skipped.
            if (!entireSU && !suDisp.Childs[0].Properties.Any(pr => ((dynamic)pr["SelectedQty"]) > 0)) return this.ResponseMessage(ResponseTools.GetErrorResponse("There must be at least one item with quantity greater than 0."));

            // Later steps read pOrder.Childs[0] directly, so an order with an empty child list
            // gets one empty child here. A null child list is left as it is.
            if (pOrder.Childs != null && pOrder.Childs.Count == 0) pOrder.Childs.Add(new SubBusinessItem());

            var manager = new Base.SU.SUManager(Connection);
            bool isDiffSU = true;
            // isDiffSU stays true only when this SU is already among the order's license plates.
            // In that case the plate object on the order is updated in place.
            var su = pOrder.LicensePlates.FirstOrDefault(lpl => lpl.GetValue("SUCode", "").EqualsICIC((suDisp.GetValue("SUCode", ""))));
            if (su == null)
            {
                su = manager.GetSU(suDisp.Header.GetValue<string>("SUCode"), false, false);
                su.WorkflowID = suDisp.WorkflowID;
                isDiffSU = false;
            }
            var tools = new Base.SU.SUTools { Connection = Connection };
            var allContent = true;

            var lineId = 0;
            if (!entireSU)
            {
                foreach (var line in su.Childs[0].Properties)
                {
                    foreach (var _line in line.SubLines)
                    {
                        // lineId counts sublines across all SU lines in order. For example, with
                        // two lines of two sublines each, the second line's first subline matches
                        // display line WMSLineNum 2. A subline with no matching display line gets
                        // 0.
                        double? selected = suDisp.Childs[0].Properties.FirstOrDefault(sbi => sbi.GetValue<int>("WMSLineNum") == lineId)?.Properties.GetValue<double>("SelectedQty") ?? 0;
                        // For an SU already on the order, the new selection is added to what was
                        // picked before. For a newly loaded SU, it replaces the value.
                        if (isDiffSU)
                            _line["SelectedQty"] += selected.Value;
                        else
                            _line["SelectedQty"] = selected.Value;
                        lineId++;
                    }
                    // The line total is the sum of its sublines. For example, Quantity 10 with
                    // sublines selecting 4 and 6 gives 10, and allContent stays true. A total of 9
                    // marks the SU as partially taken.
                    line["SelectedQty"] = line.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
                    if (line["Quantity"] != line["SelectedQty"]) allContent = false;
                }
            }

            // A newly loaded SU is always attached to the order. An SU already on the order is
            // attached again only when all of its content is selected.
            if (!isDiffSU || allContent)
                BusinessItemTools.AddSUToParent(pOrder, su, allContent);

            // -1 means the display named no order line. The first matched order line then fills in
            // ParentWMSLineNum further down.
            var parentWMSLineNum = suDisp.GetValue<int>("ParentWMSLineNum", -1);

            su["ParentWMSLineNum"] = parentWMSLineNum;
            var orderLineSet = false;
            var suWhsCode = su["WhsCode"];
            // This branch handles a partial selection, or an SU that was already on the order. The
            // else branch handles a new SU taken whole, which includes every entireSU request.
            if (!allContent || (isDiffSU && allContent))
            {
                su["SUAction"] = ((int)SUActions.PickOrderPick).ToString();

                // Only SU lines with a positive selection are merged into the order.
                var lines = su.Childs[0].Properties.Where(ln =>
                {
                    return ((dynamic)ln["SelectedQty"]) > 0;
                });
                var suCode = su.GetValue<string>("SUCode");
                var suLine = pOrder.Childs[0].Properties.FirstOrDefault(pp => pp.GetValue<string>("ItemCode").EqualsICIC(su.GetValue<string>("SUCode", "")));
                // When the setting is off, the SU itself is kept as an order line whose ItemCode
                // is the SU code. It is added once, only if no such line exists yet.
                if(!CustomConfiguration.ReadBoolValue("SUTakeContentWhenAddSUToAnotherSU"))
                {
                    if (suLine == null)
                    {
                        suLine = BusinessItemTools.AddLineToBusinessItem(pOrder.Childs[0], su["SUCode"], su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"], su["WhsCode"], pOrder["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");
                    }
                }
                foreach (var line in lines.Where(k => k.SubLines.Count > 0))

                {
                    //find line with unchecked item in specified warehouse.
                    var refLines = pOrder.Childs[0].Properties.Where(ln => ln["ItemCode"] == line["ItemCode"] && (ln["WhsCode"] == suWhsCode)).ToList();

                    // The order line is chosen in this order: the line named by parentWMSLineNum,
                    // then the first line with Completed "0", then any line for the same item in
                    // the SU's warehouse.
                    var refLine = refLines.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == parentWMSLineNum) ?? refLines.Where(k => k.GetValue<string>("Completed").EqualsICIC("0")).FirstOrDefault() ?? refLines?.FirstOrDefault();

                    if(refLine == null) throw new Exception(string.Format(Translator.Translate("Selected Item '{0}' does not match base document"), line["ItemCode"]));

                    // ParentWMSLineNum is set from the first matched line only. It is never
                    // overwritten when the display supplied one.
                    if (!orderLineSet && parentWMSLineNum == -1)
                    {
                        su["ParentWMSLineNum"] = refLine.GetValue<int>("WMSLineNum");
                        orderLineSet = true;
                    }

                    //add to existing
                    var distNumber = line.SubLines[0].GetValue<string>("DistNumber");
                    // An earlier pick from this SU and batch shows up as a subline carrying the
                    // same SUCode and DistNumber. Sublines without a SUCode property are ignored
                    // here.
                    var refDocLine = refLine.SubLines.FirstOrDefault(sl => sl.Properties.Select(t => t.Name).ToArray().Contains("SUCode") && sl.GetValue<string>("SUCode").EqualsICIC(suCode) && sl.GetValue<string>("DistNumber").EqualsICIC(distNumber));

                    if (refDocLine != null)
                    {
                        // An existing subline is replaced, not added to. The order line moves by
                        // the difference: a subline that held 3 and now gets 5 raises refLine
                        // Quantity by 2.
                        double availableQty = refDocLine["Quantity"];

                        refDocLine["Quantity"] = line["SelectedQty"];
                        refLine["Quantity"] += (refDocLine["Quantity"] - availableQty);
                        // A bin allocation is recorded only when the SU sits in a bin (BinAbs
                        // above 0). Here it uses LineId -1, while a new subline uses its own
                        // index.
                        if (su["BinAbs"] > 0)
                        {
                            var binAllocation = new SubBusinessItemContainer();
                            binAllocation["BinAbsEntry"] = su["BinAbs"];
                            binAllocation["Quantity"] = line["SelectedQty"];
                            binAllocation["LineId"] = -1;
                            binAllocation["SUCode"] = suCode;
                            refLine.BinAllocations.Add(binAllocation);
                        }
                    }
                    else
                    {
                        //not found add new SBI
                        var newLine = ((line.Clone() as SubBusinessItemContainer));
                        // The quantity comes from the display line with the same LineId. Only the
                        // clone's first subline is attached to the order line.
                        var dispLine = suDisp.Childs[0].Properties.FirstOrDefault(pp => pp.GetValue<int>("LineId") == line.GetValue<int>("LineId"));

                        newLine["Quantity"] = dispLine["SelectedQty"];
                        newLine["LineId"] = -2;
                        newLine["BinAbsEntry"] = su["BinAbs"];
                        newLine["SelectedQty"] = 0;
                        newLine.SubLines[0]["Quantity"] = dispLine["SelectedQty"];
                        newLine.SubLines[0]["SelectedQty"] = 0;
                        newLine.SubLines[0]["SUCode"] = suCode;
                        newLine["UoM"] = "";
                        refLine["SUCode"] = su.Header.GetValue<string>("SUCode");

                        //update lines
                        refLine["Quantity"] += dispLine["SelectedQty"];
                        refLine.SubLines.Add(newLine.SubLines[0]);
                        // The new subline's index becomes refLine's LineId and the bin
                        // allocation's LineId. The renumbering below gives it that same index.
                        var linenum = refLine.SubLines.Count - 1;
                        refLine["LineId"] = linenum;

                        if (su["BinAbs"] > 0)
                        {
                            var binAllocation = new SubBusinessItemContainer();
                            binAllocation["BinAbsEntry"] = su["BinAbs"];
                            binAllocation["Quantity"] = dispLine["SelectedQty"];
                            binAllocation["LineId"] = linenum;
                            binAllocation["SUCode"] = suCode;
                            refLine.BinAllocations.Add(binAllocation);
                        }

                        // All sublines are renumbered from 0 so their LineId values match their
                        // positions in the list.
                        var subLineId = 0;
                        refLine.SubLines.ForEach(sl => sl["LineId"] = subLineId++);
                    }

                    // Extra fields, the quantity property and validation run again for each merged
                    // line, after its quantities have changed.
                    Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.tNNM, pOrder, refLine, Connection);

                    HelperQty helperqty = new HelperQty(pOrder, refLine.Properties, Connection, line.GetValue<string>("ItemCode"), Convert.ToInt32(refLine["WMSLineNum"]));
                    helperqty.SetQuantityProperty();

                    BusinessProperties props = new BusinessProperties();
                    props.Add(new BusinessProperty { Name = "PickOrderDocEntry", Value = pOrder.GetValue<int>("DocEntry") });
                    // The validation line carries the order's DocEntry and the SU's
                    // ParentWMSLineNum. That value may have been filled in from the first matched
                    // line above.
                    props.Add(new BusinessProperty { Name = "LineNum", Value = su.GetValue<int>("ParentWMSLineNum", -1) });
                    var lineforValidation = new SubBusinessItemContainer { Properties = props };
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)pOrder["TransactionWMS"], CheckPointTypeEnum.OnScanUnitAddToDocument, pOrder, su, lineforValidation);
                }

            }
            else
            {
                // For a new, whole SU, the setting decides between two things. Either the content
                // is merged line by line into the order, or the SU is booked as one unit marked on
                // the matching lines.
                if (CustomConfiguration.ReadBoolValue("SUTakeContentWhenAddSUToAnotherSU"))
                {
                    su["SUAction"] = ((int)SUActions.PickOrderWorker).ToString();
                    #region if take content
                    foreach (var line in su.Childs[0].Properties)
                    {
                        // Empty SU lines are skipped. Every other line adds its full Quantity to
                        // the matched order line, since the whole SU is taken.
                        if (line["Quantity"] == 0) continue;
                        var newLine = ((line.Clone() as SubBusinessItemContainer));
                        newLine["LineId"] = -2;
                        newLine["BinAbsEntry"] = su["BinAbs"];
                        //find line with unchecked item in specified warehouse.
                        var refLines = pOrder.Childs[0].Properties.Where(ln => ln["ItemCode"] == line["ItemCode"] && (ln["WhsCode"] == suWhsCode)).ToList();

                        // Unlike the partial branch, a line's Completed flag is not looked at when
                        // there is no parent line match.
                        var refLine = refLines.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == parentWMSLineNum) ?? refLines.FirstOrDefault();

                        if (refLine == null) throw new Exception(string.Format(Translator.Translate("Selected Item '{0}' does not match base document"), line["ItemCode"]));

                        if (!orderLineSet && parentWMSLineNum == -1)
                        {
                            su["ParentWMSLineNum"] = refLine.GetValue<int>("WMSLineNum");
                            orderLineSet = true;
                        }
                        refLine["SUCode"] = su.Header.GetValue<string>("SUCode");

                        //update lines
                        refLine["Quantity"] += line["Quantity"];
                        refLine.SubLines.Add(newLine.SubLines[0]);
                        var lineNum = refLine.SubLines.Count - 1;
                        refLine["LineId"] = lineNum;

                        // This bin allocation carries no SUCode, unlike the ones made in the
                        // partial branch.
                        if (su["BinAbs"] > 0)
                        {
                            var binAllocation = new SubBusinessItemContainer();
                            binAllocation["BinAbsEntry"] = su["BinAbs"];
                            binAllocation["Quantity"] = line["Quantity"];
                            binAllocation["LineId"] = lineNum;
                            refLine.BinAllocations.Add(binAllocation);
                        }

                        Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.tNNM, pOrder, refLine, Connection);

                        // -1 is passed in place of the order line's WMSLineNum, unlike in the
                        // partial branch.
                        HelperQty helperqty = new HelperQty(pOrder, refLine.Properties, Connection, line["ItemCode"], -1);
                        helperqty.SetQuantityProperty();
                        BusinessProperties props = new BusinessProperties();
                        props.Add(new BusinessProperty { Name = "PickOrderDocEntry", Value = pOrder.GetValue<int>("DocEntry") });
                        props.Add(new BusinessProperty { Name = "LineNum", Value = su.GetValue<int>("ParentWMSLineNum", -1) });
                        var lineforValidation = new SubBusinessItemContainer { Properties = props };
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)pOrder["TransactionWMS"], CheckPointTypeEnum.OnScanUnitAddToDocument, pOrder, su, lineforValidation);
                    }
                    #endregion
                }
                else
                {
                    su["SUAction"] = ((int)SUActions.Pick).ToString();
                    #region if don't take content
                    // The SU must share a warehouse with at least one order line. Every distinct
                    // item code in the SU must also appear on the order, or the request fails with
                    // the same message.
                    if (!pOrder.Childs[0].Properties.Any(l => l["WhsCode"] == suWhsCode))
                    {
                        throw new Exception(Translator.Translate("Selected SU could not be used on this pick order"));
                    }
                    var suItemCodes = su.Childs[0].Properties.Select(l => l.GetValue<string>("ItemCode")).ToList();
                    var orderItemCodes = pOrder.Childs[0].Properties.Select(l => l.GetValue<string>("ItemCode")).ToList();
                    if (suItemCodes.Distinct().Intersect(orderItemCodes.Distinct()).Count() != suItemCodes.Distinct().Count()) throw new Exception(Translator.Translate("Selected SU could not be used on this pick order"));
                        
                    var itemCodes = new List<ItemIndex>();
                    // ListItemInSU fills itemCodes from the SU. Each entry must match an order
                    // line, chosen with the same priority as in the partial branch.
                    tools.ListItemInSU(su, itemCodes);
                    foreach (var _itemCode in itemCodes)
                    {
                        var docLineCandidates = pOrder.Childs[0].Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(_itemCode.Itemcode) && pp.GetValue<string>("WhsCode").EqualsICIC(suWhsCode as string)).ToList();

                        var kvp =  docLineCandidates?.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == parentWMSLineNum) ?? (docLineCandidates?.Where(k => k.GetValue<string>("Completed").EqualsICIC("0")).FirstOrDefault()) ?? (docLineCandidates?.FirstOrDefault());

                        if (kvp != null)
                        {
                            // Here quantities on the order line are not changed; the line is only
                            // tagged with the SU code.
                            kvp["SUCode"] = su["SUCode"];
                            Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.tNNM, pOrder, kvp, Connection);
                            HelperQty helperqty = new HelperQty(pOrder, kvp.Properties, Connection, _itemCode.Itemcode);
                            helperqty.SetQuantityProperty();
                        }
                        else
                            throw new Exception(string.Format(Translator.Translate("Selected Item '{0}' does not match base document"), _itemCode));
                    }

                    // The SU itself is added as an order line only when the order has no line
                    // whose ItemCode equals the SU code.
                    var doc = pOrder.Childs[0].Properties.FirstOrDefault(pp => pp.GetValue<string>("ItemCode").EqualsICIC(su.GetValue<string>("SUCode", "")));
                    if (doc == null)
                        BusinessItemTools.AddLineToBusinessItem(pOrder.Childs[0], su["SUCode"], su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"], su["WhsCode"], pOrder["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");


                    BusinessProperties props = new BusinessProperties();
                    props.Add(new BusinessProperty { Name = "PickOrderDocEntry", Value = pOrder.GetValue<int>("DocEntry") });
                    props.Add(new BusinessProperty { Name = "LineNum", Value = su.GetValue<int>("ParentWMSLineNum", -1) });
                    var lineforValidation = new SubBusinessItemContainer { Properties = props };

                    // In this path validation runs once for the whole SU, not once per line. An
                    // entireSU request uses its own check-point type.
                    var type = entireSU ? CheckPointTypeEnum.OnPickEntireSU : CheckPointTypeEnum.OnScanUnitAddToDocument;

                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)pOrder["TransactionWMS"], type, pOrder, su, lineforValidation);
                    #endregion
                }
            }
                        

            // The order is posted only after all merging and validation succeeded. A thrown
            // exception leaves it unposted.
            Post(pOrder);

            return Content(HttpStatusCode.OK, pOrder);
        }
    }
}
