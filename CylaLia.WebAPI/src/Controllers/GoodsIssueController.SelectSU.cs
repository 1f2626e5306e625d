/*
 * Merges the contents of a storage unit (license plate) into a goods issue document that the
 * client is building, and returns the updated document. The plate is loaded by code. For each item
 * on the plate, the code finds or adds a matching line in the document's first child and checks
 * that the warehouses agree. It then raises the line quantity and appends batch, serial and
 * bin-allocation sublines according to the item's management type. If no storage unit matches the
 * code, the document comes back with only an empty first child added when it had none.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions.Http;
using CylaLia.Core;
using CylaLia.Core.DI;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base.Extensions.Warehouse;

using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class GoodsIssueController : Base.BaseController
    {
        [HttpPut]
        [Route("api/goodsissue/selectSU")]
        public HttpResponseMessage selectSU([FromBody] BusinessItem value, string suCode = "")
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Request.GetWMSConnection();

            // The document lines are always read from Childs[0], so an empty child is created here
            // to keep those lookups from failing on a new document.
            if (value.Childs.Count == 0) value.Childs.Add(new SubBusinessItem());
            var subBusinessItem = value.Childs[0];

            double quantity = 0;


            // When this check fails, nothing below runs and the caller still gets 200 with its
            // document echoed back.
            if (LicensePlateManager.SUExists(connection, suCode, true, false, false))
            {
                var lp = LicensePlateManager.GetLicensePlate(Request.GetWMSConnection(), suCode, false);
                if (lp != default(BusinessItem))
                {
                    string binCode = (string)lp["BinCode"];
                    string targetWarehouseCode = (string)lp["WhsCode"];

                    // The bin is resolved once for the whole plate; a result of 0 is treated as
                    // "no bin", so no BinAllocations entries are added below.
                    int binAbsEntry = WarehouseExtensions.BinAbsEntry(connection, binCode, targetWarehouseCode);

                    foreach (var item in lp.Childs[0].Properties)
                    {
                        // Lines are matched by ItemCode ignoring case, and only the first match is
                        // used if several lines share an item.
                        var documentLine = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                        if (documentLine == null)
                        {
                            // addnewitem returns a new document, so the lookup is repeated on it;
                            // if it still finds nothing, this plate item is skipped silently.
                            value = addnewitem(value, (string)(item["ItemCode"]), targetWarehouseCode);
                            documentLine = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                        }
                        if (documentLine != null)
                        {
                            string warehouseCode = documentLine["WhsCode"];
                            // A line with no warehouse takes the plate's warehouse, but a
                            // different one aborts with 500. Changes already made to earlier lines
                            // in this loop are then discarded with the response.
                            if (!string.IsNullOrEmpty(warehouseCode) && (!warehouseCode.Equals(targetWarehouseCode, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                result.Content = new StringContent("Selected license plate warehouse do not match warehouse for item: " + documentLine["ItemCode"]);
                                return result;
                            }
                            // The new quantity builds on what the line already holds, so selecting
                            // several plates accumulates.
                            double quant = documentLine.Properties["Quantity"];
                            quantity = item["Quantity"];
                            // Type "N" adds the plate quantity and, at most, a bin allocation,
                            // with no batch or serial subline.
                            if ((item["ManType"].ToString().Equals("N", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                quant += quantity;
                                if (binAbsEntry != 0)
                                {
                                    var binAllocation = new SubBusinessItemContainer();
                                    binAllocation["BinAbsEntry"] = binAbsEntry;
                                    binAllocation["Quantity"] = quantity;
                                    documentLine.BinAllocations.Add(binAllocation);
                                }
                            }
                            else if ((item["ManType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                quant += quantity;
                                // ManByAbs is turned into the batch number stored on the subline.
                                int batchAbsEntry = item["ManByAbs"];
                                string distNumber = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchDistNumber(connection, batchAbsEntry);

                                var batchLine = new SubBusinessItemContainer();
                                batchLine["DistNumber"] = distNumber;
                                batchLine["Quantity"] = quantity;
                                documentLine.SubLines.Add(batchLine);
                                // LineId is the new subline's index; for example, a line that
                                // already had 2 sublines gets LineId 2, and the bin allocation
                                // below reuses it to tie the two together.
                                batchLine["LineId"] = documentLine.SubLines.Count - 1;

                                if (binAbsEntry != 0)
                                {
                                    var binAllocation = new SubBusinessItemContainer();
                                    binAllocation["BinAbsEntry"] = binAbsEntry;
                                    binAllocation["Quantity"] = quantity;
                                    binAllocation["LineId"] = documentLine.SubLines.Count - 1;
                                    documentLine.BinAllocations.Add(binAllocation);
                                }
                            }
                            else if ((item["ManType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                // Each serial-managed plate entry counts as exactly one unit,
                                // whatever its Quantity field says.
                                quant += 1;
                                int serialAbsEntry = item["ManByAbs"];
                                string serialNumber = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.SerialNumber(connection, serialAbsEntry);

                                var serialLine = new SubBusinessItemContainer();
                                serialLine["SerialNumber"] = serialNumber;
                                documentLine.SubLines.Add(serialLine);
                                serialLine["LineId"] = documentLine.SubLines.Count - 1;
                                if (binAbsEntry != 0)
                                {
                                    var binAllocation = new SubBusinessItemContainer();
                                    binAllocation["BinAbsEntry"] = binAbsEntry;
                                    binAllocation["Quantity"] = 1;
                                    binAllocation["LineId"] = documentLine.SubLines.Count - 1;
                                    documentLine.BinAllocations.Add(binAllocation);
                                }
                            }

                            documentLine.Properties["Quantity"] = quant;

                            // Gives a "picked/open" text, e.g. quant 5 with OpenQuantity 10
                            // becomes "5/10", using the SAP quantity number format.
                            documentLine.Properties["DisplayQty"] = string.Format("{0}/{1}", quant.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), documentLine.Properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                            // Stamping the warehouse makes any later plate for this line pass the
                            // mismatch check only if it is in the same warehouse.
                            documentLine.Properties["WhsCode"] = targetWarehouseCode;
                        }
                    }

                    // The plate is recorded on the document even if none of its items produced a
                    // line.
                    value.LicensePlates.Add(lp);
                }
            }

            // The document is always written as JSON, whatever format the request asked for.
            result.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return result;
        }
    }
}
