/*
 * Scanner endpoints and line-building helpers for purchase returns. ScannerEditPickListsNone
 * parses a scanned barcode and matches it to an entry in the line's BinData child: by location
 * when the warehouse uses bins, or the first entry otherwise. It then applies any scanned quantity
 * and hands the line to DoAddNone. Two other endpoints only unwrap the placeholder and delegate.
 * The private helpers build line containers: AddLineToBusinessItem appends a numbered line, and
 * FillLineDetailsFromGRPO fills sub-lines per batch, serial, bin allocation or warehouse through
 * PreparingSubLine and PrepatingBinLine, then totals their open quantities onto the line.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools.ReturnPO;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController
    {
        [HttpPut]
        [Route("api/ReturnPO/ScannerNoneList")]
        [SupportedScanningSegments("BinOrWhs")]
        public HttpResponseMessage ScannerEditPickListsNone(ScannerPlaceholder scannerData)
        {
            var conn = Connection;
            // The barcoder is chosen from the decoder, the scanned data, the connection token and
            // whether the database is HANA, and it must parse the raw string before any value or
            // quantity is read from it.
            var barcode = BarcoderSelector.SelectBarcoder(Decoder, scannerData, conn.Token, conn.IsHana);
            barcode.Parse(scannerData.ScannerData.RawDataString);
            // The placeholder is expected to carry the header at index 0 and the line at index 1;
            // with fewer than two items these lookups throw.
            var headerBusinessItem = scannerData.PlaceHolder.BusinessItems[0];
            var lineBusinessItem = scannerData.PlaceHolder.BusinessItems[1];
            var quantity = barcode.GetQuantity();
            string whsCode = lineBusinessItem["WhsCode"];
            var binEnabled = conn.BinEnabled(whsCode);
            // -1 marks that no bin entry matched; if it is still -1 after the lookup, the scan is
            // rejected with an error response.
            int wmsLineId = -1;
            if (binEnabled)
            {
                string binCode = "";
                // A bin application identifier in the barcode takes priority; otherwise the whole
                // raw barcode is treated as the bin code.
                if (barcode.HasValue(SupportedApplicationIdentifier.BinData))
                {
                    binCode = barcode.GetValue(SupportedApplicationIdentifier.BinData);
                }
                else
                {
                    binCode = barcode.RawData;
                }

                // Takes the child whose Id is BinData, ignoring case, and picks its first entry
                // whose Location matches the scanned bin code through EqualsICIC.
                var binCont = lineBusinessItem.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l.GetValue<string>("Location").EqualsICIC(binCode));

                if (binCont != null)
                {
                    wmsLineId = (int)binCont["WMSLineNum"];
                }
            }
            else
            {
                // Without bins the scanned value is not compared at all, and the first BinData
                // entry is used.
                var binCont = lineBusinessItem.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault();
                if (binCont != null)
                {
                    wmsLineId = (int)binCont["WMSLineNum"];
                }
            }

            if (wmsLineId != -1)
            {
                var responseLine = new BusinessItemPlaceholder();
                responseLine.BusinessItems.Add(headerBusinessItem);
                responseLine.BusinessItems.Add(lineBusinessItem);
                // The line's Quantity is replaced only when the barcode carried a positive
                // quantity; otherwise the existing value stays.
                if (quantity > 0)
                    lineBusinessItem["Quantity"] = quantity;

                return DoAddNone(lineBusinessItem);
            }
            else
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Bin Code or barcode"));
            }
        }

        [HttpPut]
        [Route("api/ReturnPO/Scanner/ProcessWorkflow")]
        public HttpResponseMessage ScannerProcessItemWorkflow(ScannerPlaceholder scannerData, string printerName = "")
        {
            // Both scanner wrappers pass only the inner placeholder on, so the scanned data itself
            // is ignored here.
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName);
        }


        [HttpPut]
        [Route("api/ReturnPO/Scanner/RefreshItemData")]
        public HttpResponseMessage ScannerRefreshItemData(ScannerPlaceholder scannerData)
        {
            return RefreshItemData(scannerData.PlaceHolder);
        }


        /// <summary>
        /// Builds a fresh line that starts not completed and not highlighted, with FirstLocation
        /// set to the warehouse code; numPerMsr defaults to 1.
        /// </summary>
        private void AddLineToBusinessItem(SubBusinessItem c, string itemCode, string itemName, string whsCode, bool binEnabled, string uom, string manageType, double quantity, double openQuantity, int baseDocEntry, int baseDocLineNum, double numPerMsr = 1)
        {
            var lineProperties = new BusinessProperties
            {
                new BusinessProperty{Name = "Completed", Value = "0"},
                new BusinessProperty{Name = "ItemCode", Value = itemCode},
                new BusinessProperty{Name = "ItemName", Value = itemName},
                new BusinessProperty{Name = "Quantity", Value = quantity},
                new BusinessProperty{Name = "OpenQuantity", Value = openQuantity},
                new BusinessProperty{Name = "WhsCode", Value = whsCode},
                new BusinessProperty{Name = "BinEnabled", Value = binEnabled},
                new BusinessProperty{Name = "UoM", Value = uom},
                new BusinessProperty{Name = "BaseDocEntry", Value = baseDocEntry},
                new BusinessProperty{Name = "BaseDocLineNum", Value = baseDocLineNum},
                new BusinessProperty{Name = "ManageType", Value = manageType},
                new BusinessProperty{Name = "Highlighted", Value = false},
                new BusinessProperty{Name = "FirstLocation", Value = whsCode},
                new BusinessProperty{Name = "NumPerMsr", Value = numPerMsr}
            };

            int wmsLineId = 0;
            if (c.Properties.Count > 0)
                wmsLineId = c.Properties.Max(pr => pr.Properties.GetValue<int>("WMSLineNum")) + 1;

            // WMSLineNum is typed as integer so later GetValue<int> reads, such as the Max above,
            // can read it back.
            lineProperties.Add(new BusinessProperty { Name = "WMSLineNum", Value = wmsLineId, DataType = PropertyDataType.Integer });
            c.Properties.Add(new SubBusinessItemContainer { Properties = lineProperties });
        }

        /// <summary>
        /// Fills a container's sub-lines according to the management type: B for batches, S for
        /// serials, and anything else as a plain item split by bin or held as one warehouse line.
        /// </summary>
        private void FillLineDetailsFromGRPO(CylaLia.Connection.WMSConnection conn,
            CylaLia.BaseLayer.DI.Document_Lines lines, string itemCode, int docEntry, int lineNum,
            SubBusinessItemContainer container, string manageType, bool binEnabled, bool isReq = false)
        {

            var binRefLineId = 0;
            var quantity = lines.InventoryQuantity;
            var whsCode = lines.WarehouseCode;
            var openQty = lines.RemainingOpenQuantity;
            var unitPrice = lines.UnitPrice;
            container.Properties["UnitPrice"] = unitPrice;
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                // Batches are fetched for the purchase-returns transaction and this document line;
                // each batch's on-hand quantity is then copied into its OpenQuantity.
                var batches = Manager.GetListBatchForDocumentAndLineFromGRPO(
                    TransactionWMS.PurchaseReturns, conn, docEntry,
                    lineNum, whsCode, binEnabled);
                // The Revision property comes from the U_Revision user field and is added only
                // when IsPFInstalled is true.
                if (conn.IsPFInstalled) container.Properties.Add(new BusinessProperty
                {
                    Name = "Revision",
                    Value = lines.UserFields.Fields.Item("U_Revision").Value
                });
                // Each batch (and each serial below) becomes a sub-line in the plain line's shape,
                // its stock being the open quantity.
                batches.ForEach(batch => { batch.Header["OpenQuantity"] = batch.Header["OnHandQty"]; container.SubLines.Add(PreparingSubLine(conn, batch.Header["DistNumber"], batch.Header["BinAbsEntry"], batch.Header["OpenQuantity"], binEnabled, whsCode, container.SubLines.Count));});
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                // Serials pass their on-hand quantity straight in as the sub-line's open quantity.
                var serials = Manager.GetListSerialForDocumentAndLineFromGRPO(conn,
                    docEntry, lineNum, whsCode, binEnabled);
                serials.ForEach(serial => { container.SubLines.Add(PreparingSubLine(conn, serial.Header["DistNumber"], serial.Header["BinAbsEntry"], serial.Header["OnHandQty"], binEnabled, whsCode, container.SubLines.Count));});
            }
            else
            {

                var binLocation = true;
                // When isReq is set and bins are on, the allocated bins are added both as bin
                // allocations and as sub-lines, and the document line's own bin allocations are
                // skipped.
                if (isReq & binEnabled)
                {
                    var allocatedBins = Manager.GetListAlocatedBinsFromGRPO(conn, docEntry,
                        lineNum, whsCode, binEnabled);
                    allocatedBins.ForEach(binAllocation => {container.BinAllocations.Add(binAllocation); container.SubLines.Add(binAllocation); });
                    binLocation = false;
                }

                // Otherwise, with bins on, each positive bin allocation on the document line
                // becomes a paired sub-line and bin line.
                if (binEnabled && binLocation)
                {
                    var binAllocations = lines.BinAllocations;
                    var binCount = binAllocations.Count;
                    int binAbsEntry = 0;
                    for (int i = 0; i < binCount; i++)
                    {
                        binAllocations.SetCurrentLine(i);
                        binAbsEntry = binAllocations.BinAbsEntry;
                        // LineId is the index the sub-line will take in SubLines, and it links the
                        // bin line to its sub-line; skipped allocations use up no index.
                        binRefLineId = container.SubLines.Count;
                        var binQty = binAllocations.Quantity;

                        // Allocations of zero or less add nothing.
                        if (binQty <= 0)
                            continue;
                        var prpObj = PreparingSubLine(conn, itemCode, binAbsEntry,
                            binQty, binEnabled, whsCode, binRefLineId);

                        // The bin line's quantity comes from the sub-line's Quantity, which starts
                        // at 0; scanned quantities are added to it later.
                        var binObj = PrepatingBinLine(conn, prpObj["Quantity"],
                            binAbsEntry, binRefLineId);

                        // The item sub-line is pinned to this bin, and its Location shows the
                        // resolved bin code.
                        prpObj["BinAbs"] = binAbsEntry;
                        prpObj["Location"] = binObj["BinCode"];
                        prpObj["LineType"] = "item";
                        container.BinAllocations.Add(binObj);
                        container.SubLines.Add(prpObj);
                    }
                }
                else if (binLocation)
                {
                    var s = new SubBusinessItemContainer();
                    s["DistNumber"] = itemCode;
                    s["BinAbs"] = 0;
                    s["Quantity"] = 0d;
                    s["OpenQuantity"] = openQty;
                    s["Location"] = (binEnabled ? "" : whsCode);
                    // DisplayQty reads scanned over open, for example "0/12" for 12 open,
                    // formatted with the configured quantity format.
                    s["DisplayQty"] =
                        string.Format("{0}/{1}", 0, s["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    binRefLineId = container.SubLines.Count;
                    s["LineId"] = binRefLineId;
                    s["Highlighted"] = false;
                    s["InDb"] = true;
                    s["LineType"] = "item";
                    container.SubLines.Add(s);
                }
            }

            // The line's open quantity is the sum over all sub-lines, e.g. batches with 5 and 7 on
            // hand give 12; with no sub-lines it is 0.
            container.Properties["OpenQuantity"] = container.SubLines.Sum(prp => (double)prp.Properties["OpenQuantity"]);
        }

        /// <summary>
        /// Creates a sub-line with nothing scanned yet: Quantity 0, catch weight 1 and InDb true.
        /// Location is left empty when bins are on, for callers to fill.
        /// </summary>
        private SubBusinessItemContainer PreparingSubLine(CylaLia.Connection.WMSConnection conn, string distNumber,
            int defaultBinAbs, double openQty, bool binEnabled, string whsCode, int binRefLineId)
        {
            var s = new SubBusinessItemContainer();
            s["DistNumber"] = distNumber;
            s["Text"] = Translator.Translate("Quantity");
            s["BinAbs"] = defaultBinAbs;
            s["Quantity"] = 0d;
            s["QuantityCatchWeight"] = 1d;
            s["OpenQuantity"] = openQty;
            s["Location"] = (binEnabled ? "" : whsCode);
            s["DisplayQty"] =
                string.Format("{0}/{1}", 0, s["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
            s["LineId"] = binRefLineId;
            s["Highlighted"] = false;
            s["InDb"] = true;
            return s;
        }

        /// <summary>
        /// Builds the bin-allocation record for a sub-line and resolves the bin's code from its
        /// absolute entry through the connection.
        /// </summary>
        private SubBusinessItemContainer PrepatingBinLine(CylaLia.Connection.WMSConnection conn,
            double quantity, int defaultBinAbs, int binRefLineId)
        {
            var s = new SubBusinessItemContainer();
            s["Quantity"] = quantity;
            s["LineId"] = binRefLineId;
            s["BinAbsEntry"] = defaultBinAbs;
            s["BinCode"] = conn.BinCode(defaultBinAbs);
            return s;
        }

        /// <summary>
        /// For request-based lines only the unit price and, when IsPFInstalled is true, the
        /// revision are set; no sub-lines are built.
        /// </summary>
        private void FillLineDetailsFromRequest(CylaLia.Connection.WMSConnection conn,
            CylaLia.BaseLayer.DI.Document_Lines lines, string itemCode, int docEntry, int lineNum,
            SubBusinessItemContainer container)
        {
            var unitPrice = lines.UnitPrice;
            container.Properties["UnitPrice"] = unitPrice;
            if (conn.IsPFInstalled) container.Properties.Add(new BusinessProperty
                {Name = "Revision", Value = lines.UserFields.Fields.Item("U_Revision").Value});
        }
    }
}
