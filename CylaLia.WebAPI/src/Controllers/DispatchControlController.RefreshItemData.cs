/*
 * Two PUT endpoints for dispatch control that take business items posted by the client, enrich
 * them with batch data and return one of them as JSON. RefreshItemData receives a document and one
 * of its lines, finds that line's batch entry by WMSLineNum and copies its batch sublines under
 * the line as a "Batches" child. Each copied batch gets its bin, location, display quantity and
 * line number. SetQuantity copies the quantity of the batch matching the header's DistNumber into
 * the header. Neither method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DispatchControlController : BaseController
    {
        /// <summary>
        /// Callers must send at least two business items: the first is the document, whose first
        /// child holds per-line batch entries; the second is the line being refreshed.
        /// </summary>
        [HttpPut]
        [Route("api/dispatchcontrol/refreshItemData", Name = "asd")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            var item = bItems.BusinessItems[0];
            var itemLine = bItems.BusinessItems[1];
            // The line's own WMSLineNum is both the lookup key below and the first number handed
            // out to its batches.
            int wmsLineNum = itemLine["WMSLineNum"];
            var batches = new SubBusinessItem
            {
                Id = "Batches"
            };
            // Only the first matching entry is used; a duplicate WMSLineNum in the document's
            // batch list is ignored.
            var batchesFormItemLine = item.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            // With no batch entry for this line, the line still answers 200 OK, with an empty
            // Batches child replacing whatever children it had.
            if (batchesFormItemLine == null)
            {
                itemLine.Childs.Clear();
                itemLine.Childs.Add(batches);
                responseMessage.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(itemLine, new JsonMediaTypeFormatter());

                return responseMessage;
            }

            string whsCode = batchesFormItemLine.GetValue<string>("WhsCode");

            // A blank warehouse on the batch entry falls back to the document's WhsCode, which
            // then serves as the location for every batch.
            if (string.IsNullOrEmpty(whsCode))
            {
                whsCode = item["WhsCode"];
            }

            // Bin-managed warehouses take each batch's bin from the entry's BinAllocations;
            // otherwise every batch gets bin -1 and the warehouse as its location.
            if (WarehouseExtensions.BinEnabled(this.Connection, whsCode))
            {
                foreach (SubBusinessItemContainer batch in batchesFormItemLine.SubLines)
                {
                    batches.Properties.Add(batch);
                    int lineId = batch["LineId"];
                    // Bins are matched to batches by LineId. When no allocation matches,
                    // BinAbsEntry is -1 and Location falls back to the warehouse code.
                    var additionBin = batchesFormItemLine.BinAllocations.FirstOrDefault(bin => bin["LineId"] == lineId);
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "BinAbsEntry",
                        Value = additionBin != null ? additionBin["BinAbsEntry"] : -1
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "Location",
                        Value = additionBin != null ? WarehouseExtensions.BinCode(this.Connection, additionBin.GetValue<int>("BinAbsEntry")) : whsCode
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "DisplayQty",
                        Value = batch["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "Highlighted",
                        Value = Convert.ToString(false)
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "WMSLineNum",
                        Value = wmsLineNum
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "OpenQuantity",
                        Value = 0
                    });
                    // Batches are numbered one after another from the line's number, so a line
                    // with WMSLineNum 5 and three batches gives them 5, 6 and 7.
                    wmsLineNum++;
                }
            }
            else
            {
                foreach (SubBusinessItemContainer batch in batchesFormItemLine.SubLines)
                {
                    batches.Properties.Add(batch);
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "BinAbsEntry",
                        Value = -1
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "DisplayQty",
                        Value = batch["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "Highlighted",
                        Value = Convert.ToString(false)
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "WMSLineNum",
                        Value = wmsLineNum
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        DataType = PropertyDataType.Alphanumeric,
                        Name = "Location",
                        Value = whsCode
                    });
                    batch.Properties.Add(new BusinessProperty
                    {
                        Name = "OpenQuantity",
                        Value = 0
                    });
                    wmsLineNum++;
                }
            }

            // The collected batches are put back in descending Quantity order, so the largest
            // batch comes first in the response.
            List<SubBusinessItemContainer> zeroQuantityContainers = batches.Properties.OrderByDescending(prp => prp.Properties["Quantity"]).ToList();
            batches.Properties.Clear();
            batches.Properties.AddRange(zeroQuantityContainers);

            // Any children the client sent on the line are dropped, so Batches ends up as its only
            // child.
            if (itemLine.Childs.Count > 0)
            {
                itemLine.Childs.Clear();
            }

            itemLine.Childs.Add(batches);

            // Per-line editing fields go back to their defaults each time the batches are rebuilt.
            itemLine["EditBatchQty"] = false;
            itemLine["PreviousQuantity"] = 0d;
            itemLine["MnfCatalogNo1"] = string.Empty;
            itemLine["ExtraFieldValue"] = string.Empty;

            if (batches != null)
            {
                double cnt = batches.Properties.Count;
                // Every batch added above has OpenQuantity 0, so three batches give "3/3".
                double notClosed = batches.Properties.Where(prp => prp.Properties["OpenQuantity"] == 0).Count();
                itemLine["DisplayPackQty"] = string.Format("{0}/{1}", notClosed, cnt);
            }
            else
            {
                itemLine["DisplayPackQty"] = "0/0";
            }

            responseMessage.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(itemLine, new JsonMediaTypeFormatter());

            return responseMessage;
        }

        [HttpPut]
        [Route("api/dispatchcontrol/setquantity")]
        public HttpResponseMessage SetQuantity(Model.BusinessItem.BusinessItem item)
        {
            // On success the posted item is returned, changed in its header only.
            var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // The batch is matched to the header's DistNumber ignoring case; when nothing matches
            // the answer is "Batch not found", as from ScannerBatchList.
            SubBusinessItemContainer first = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["DistNumber"].Equals(item.Header["DistNumber"], StringComparison.InvariantCultureIgnoreCase));
            if (first == null)
                return ResponseTools.GetErrorResponse(base.Translator.Translate("Batch not found"));
            // The label is translated and the quantity formatted with the configured quantity
            // format, for example "Quantity: 12" before translation.
            item.Header["DisplayQty"] = string.Format("{0}: {1}", base.Translator.Translate("Quantity"), first["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
            item.Header["Quantity"] = first["Quantity"];
            // CheckQuantity starts again from 0 whenever a batch is picked, while Quantity takes
            // the batch's full quantity.
            item.Header["CheckQuantity"] = 0;
            responseMessage.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(item, new JsonMediaTypeFormatter());

            return responseMessage;
        }
    }
}
