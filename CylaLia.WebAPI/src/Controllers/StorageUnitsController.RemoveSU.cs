/*
 * Handles storage-unit (SU) requests on a business item sent by the client: resolving a scanned
 * item to a line for the SU details workflow, rejecting an item with no children, removing an SU
 * and recomputing line quantities, and showing or saving SU header data. Each action works on the
 * business item passed in the request and returns it, or a workflow or error response; nothing is
 * persisted here. RemoveSU delegates to RemoveSuCode, which drops the license plate and its SU
 * lines first and then recalculates the remaining lines. SUHeader renders a header workflow for
 * one license plate, and SUHeaderSave writes the edited header back onto that plate in the first
 * business item.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base.UDF;
using CylaLia.Core.DI;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        [HttpPut]
        [Route("api/su/suinfo/scansuitemlist")]
        [SupportedScanningSegments("ItemCode")]
        public IHttpActionResult PartialSUItemListScan(ScannerPlaceholder scannerData)
        {
            // -1 means no line has been chosen yet. It stays -1 when the wmsLineNum query string
            // is absent or empty, and that triggers decoding the scan.
            var lineNum = -1;
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var bi = scannerData.BusinessItem;
            var WMSLineNumKey = "wmsLineNum";
            var wmsLineNumstr = Request.GetQueryString(WMSLineNumKey);

            // When the client comes back from the line-selection prompt, the chosen line number
            // arrives in this query parameter, so the barcode is not decoded again. int.Parse
            // throws on a non-numeric value.
            if (!string.IsNullOrEmpty(wmsLineNumstr))
                lineNum = int.Parse(wmsLineNumstr);
            if (lineNum == -1)
            { //Scan item
                decoder.Parse(scannerData.ScannerData.RawData);
                var itemCode = decoder.GetItemCodeIdentifier();
                // The decoded identifier is mapped through the connection to an item code before
                // it is compared, case-insensitively, with the lines of the first child.
                itemCode = Connection.GetItemCode(itemCode);

                var lines = bi.Childs[0].Properties.Where(ln => ln["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                if (lines.Count() == 0)
                    return ResponseMessage(ResponseTools.GetErrorResponse("Item not found"));

                // Exactly one match supplies its WMSLineNum directly. Several matches, for example
                // the same item in two batches, return an options response whose choice comes back
                // under the wmsLineNum key and re-enters this action with lineNum set.
                if (lines.Count() == 1)
                    lineNum = lines.First()["WMSLineNum"];
                else
                {

                    var response = ResponseTools.GetOptionsSelectLineItemResponse(Translator, lines, WMSLineNumKey, Translator.Translate("Select line:"),
                      new string[] {
                        "WMSLineNum",
                        "ItemName",
                        "DistNumber"
                      });

                    return ResponseMessage(response);
                }
            }
            return ResponseMessage(SUWorkflow(bi, "sudetails", lineNum));
        }

        [HttpPut]
        [Route("api/su/CheckIsSUContent")]
        public HttpResponseMessage CheckIsSUContent(BusinessItem value)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            // Only the number of child collections is checked; a child with no lines still passes
            // and the item is echoed back as JSON.
            if (value.Childs.Count == 0)
                return ResponseTools.GetErrorResponse("SU cannot be empty");

            resp.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/su/removeSU")]
        public HttpResponseMessage RemoveSU([FromBody]BusinessItem bi, string suCode)
        {
            // bi is changed in place and then serialized back as JSON with status 200.
            RemoveSuCode(bi, suCode);

            HttpResponseMessage resp = new HttpResponseMessage();
            resp.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            resp.StatusCode = HttpStatusCode.OK;
            return resp;
        }

        private void RemoveSuCode(BusinessItem bi, string suCode)
        {
            // The SU code lookup is case-insensitive. The parent line number is read before the
            // plate is removed, and it defaults to -1 when the plate is not found or lacks the
            // value.
            var lp = bi.LicensePlates.FirstOrDefault(licencePlate => licencePlate.SUCode.EqualsICIC(suCode));
            var parentWMSLineNum = lp != null ? lp.GetValue("ParentWMSLineNum", -1) : -1;
            if (lp != null)
                bi.LicensePlates.Remove(lp);
            // Lines of the first child whose SUCode matches are dropped whether or not a plate was
            // found.
            bi.Childs[0].Properties.RemoveAll(sl => sl.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
            // When the removed plate carried no contents, the SU is loaded through SUManager so
            // its item rows are available for the quantity adjustments below.
            if (lp == null || lp.Childs.Count == 0 || lp.Childs[0].Properties.Count == 0)
            {
                var suManager = new SUManager(Connection);
                lp = suManager.GetSU(suCode);
            }
            // For DELIVERY, HelperQty recomputes each remaining line's quantity against the
            // license plates left after removal; no per-SU subtraction is done.
            if (bi.WorkflowID.EqualsICIC("DELIVERY"))
            {
                foreach (var row in bi.Childs[0].Properties)
                {
                    HelperQty helperQty = new HelperQty(bi, row.Properties, Connection, row.GetValue<string>("ItemCode"), row.GetValue<int>("WMSLineNum"),
                                            bi.LicensePlates, -1);
                    helperQty.SetQuantityProperty();
                }
            }
            else
            {
                foreach (var row in lp.Childs[0].Properties)
                {
                    string iCode = row["ItemCode"];
                    string distNumber = row["DistNumber"];
                    // Lines of the SU's parent are those whose ParentWMSLineNum equals the value
                    // read from the plate. With -1 none match, and the else branch runs instead.
                    var delLines = bi.Childs[0].Properties.Where(l => parentWMSLineNum != -1 && l.GetValue<int>("ParentWMSLineNum") == parentWMSLineNum).ToList();
                    if (delLines.Count > 0)
                    {
                        foreach (var line in delLines)
                        {
                            // The quantity removed from a line is the sum of its sublines with the
                            // same DistNumber. For example, sublines of 3 and 2 for one batch on a
                            // line of 10 leave 5, and those sublines are then deleted.
                            var quantity = line.SubLines.Where(sl => sl.GetValue<string>("DistNumber").EqualsICIC(distNumber)).Sum(sl => sl.GetValue<double>("Quantity"));
                            line["Quantity"] -= quantity;
                            line.SubLines.RemoveAll(sl => sl.GetValue<string>("DistNumber").EqualsICIC(distNumber));
                            line["DisplayQty"] = line.GetRemainingDisplayQuantity(quantity);
                            // DisplayQty is read as "done/target": "5/10" sets Completed to "0"
                            // and "10/10" sets it to "1". double.Parse throws if the parts are not
                            // numbers.
                            var parts = ((string)line["DisplayQty"]).Split('/');
                            line["Completed"] = double.Parse(parts[0]) >= double.Parse(parts[1]) ? "1" : "0";
                        }
                    }
                    else
                    {
                        // The item's top-level line (ParentWMSLineNum -1) is matched on oItemCode
                        // first and, failing that, on ItemCode.
                        var itemsBusinessItemLine = bi.Childs[0].Properties.FirstOrDefault(rwnm => rwnm.GetValue<string>("oItemCode").EqualsICIC(iCode) && rwnm.GetValue<int>("ParentWMSLineNum") == -1);
                        if(itemsBusinessItemLine == null)
                            itemsBusinessItemLine = bi.Childs[0].Properties.FirstOrDefault(rwnm => rwnm.GetValue<string>("ItemCode").EqualsICIC(iCode) && rwnm.GetValue<int>("ParentWMSLineNum") == -1);
                        if (itemsBusinessItemLine != null)
                        {
                            // Only license plates with an empty SU code are handed to HelperQty
                            // for recomputing this line's quantity.
                            var licensePlates = bi.LicensePlates.Where(l => string.IsNullOrEmpty(l.GetValue<string>("SUCode"))).ToList() ?? bi.LicensePlates;
                            HelperQty helperQty = new HelperQty(bi, itemsBusinessItemLine.Properties, Connection, iCode, -1,
                                            licensePlates, -1);
                            helperQty.SetQuantityProperty();
                        }
                    }
                }
            }
        }

        [HttpPut]
        [HttpGet]
        [Route("api/su/assembly/wizard/suheader")]
        public HttpResponseMessage SUHeader(BusinessItem value, string suCode)
        {
            // The plate is found case-insensitively by SU code. ShowUDF comes from the UDF
            // configuration for the warehouse-entry SU header, and TransactionWMS is copied from
            // the business item onto the plate.
            var lp = value.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("SUCode", "").EqualsICIC(suCode));
            lp["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.WarehouseEntry));
            lp["TransactionWMS"] = value["TransactionWMS"];
            // The header workflow is loaded from SU/wizard/SUHeader.xml under the workflow folder
            // and built with the license plate as its data.
            var path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(), $"SU/wizard/SUHeader.xml");
            Workflow wf = GetWorkflow(path, lp);
            return ResponseTools.GetWorkflowResponse(wf);
        }

        [HttpPut]
        [HttpGet]
        [Route("api/su/assembly/wizard/SUHeaderSave")]
        public HttpResponseMessage SUHeaderSave(BusinessItemPlaceholder items)
        {
            // The placeholder holds the full business item at index 0 and the edited header at
            // index 1, so the client must send them in that order.
            var itemsBusinessItem = items.BusinessItems[0];
            var bi = items.BusinessItems[1];
            string suCode = bi.GetValue<string>("SUCode");

            // User fields, SSCC and both weights from the edited header replace those on the
            // matching license plate.
            var lp = itemsBusinessItem.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("SUCode").EqualsICIC(suCode));
            lp.UserFields = bi.UserFields;
            lp["SSCC"] = bi["SSCC"];

            lp["GrossWgt"] = bi["GrossWgt"];
            lp["NetWgt"] = bi["NetWgt"];

            // In the SUList child, the line whose ItemCode equals the SU code gets the SSCC as its
            // ItemName, so the list shows the new SSCC.
            var sl = itemsBusinessItem.Childs.FirstOrDefault(l => l.Id.Equals("SUList", StringComparison.InvariantCultureIgnoreCase))
            .Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
            if (sl != null)
                sl["ItemName"] = bi["SSCC"];
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            resp.Content = new ObjectContent<BusinessItem>(itemsBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

    }
}
