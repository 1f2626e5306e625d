/*
 * Handles PUT requests from the pick-receipt screen that reverse the most recent pick and switch
 * which buttons the screen shows. UndoLastPick finds the document line that matches the picked
 * item by MorDocEntry and MorLineNum and hands the removal to a manager. It then rebuilds that
 * line's quantity, display strings and completion flag from the quantity the manager reports as
 * deleted. SetPickDataForLineReceipt stamps DocEntry and series onto the picked item. The two Show
 * endpoints set the same three button flags to opposite values.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/PickReceipts/UndoLastPick")]
        public HttpResponseMessage UndoLastPick([FromBody] BusinessItemPlaceholder items)
        {
            WMSConnection conn = base.Connection;
            // The placeholder must carry at least two items: index 0 is the document and index 1
            // is the pick being undone.
            BusinessItem bi = items.BusinessItems[0];
            BusinessItem pickedItem = items.BusinessItems[1];

            var AllowLastEntryDelete = bi.GetValue<bool>("AllowLastEntryDelete");
            var isNotLastWorkflow = !pickedItem.GetValue<bool>("UpdatePickListLastWorkflow");

            // Undo is refused only when both conditions hold, so either the document flag or the
            // picked item's last-workflow flag is enough to allow it.
            if (!AllowLastEntryDelete && isNotLastWorkflow)
            {
                return ResponseTools.GetErrorResponse("Only last pick can be removed");
            }

            // If no line matches, nothing is undone, but the flags below are still reset and the
            // document is returned with OK.
            SubBusinessItemContainer _lineItem = bi.Childs[0].Properties.FirstOrDefault(p => p.Properties["MorDocEntry"] == pickedItem.Header["MorDocEntry"] && p.Properties["MorLineNum"] == pickedItem.Header["MorLineNum"]);
            if (_lineItem != null)
            {
                double deletedQty = 0;
                double totalPickedQty = _lineItem.GetValue<double>("Quantity");
                // Serial items ("SN") undo NoOfCreated entries when that is positive, and every
                // other case undoes one; for example, SN with NoOfCreated 3 gives 3, while BN
                // gives 1.
                int noOfCreatedSerialsBatches = pickedItem.GetValue<string>("Type").ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase) && bi.GetValue<int>("NoOfCreated") > 0 ? bi.GetValue<int>("NoOfCreated") : 1;
                // Batch items in the last workflow go to UndoLastAddedBatch, which does not take
                // the count.
                if (!isNotLastWorkflow && pickedItem.GetValue<string>("Type").ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.UndoLastAddedBatch(conn, pickedItem, _lineItem, out deletedQty);
                else
                    DocumentsTools.PFPickReceipt.Manager.UndoLastPick(conn, bi, pickedItem, _lineItem, noOfCreatedSerialsBatches, out deletedQty);

                if (deletedQty > 0)
                {
                    totalPickedQty -= deletedQty;
                    _lineItem["Quantity"] = totalPickedQty;

                    // Shows picked over open quantity; for example, 7 picked minus 2 deleted with
                    // 10 open gives "5/10".
                    _lineItem["DisplayQty"] = string.Format("{0}/{1}", _lineItem.Properties["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo), _lineItem.Properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    try
                    {
                        var QtyWithSU = (string)_lineItem["QtyWithSU"];
                        // QtyWithSU is read as a number followed by a space and text. A missing or
                        // unparsable value throws, and the empty catch leaves both SU fields
                        // unchanged.
                        var stored = Double.Parse(QtyWithSU.Trim().Split(new char[] { ' ' })[0], FormattingSapSettings.Manager.QtyNumberFormatInfo);

                        if (stored > 0) { 
                            // For example, "7 with SU" with 2 deleted becomes "5" plus the
                            // translated suffix.
                            var qtySU = string.Format("{0} {1}", (stored - deletedQty).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), base.Translator.Translate("with SU"));
                            _lineItem["QtyWithSU"] = qtySU;
                            _lineItem["QtyShowSU"] = qtySU;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    var openQuantity = _lineItem.GetValue<double>("OpenQuantity");
                    // The line is reopened once the picked quantity falls below the open quantity.
                    if (openQuantity > _lineItem.Properties["Quantity"])
                        _lineItem["Completed"] = "0";
                }

                // The storage-unit undo runs whenever LplEnabled is set, even if nothing was
                // deleted.
                if (pickedItem.GetValue<bool>("LplEnabled"))
                    UndoLastPickOnStorageUnit(items, noOfCreatedSerialsBatches, deletedQty);
            }

            // On every non-error path, last-entry deletion is switched off again and the created
            // count returns to 1.
            bi["AllowLastEntryDelete"] = false;
            bi["NoOfCreated"] = 1;
            return ResponseTools.GetResponse<BusinessItem>(bi, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/SetPickDataForLineReceipt", Name = "SetPickDataForLineReceipt")]
        public HttpResponseMessage SetPickDataForLineReceipt(BusinessItemPlaceholder items)
        {
            BusinessItem pickedItem = items.BusinessItems[1];

            // With this setting on, the call is rejected while the picked item still holds a
            // quantity.
            if (base.CustomConfiguration.ReadBoolValue("PFPickReceiptCleanBatchSerialAndQuantityAfterPick") &&
                pickedItem["Quantity"] > 0)
            {
                return ResponseTools.GetErrorResponse(base.Translator.Translate("You must pick last Item"));
            }

            SubBusinessItemContainer existingLine = GetExistingLineFromDocument(items);

            pickedItem["DocEntry"] = existingLine.GetValue<int>("DocEntry");
            pickedItem["Series"] = GetSeries(pickedItem);

            return ResponseTools.GetResponse<BusinessItem>(pickedItem, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/ShowBtnAutoCreation")]
        public HttpResponseMessage ShowBtnAutoCreation(BusinessItem value)
        {
            // The generate-last-batch button is shown only for batch-type ("BN") items.
            var batchSuffix = value.GetValue<string>("Type").Equals("BN", StringComparison.InvariantCultureIgnoreCase);

            value["ShowBtnAutoCreation"] = true;
            value["ShowBtnGoToNewSubLine"] = false;
            value["ShowGenLastBatch"] = batchSuffix;
            return ResponseTools.GetResponse(value);
        }

        [HttpPut]
        [Route("api/PickReceipts/ShowBtnGoToNewSubLine")]
        public HttpResponseMessage ShowBtnGoToNewSubLine(BusinessItem value)
        {
            // Clears any entered distribution number before the screen moves to a new sub-line.
            value["DistNumber"] = "";
            value["ShowBtnGoToNewSubLine"] = true;
            value["ShowBtnAutoCreation"] = false;
            value["ShowGenLastBatch"] = false;
            return ResponseTools.GetResponse(value);
        }

    }
}
