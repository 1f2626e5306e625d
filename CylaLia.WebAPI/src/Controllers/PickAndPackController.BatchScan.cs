/*
 * Handles a batch-number scan for a pick-and-pack line. It decodes the raw scan and takes the
 * batch from the barcode's batch segment, falling back to the plain scanner value. The batch is
 * then checked against the pick-list query and the batch queue, and the available stock is looked
 * up in the line's bin or in its warehouse. The header item (index 0) supplies the transaction and
 * the line properties. The line item (index 1) is updated in place, passed to SetQty and
 * UpdateValuesFromBase, and returned as JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.WebAPI.Model.Document;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        // PUT api/pickandpack/pickbatchscan
        [HttpPut]
        [Route("api/pickandpack/pickbatchscan")]
        [CylaLia.WMS.API.Attributes.Barcoder.SupportedScanningSegmentsAttribute(new string[] { "BatchNumber" })]
        public HttpResponseMessage BatchScan(ScannerPlaceholder scannerData, string scannerValue = "",
            bool ignoreQuestion = false)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
           
            BusinessItem businessItemHeader = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem businessItem = scannerData.PlaceHolder.BusinessItems[1];
            BarcodeDecoder decoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            bool result = decoder.Parse(new string(scannerData.ScannerData.RawData));
            string batchNumber = "";
            double availStock = 0.0;
            
              
                string itemCode = businessItem["ItemCode"];

                double qty = decoder.GetQuantity();
                string uom = businessItem.GetValue<string>("UoM");

                // A decoded batch segment takes priority; otherwise the whole scanner value is
                // treated as the batch, so a plain batch label with no identifiers still works.
                if (decoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                    batchNumber = decoder.GetBatch();
                else
                    batchNumber = scannerData.ScannerData.ScannerValue;

                if (!string.IsNullOrEmpty(batchNumber))
                {
                    CylaLia.Connection.WMSConnection wmsConnection = Request.GetWMSConnection(true);
                    // The batch is stored on the line before the query check, queue check and
                    // stock lookups below, which all receive this line item.
                    businessItem["DistNumber"] = batchNumber;
                    string whsCode = businessItem["WhsCode"];
                    bool binEnabled = wmsConnection.BinEnabled(whsCode);

                    TransactionWMS transactionWMS = businessItemHeader["TransactionWMS"];
                    
                    // The PF query variant is chosen only when the connection reports PF
                    // installed.
                    CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum queryTypeEnum = wmsConnection.IsPFInstalled ? CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.BatchPickListLinesPF : CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.BatchPickListLinesNonPF;

                    businessItem["StatusBatchForTransaction"] = CylaLia.Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(wmsConnection, transactionWMS, "T0");
                    businessItem["WMSSettingQueueByBatch"] = Base.Tools.BatchTools.Manager.GetOrderByQueryBatchQueue(wmsConnection, itemCode, "T0");
                    // A failed check throws an exception instead of returning an error response
                    // like the other failure paths do.
                    if (!CustomQueryManager.Manager.ValidScannerValue(batchNumber, wmsConnection, Request, transactionWMS, queryTypeEnum, businessItemHeader, businessItem, null, businessItem.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect BatchNumber"));

                    // Passing ignoreQuestion lets the caller re-send the scan after answering a
                    // queue question. Whenever StatusReturnMessage is set, that message is
                    // returned as-is and no stock is read.
                    var messages = CylaLia.Base.BatchManager.BatchManager.Manager.CheckBatchQueue(Connection, businessItemHeader, null, transactionWMS, itemCode, batchNumber, ignoreQuestion, whsCode, "");
                    if (messages.StatusReturnMessage)
                        return messages.MessageReturn;

                    // The line's properties are matched by WMSLineNum among the first child's
                    // properties. If there is no match, numPerMsr falls back to 1, for example a
                    // line with no entry uses a factor of 1.0.
                    SubBusinessItemContainer properties = businessItemHeader.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == businessItem["WMSLineNum"]);
                    double numPerMsr = properties != null ? properties.GetValue<double>("NumPerMsr", 1) : 1.0;

                    // Bin-enabled warehouses read stock for the line's BinAbsEntry only; otherwise
                    // stock is read for the whole warehouse.
                    if (binEnabled)
                    {
                        businessItem["ShowBinSelection"] = false;
                        int binAbsEntry = businessItem["BinAbsEntry"];
                        availStock = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForBin(wmsConnection, transactionWMS, batchNumber, itemCode, binAbsEntry, numPerMsr, -1, false, true, -1, "", true);
                        businessItem["StockQuantity"] = availStock;
                    }
                    else
                    {
                        availStock = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForWhs(wmsConnection, transactionWMS, batchNumber, itemCode, whsCode, numPerMsr, -1, "");
                        businessItem["StockQuantity"] = availStock;
                    }

                }
                else
                    return ResponseTools.GetErrorResponse("Scanned barcode does not contain valid batch");


            
            // This is reached only with a non-empty batch, because an empty batch has already
            // returned an error. Zero or negative stock is refused.
            if(availStock <= 0)
                return ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), batchNumber));

            // The quantity is set only after the batch and its stock have been written onto the
            // line.
            SetQty(businessItemHeader, businessItem);
            UpdateValuesFromBase(businessItem);
          
            response.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

      
    }
}
