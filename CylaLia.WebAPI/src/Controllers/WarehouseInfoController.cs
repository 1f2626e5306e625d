/*
 * Serves the warehouse-information screens of a Web API, working over the request's Connection.
 * Workflow picks a branch from the id. Each branch pairs a business item with a workflow XML file,
 * and the result comes back through ResponseTools. GetItemInfoLocationsListWithQty runs a paged
 * custom query for stock locations. The two scan actions decode a barcode, resolve it against the
 * database and validate it. ItemScan then calls Workflow directly on its "iteminfoitemdetails"
 * branch, while BinOrWhsScan redirects to the "warehousesworkflow" route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System.Xml.Linq;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Connection;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class WarehouseInfoController : BaseController
    {
        [HttpGet()]
        [HttpPut()]
        [Route("api/whsinfo/workflow/{id}")]
        public HttpResponseMessage Workflow([FromBody] Model.BusinessItem.BusinessItem bi, string id = "")
        {


            // The id is compared case-insensitively. Any id that matches no branch, including the
            // default empty string, ends in the 204 No Content response at the bottom.
            if (id.Equals("ItemInfo", StringComparison.InvariantCultureIgnoreCase))
            {
                var boPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");
                // No initial values are passed, so the business item starts only from the
                // "iteminfo" section of the definition file.
                var bo = GetBusinessObject(boPath, null, "iteminfo");
                var item = new Model.BusinessItem.BusinessItem(bo);
                item["TransactionWMS"] = TransactionWMS.ItemInfo;
                var workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(-1, -1, ""), "WarehouseInfo/ItemInfo.xml");
                var w = GetWorkflow(workflowPath, item);

                return ResponseTools.GetWorkflowResponse(w);
            }
            else if (id.Equals("whsinfo", StringComparison.InvariantCultureIgnoreCase))
            {
                var boPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");
                // This branch reads the same definition file with an empty section name. It sets
                // ItemInfoMultipleBins instead of ItemInfo as the transaction type.
                var bo = GetBusinessObject(boPath, null, "");
                var item = new Model.BusinessItem.BusinessItem(bo);
                item["TransactionWMS"] = TransactionWMS.ItemInfoMultipleBins;
                var workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(-1, -1, ""), "WarehouseInfo/WarehouseInfo.xml");
                var w = GetWorkflow(workflowPath, item);

                return ResponseTools.GetWorkflowResponse(w);
            }
            else if (id.Equals("iteminfoitemdetails", StringComparison.InvariantCultureIgnoreCase))

            {
                var boPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");
                var dictionary = new Dictionary<string, object>();
                // The body must be non-null and carry ItemCode in its header, as ItemScan sets it.
                // A null lookup result means the item is unknown, and a translated error response
                // is returned instead of a workflow.
                var item = ItemsExtensions.GetItemDetails(Connection, bi.Header.GetValue<String>("ItemCode"));
                if (item == null)
                {
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Item '{0}' not found on the list"), bi["ItemCode"]));
                }
                else
                {
                    // Each header property of the found item is copied by name into the initial
                    // values for the business object. The indexer overwrites any repeated name
                    // instead of throwing.
                    foreach (var prop in item.Header)
                    {
                        dictionary[prop.Name] = prop.Value;
                    }
                }

                var bo = GetBusinessObject(boPath, dictionary, "iteminfoitemdetails");
                var itemDetails = new Model.BusinessItem.BusinessItem(bo);
                itemDetails["TransactionWMS"] = TransactionWMS.ItemInfo;
                var workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(-1, -1, ""), "WarehouseInfo/iteminfoitemdetails.xml");
                var workflow = GetWorkflow(workflowPath, itemDetails);
                return ResponseTools.GetWorkflowResponse(workflow);

            }
            else if (id.Equals("serializationinfo", StringComparison.InvariantCultureIgnoreCase))
            {
                // This item is built without a business object definition. It carries only the
                // transaction type and an empty SerialCode.
                var item = new Model.BusinessItem.BusinessItem();
                item["TransactionWMS"] = TransactionWMS.SerialNumberDetails;
                item["SerialCode"] = "";
                var workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(-1, -1, ""), "WarehouseInfo/serialization/serializationinfo.xml");
                var w = GetWorkflow(workflowPath, item);

                return ResponseTools.GetWorkflowResponse(w);
            }
            else
                return new HttpResponseMessage(HttpStatusCode.NoContent);



        }

        [HttpGet()]
        [HttpPut()]
        [Route("api/whsinfo/GetItemInfoLocationsListWithQty", Name = "ItemInfoLocationsListWithQty")]
        public HttpResponseMessage GetItemInfoLocationsListWithQty([FromBody]Model.BusinessItem.BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            var connection = Connection;
            // The cast requires the body to carry a TransactionWMS value. That value, together
            // with the request, selects which custom query is returned.
            var type = (TransactionWMS)value["TransactionWMS"];
            var query = CustomQueryManager.Manager.GetQuery(connection, base.Request, type,
                QueryTypeEnum.WarehousesInfo, value);

            // When negative inventory is allowed, the on-hand filters are loosened so that rows
            // with negative stock are listed as well.
            bool isNegativeBlocked = connection.IsBlockNegativeInventoryBy();
            if (!isNegativeBlocked)
                query = ModifyQueryForAllowNegativeInventory(query);
            int TotalCount = 0, TotalPageCount = 0;
            List<SimpleBusinessItem> result;
            // The row offset is page times pageSize. For example, page 2 with pageSize 10 starts
            // at row 20. TotalCount and TotalPageCount are filled through the ref arguments.
            result = base.Connection.ExecuteList(query, ref TotalCount, ref TotalPageCount, page * pageSize, pageSize);

            // The route name matches the Name on this action's Route attribute, so the pagination
            // links can point back to this endpoint.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ItemInfoLocationsListWithQty",
                page, pageSize, TotalPageCount, TotalCount));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), result.ToArray(),
                new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        private static string ModifyQueryForAllowNegativeInventory(string query)
        {
            // This is a plain text substitution, so only the exact spellings with one space around
            // the operator change. For example, T1."OnHand" > 0 becomes T1."OnHand" <> 0. The
            // first pattern cannot hit OnHandQty, because a quote follows OnHand in it.
            return query.Replace("T1.\"OnHand\" > 0", "T1.\"OnHand\" <> 0").Replace("T1.\"OnHandQty\" > 0", "T1.\"OnHandQty\" <> 0");
        }

        [HttpPut]
        [Route("api/whsinfo/scan/item")]
        [SupportedScanningSegments("ItemCode")]
        public HttpResponseMessage ItemScan([FromBody] ScannerPlaceholder scannerData)
        {
            Model.BusinessItem.BusinessItem d = scannerData.BusinessItem;

            // The decoder is chosen from the scanner data, the connection token and whether the
            // connection is HANA.
            var barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcodeDecoder.Parse(scannerData.ScannerData.RawDataString);
            // The item identifier from the barcode is resolved first. If that gives an empty code,
            // the whole raw scan is tried as an item code instead.
            var itemCode = barcodeDecoder.GetItemCodeIdentifier();
            itemCode = ItemsExtensions.GetItemCode(Connection, itemCode, "");
            if (string.IsNullOrEmpty(itemCode))
                itemCode = ItemsExtensions.GetItemCode(Connection, barcodeDecoder.RawData, "");

            // Both checks throw a translated Exception instead of returning an error response. The
            // existence check comes first, then the custom-query check for whether the item is in
            // stock.
            if (!Base.Extensions.Warehouse.WarehouseExtensions.ItemExists(Connection, itemCode))
            {
                throw new Exception(Translator.Translate("Invalid Item Code"));
            }
            if (!Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(itemCode.ToString(), Connection, Request,
                TransactionWMS.ItemInfo, QueryTypeEnum.WarehousesInfoSearchItem, d))
            {
                throw new Exception(string.Format(Translator.Translate("Item not in stock: {0}"), itemCode));
            }

            d["ItemCode"] = itemCode;

            // The scanned business item is passed as the body, so the item-details branch reads
            // the ItemCode set just above.
            return Workflow(d, "iteminfoitemdetails");
        }

        [HttpPut]
        [Route("api/whsinfo/itemdetails/scan/binorwhs")]
        [SupportedScanningSegments("BinOrWhs")]
        public IHttpActionResult BinOrWhsScan([FromBody] ScannerPlaceholder scannerData)
        {
            var d = scannerData.BusinessItem;

            var barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            barcodeDecoder.Parse(scannerData.ScannerData.RawDataString);
            var code = "";
            // A bin/warehouse identifier in the barcode takes priority. Otherwise the whole raw
            // scan is treated as the location code.
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.Bin_Warehouse))
            {
                code = barcodeDecoder.GetValue(SupportedApplicationIdentifier.Bin_Warehouse);
            }
            else
            {
                code = barcodeDecoder.RawData;
            }

            bool isBin = WarehouseExtensions.IsBin(Connection, code);
            string whsCode = code;
            string binCode = "";
            int absEntry = 0;
            // For a bin, the warehouse comes from the bin and absEntry identifies it; for a
            // warehouse, absEntry stays 0, which the redirect passes as binAbs.
            if (isBin)
            {
                absEntry = WarehouseExtensions.BinAbsEntry(Connection, code, "");
                binCode = WarehouseExtensions.BinCode(Connection, absEntry);
                whsCode = WarehouseExtensions.WhsCodeFromBin(Connection, code);
            }
            else
                binCode = code;

            // binCode holds the bin code for a bin, or the scanned warehouse code otherwise, so
            // one validation covers both kinds of location.
            if (!Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(binCode, Connection, Request,
                    TransactionWMS.ItemInfo,
                    QueryTypeEnum.WarehousesInfo, d))
                throw new Exception(Translator.Translate("Invalid Location Code"));

            // ItemCode is taken from the posted business item. For example, scanning the warehouse
            // WH01 redirects with whsCode WH01 and binAbs 0.
            var result = RedirectToRoute("warehousesworkflow", new { id = "route", ItemCode = d["ItemCode"], whsCode = whsCode, binAbs = absEntry });

            return result;
        }
    }
}
