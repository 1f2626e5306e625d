/*
 * Two warehouse endpoints and two private helpers. GetReturnPOBinLocationListForWhsItem runs a
 * configured custom query for one item's bins and their on-hand quantity, one page at a time. It
 * then subtracts the quantities that the posted transaction has already allocated to each bin,
 * drops bins left at exactly zero, and returns the page as JSON with an X-Pagination header.
 * ScannerCheckWhsHasBinLocations decodes a scanned code into a warehouse or a bin and fills the
 * posted business item. A warehouse code is handed on to CheckWhsHasBinLocations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Mime;
using System.Web.Configuration;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;

namespace CylaLia
{
    public partial class WarehousesController : BaseController
    {
        /// <summary>
        /// Appends one row for the item's default bin in the warehouse, with zero quantities. The
        /// row carries the same header keys as the rows of the bin list.
        /// </summary>
        private static void FillDefaultBin(WMSConnection conn, string itemCode, string whsCode, List<SimpleBusinessItem> list)
        {
            var bi = new SimpleBusinessItem();

            bi.Header["AbsEntry"] = conn.GetDfltBinForItem(whsCode, itemCode);

            // The bin code is looked up from the AbsEntry stored just above, so that line must run
            // first.
            bi.Header["BinCode"] = conn.BinCode(bi.Header.GetValue<int>("AbsEntry"));

            bi.Header["Field1"] = bi.Header["BinCode"];
            bi.Header["Field2"] = 0f;
            bi.Header["OnHandQty"] = 0f;
            bi.Header["WMSLineNum"] = 0;

            list.Add(bi);
        }

        private static string ModifyQueryToNonBlockNegativeInventory(string query)
        {
            // Removes the positive-stock filters from the query text so that bins with zero or
            // negative stock are also returned. Only these exact substrings are removed, so a
            // filter written with other spacing or casing stays in the query.
            return query.Replace("AND T1.\"OnHandQty\" > 0", "").Replace("HAVING SUM(\"Qty\") > 0", "");
        }

        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/GetReturnPOBinLocationListForWhsItem", Name = "ReturnPOBinLocationListForWhsItem")]
        public HttpResponseMessage GetReturnPOBinLocationListForWhsItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var resp = new HttpResponseMessage();

            var conn = Connection;

            BusinessItem transactionHeader = null;
            BusinessItem mainItem = null;
            // The first business item is always the transaction header. The main item is the third
            // item when there are three items, otherwise the second. With fewer than two items,
            // the index access throws.
            if (objects.BusinessItems.Count() == 3)
            {
                transactionHeader = objects.BusinessItems[0];
                mainItem = objects.BusinessItems[2];
            }
            else
            {
                transactionHeader = objects.BusinessItems[0];
                mainItem = objects.BusinessItems[1];
            }


            string itemCode = mainItem["ItemCode"];
            string distNumber = mainItem["DistNumber"];
       
            string type = mainItem["Type"];
            string query = "";

            QueryTypeEnum queryType;
            TransactionWMS transaction = (TransactionWMS)transactionHeader["TransactionWMS"];
            // "BN" selects the batch query and "SN" the serial-number query, ignoring case. Any
            // other type falls back to the plain quantity query.
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                queryType = QueryTypeEnum.Batch;
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                queryType = QueryTypeEnum.SerialNumber;
            else
                queryType = QueryTypeEnum.Quantity;

           // The filter is stored on the main item, which is passed to GetQuery. Single quotes in
           // CardCode are doubled, so A'B becomes A''B inside the SQL literal. When the setting is
           // not Vendor, the empty string adds no restriction.
           var delivery = CustomConfiguration.ReadEnumValue<DisplayDeliveryBatches>("ReturnPODisplayBatches");
            if (delivery == DisplayDeliveryBatches.Vendor)
            {
                mainItem["DisplayDeliveryBatches"] = $"AND T0.\"CardCode\" = '{((string)mainItem["CardCode"])?.Replace("'", "''")}'";
            }
            else
            {
                mainItem["DisplayDeliveryBatches"]  = "";
            }

            query = CustomQueryManager.Manager.GetQuery(conn, Request, transaction, queryType, transactionHeader, mainItem,null, mainItem.UserFields, false);


            int totalPages = 0, totalRows = 0;
            // The offset is zero-based: page 2 with pageSize 10 skips 20 rows. totalRows and
            // totalPages are filled through ref.
            var list = Connection.ExecuteList(query, ref totalRows, ref totalPages, page * pageSize, pageSize);

            if (transactionHeader != null && transactionHeader.Childs.Count > 0)
            {
                // Collects the bin allocations of the transaction's first child lines that belong
                // to the same item code, ignoring case.
                var itemBinAllocations = transactionHeader.Childs[0].Properties.Where(pr => pr.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).SelectMany(pr => pr.BinAllocations);
                // When a distribution number is given, only allocations whose LineId matches a
                // sub-line carrying that number are kept.
                if (!string.IsNullOrEmpty(distNumber))
                {
                    var distLines = transactionHeader.Childs[0].Properties.Where(pr => ((string)pr.Properties["ItemCode"]).Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                        .SelectMany(pr => pr.SubLines.Where(prp => ((string)prp.Properties["DistNumber"]).Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)));
                    var allLineIds = distLines.GroupBy(pr => (int)pr.Properties["LineId"]).Select(pr => pr.Key);
                    itemBinAllocations = itemBinAllocations.Where(pr => allLineIds.Contains((int)pr.Properties["LineId"]));
                }

                // Grouping by bin lets each bin's allocated quantity be summed once below.
                var bins = itemBinAllocations.GroupBy(gsbi => (int)gsbi["BinAbsEntry"]);

                var allbinAbs = bins.Select(b => b.Key);

                // Only rows for bins that already have allocations are adjusted. All other rows
                // keep the quantity the query returned.
                var itemsOnHandQtyList = list.Where(sbi => allbinAbs.Contains((int)sbi.Header["AbsEntry"])).ToList();
                var listFieldsNameToChangeQty = ItemQuantityTools.ListFieldsNameToChangeQty(list);

                var toRemove = new List<SimpleBusinessItem>();

                itemsOnHandQtyList.ForEach(sbi =>
                {
                    int binabs = sbi.Header["AbsEntry"];
                    var onBin = bins.First(b => b.Key == binabs);
                    double alreadyTaken = onBin.Sum(gsbi => (double)gsbi["Quantity"]);

                    double onHand = sbi.Header["OnHandQty"];
                    // Example: OnHandQty 12 with allocations of 5 and 4 on the bin leaves 3. That
                    // value also overwrites every quantity field reported by
                    // ListFieldsNameToChangeQty.
                    double newQty = onHand - alreadyTaken;
                    sbi.Header["OnHandQty"] = newQty;
                    // The test is an exact double comparison, so only a result of exactly zero
                    // removes the row. A negative result stays in the list.
                    if (newQty == 0)
                        toRemove.Add(sbi);
                    else
                    {
                        foreach (string fieldName in listFieldsNameToChangeQty)
                        {
                            sbi.Header[fieldName] = newQty;
                        }
                    }
                });
                
                // Rows are removed only after all adjustments are done. The pagination header
                // below still uses the totals counted by the query.
                toRemove.ForEach(sbi => { list.Remove(sbi); });
            }
            
            resp.Headers.Add("X-Pagination",
                ResponseTools.GetPaginationHeaderString(Request, "ReturnPOBinLocationListForWhsItem", page, pageSize, totalPages, totalRows));
            resp.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new JsonMediaTypeFormatter());
            
            return resp;
            }


        [HttpPut]
        [Route("api/warehouses/ScannerCheckWhsHasBinLocations")]
        [SupportedScanningSegments(new string[] { "BinOrWhs" })]
        public HttpResponseMessage ScannerCheckWhsHasBinLocations(ScannerPlaceholder scannerData)
        {
            var connection = Request.GetWMSConnection(true);
            // The decoder is chosen from the scanner data and the connection's token and HANA
            // flag.
            var _decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, connection.Token, connection.IsHana);

            var parseSucces = _decoder.Parse(new string(scannerData.ScannerData.RawData));

            string whsCode = "";
            string binOrWhsCode = "";
            
            // If the decoder finds no warehouse-and-bin identifier, the whole raw scan is used as
            // the code.
            if (_decoder.HasValue(SupportedApplicationIdentifier.WarehouseAndBin))
                binOrWhsCode = _decoder.GetValue(SupportedApplicationIdentifier.WarehouseAndBin);
            else
                binOrWhsCode = _decoder.RawData;



            // The scanned code may be a bin, a barcode or a warehouse code. If no warehouse code
            // can be resolved from it, the request fails with a translated exception.
            if (!string.IsNullOrEmpty(whsCode = connection.WhsCodeFromBinOrBarOrWhsCode(binOrWhsCode)))
            {
                var scannedItem = scannerData.BusinessItem;
                scannedItem["WhsCode"] = whsCode;
                if (connection.IsBin(binOrWhsCode))
                {

                    // The bin entry is resolved within the found warehouse and copied to
                    // BinAbsEntryScanner. The bin code is then read back from that entry.
                    scannedItem["BinAbsEntry"] = connection.BinAbsEntry(binOrWhsCode, whsCode);
                    scannedItem["BinAbsEntryScanner"] = scannedItem["BinAbsEntry"];
                    scannedItem["BinCode"] = connection.BinCode((int)scannedItem["BinAbsEntry"]);
                    // ShowBinEntry is true only for Receipt_Factory transactions.
                    scannedItem["ShowBinEntry"] = (TransactionWMS)scannedItem["TransactionWMS"] == TransactionWMS.Receipt_Factory;

                    var response = new HttpResponseMessage(HttpStatusCode.OK);
                    // The updated item is serialized with Newtonsoft into string content, not
                    // through the JSON media formatter.
                    response.Content = new StringContent(JsonConvert.SerializeObject(scannedItem));
                    return response;
                }
                else
                {
                    // A warehouse code that is not a bin goes to CheckWhsHasBinLocations, which
                    // builds the response.
                    return CheckWhsHasBinLocations(scannedItem);
                }

            }
            else
                throw new Exception(Translator.Translate("Incorrect WhsCode"));
        }
    }
}
