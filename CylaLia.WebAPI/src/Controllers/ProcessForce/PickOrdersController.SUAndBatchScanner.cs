/*
 * Handles pick-order scanner input for storage units (SUs), manufacturing order (MOR) document
 * numbers and batch numbers. Each endpoint decodes the scanned data with a BarcodeDecoder, checks
 * it against the database and custom-query rules, and returns the business item as JSON or an
 * error response. suScan first checks that the SU can be used; ProcessScannedSU then attaches it
 * to the pick order, fills QuantityInSU on matching lines, adds an SU line when needed and runs
 * checkpoint validation. suScan then calls Post with Draft set to true. ScanAddNewMor resolves an
 * MOR with status RL or ST and passes it to AddNewMor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Barcode.Decoder;
using SAPbobsCOM;
using System.Net.Http.Formatting;
using CylaLia.Base.BatchManager;
using BatchTools = CylaLia.Base.Tools.BatchTools;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {

        private void ProcessScannedSU(WMSConnection conn, BusinessItem parent, string lplCode)
        {
            SUTools suTools = new SUTools();

            // The SU comes back as a dynamic value and is cast to BusinessItem below to reach its
            // child lines.
            dynamic su = LicensePlates.LicensePlateManager.GetLicensePlate(conn, lplCode, false);
            bool check = true;
            BusinessItemTools.AddSUToParent(parent, su, check);
            su["SUAction"] = 1.ToString();
            // Because isStatic is fixed to true, the checkpoint type chosen below is always
            // StaticCheckPointPick.
            bool isStatic = true;
            string suWhsCode = (string)su["WhsCode"];
            // The SU's warehouse must match the warehouse of at least one pick order line, or the
            // scan is rejected with a translated exception.
            if (!parent.Childs[0].Properties.Any(l => l.GetValue<string>("Whscode").Equals(suWhsCode)))
                throw new Exception(Translator.Translate("Selected SU could not be used on this pick order"));
            var suItems = ((BusinessItem)su).Childs[0].Properties.Select(l => l.GetValue<string>("ItemCode")).ToList();
            var pickOrderitems = parent.Childs[0].Properties.Select(l => l.GetValue<string>("ItemCode")).ToList();
            // Every distinct SU item must also be on the pick order. For example, an SU holding
            // items A and B against order lines A and C gives an intersection of {A}. Its count of
            // 1 differs from 2, so the SU is rejected.
            if (suItems.Distinct().Intersect(pickOrderitems.Distinct()).Count() != suItems.Distinct().Count())
                throw new Exception(Translator.Translate("Selected SU could not be used on this pick order"));

            // Pick order lines whose item, warehouse and unit appear in the SU get QuantityInSU
            // set to the summed SU quantity for that combination, with units compared after
            // trimming. For example, SU lines of 5 and 3 for item A in the same warehouse and unit
            // give QuantityInSU 8.
            List<ItemIndex> listItemCodeInSU = new List<ItemIndex>();
            suTools.ListItemInSU(su, listItemCodeInSU);
            parent.Childs[0].Properties.Where(l => listItemCodeInSU.Contains(new ItemIndex(l.GetValue<string>("ItemCode"), l.GetValue<string>("WhsCode"), l.GetValue<string>("Uom"))))
                .ToList().ForEach(l => l["QuantityInSU"] = ((BusinessItem)su).Childs[0].Properties.Where(n => n.GetValue<string>("ItemCode").Equals(l.GetValue<string>("ItemCode"))
                                                                                   && l.GetValue<string>("WhsCode").Equals(n.GetValue<string>("WhsCode"))
                                                                                   && l.GetValue<string>("Uom").Trim().Equals(n.GetValue<string>("Uom").Trim()))
                                                                                 .Sum(n => n.GetValue<double>("Quantity")));
            // Only the item of the SU's first line is looked up, and a line already marked
            // ScannedState "1" is skipped.
            var selectedItem = parent.Childs[0].Properties.FirstOrDefault(l => l.GetValue<string>("ItemCode").Equals(((BusinessItem)su).Childs[0].Properties.FirstOrDefault().GetValue<string>("ItemCode"))
                                                                               && !l.GetValue<string>("ScannedState").Equals("1"));
            if (selectedItem == null)
            {
                // If no unscanned line exists for that item, a new SU line is added to the pick
                // order's children. It uses the SU's code, its first item and its warehouse as
                // both warehouse arguments.
                BusinessItemTools.AddLineToBusinessItem(parent.Childs[0], su["SUCode"], ((BusinessItem)su).Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"], su["WhsCode"],
                    parent["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");
            }

            // These properties identify the pick order (DocEntry, defaulting to 0) and the SU's
            // ParentWMSLineNum (defaulting to -1) for the checkpoint validation.
            BusinessProperties updateProperties = new BusinessProperties();
            updateProperties.Add(new BusinessProperty() { Name = "PickOrderDocEntry", Value = parent.GetValue<int>("DocEntry", 0) });
            updateProperties.Add(new BusinessProperty() { Name = "LineNum", Value = ((BusinessItem)su).GetValue<int>("ParentWMSLineNum", -1) });

            SubBusinessItemContainer itemDetail = new SubBusinessItemContainer
            {
                Properties = updateProperties
            };
            CheckPointTypeEnum checkPointType = isStatic ? CheckPointTypeEnum.StaticCheckPointPick : CheckPointTypeEnum.IndividualCheckPointPick;
            // This uses the controller's Connection rather than the conn parameter, and takes the
            // transaction type from the parent item.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)parent["TransactionWMS"], checkPointType, parent, (BusinessItem)su, itemDetail);

        }

        /// <summary>
        /// Decodes a document number and looks up a matching MOR with status RL or ST. If the
        /// number does not parse, TryParse leaves it at 0, and that value is still queried.
        /// </summary>
        [HttpPut]
        [Route("api/pickorders/scanaddnewmor")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScanAddNewMor(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            HttpResponseMessage msg = new HttpResponseMessage();

            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            WMSConnection conn = Connection;
            BusinessItem businessItem = scannerData.BusinessItem;
            TransactionWMS transactionWMS = (TransactionWMS)businessItem["TransactionWMS"];

            decoder.Parse(scannerData.ScannerData.RawData);
            string docNumber = decoder.GetDocNumber();
            int docNumberValue;
            int.TryParse(docNumber, out docNumberValue);

            // docNumberValue is an int, so only digits are formatted into the SQL text.
            String sql = "SELECT \"DocEntry\" FROM \"@CT_PF_OMOR\" WHERE (\"U_Status\" = 'RL' OR \"U_Status\" = 'ST') AND ";
            // The configuration flag chooses whether the scanned number is matched against DocNum
            // or DocEntry.
            if (CustomConfiguration.ReadBoolValue("PFPickOrderScanDocNumBaseDocument"))
                sql += String.Format("\"DocNum\" = {0}", docNumberValue);
            else
                sql += String.Format("\"DocEntry\" = {0}", docNumberValue);

            int DocEntry = conn.ExecuteScalar<int>(sql);

            // A result of 0 counts as not found; the && stops the custom query validation from
            // running in that case.
            if (DocEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(DocEntry.ToString(), conn, Request, transactionWMS, QueryTypeEnum.ScanByDocNumInCreationMode_Mor, businessItem, null, null, businessItem.UserFields))
            {
                // MorDocEntry is set on the item before AddNewMor receives it.
                businessItem["MorDocEntry"] = DocEntry;
                return AddNewMor(scannerData.BusinessItem, DocEntry);
            }
            else
            {
                msg = ResponseTools.GetErrorResponse(Translator.Translate("Not valid MOR number scanned"));
                return msg;
            }
        }

        /// <summary>
        /// Expects PlaceHolder.BusinessItems to hold at least two entries. Entry 0 is the selected
        /// item used for validation, and entry 1 is the line that gets updated and returned.
        /// </summary>
        [HttpPut]
        [Route("api/pickorder/BatchScanner")]
        [SupportedScanningSegments("BatchNumber", "Quantity")]
        public HttpResponseMessage BatchScanner(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection conn = Connection;
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            decoder.Parse(scannerData.ScannerData.RawData);
            var selectedItem = scannerData.PlaceHolder.BusinessItems[0];
            var item = scannerData.PlaceHolder.BusinessItems[1];
            string batchNumber = decoder.GetBatch();
            String itemCode = item["ItemCode"];
            double quantity = decoder.GetQuantity();
            // A decoded quantity replaces the line quantity only when it is positive, so a barcode
            // without a quantity keeps the existing value.
            if (quantity > 0) item["Quantity"] = quantity;

            // When the barcode has no batch segment, the raw scannerValue is used only if the
            // connection recognises it as a batch number.
            if (string.IsNullOrEmpty(batchNumber) && conn.IsBatchNumber(scannerValue))
                batchNumber = scannerValue;

            if (!string.IsNullOrEmpty(batchNumber))
            {
                item["DistNumber"] = batchNumber;
            }
            // The query type depends on whether ProcessForce is installed: ScanBatch_Mor if it is,
            // otherwise ScanBatch_Wor.
            var queryType = conn.IsPFInstalled ? QueryTypeEnum.ScanBatch_Mor : QueryTypeEnum.ScanBatch_Wor;
            // These query fragments are stored on the item, which goes into the validation call
            // below and into the response.
            item["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(conn, TransactionWMS.PickList, "T0");
            item["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(conn, itemCode, "T0");

            // The batch must exist for this item code; a batch number registered only for another
            // item gives BatchAbs 0 and is rejected.
            bool containsBatch = !String.IsNullOrEmpty(batchNumber) && conn.BatchAbs(itemCode, batchNumber) != 0;

            if (!containsBatch || !CustomQueryManager.Manager.ValidScannerValue(batchNumber, conn, Request, TransactionWMS.PickList, queryType, selectedItem, item, null, item.UserFields))
                return ResponseTools.GetErrorResponse("Invalid Batch Number");

            msg.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Uses the controller's Decoder directly rather than BarcoderSelector. Takes the batch
        /// from its batch identifier when present, otherwise the whole raw data.
        /// </summary>
        [HttpPut]
        [Route("api/pickorder/ScannerBatchList")]
        public HttpResponseMessage ScannerBatchList(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection conn = this.Request.GetWMSConnection();

            var selectedItem = scannerData.BusinessItem;
            TransactionWMS transaction = BusinessItemTools.GetTransactionWMS(selectedItem);
            BarcodeDecoder decoder = Decoder;
            bool isDecoded = decoder.Parse(new string(scannerData.ScannerData.RawData));
            string batch = "";
            string itemCode = selectedItem["ItemCode"];
            string whsCode = selectedItem["WhsCode"];

            if (decoder.HasValue(SupportedApplicationIdentifier.BatchNum))
                batch = decoder.GetBatch();
            else
                batch = decoder.RawData;

            // An unknown batch returns an error; otherwise DistNumber is set and the item is
            // echoed back.
            if (!CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.IsBatchNumber(conn, batch))
                return ResponseTools.GetErrorResponse("Batch doesn't exist");
            else
            {
                selectedItem["DistNumber"] = batch;
                // A bin is looked up only when the item requests the batch queue and the warehouse
                // uses bins. The first bin for the batch is picked according to the queue type.
                if ((bool)selectedItem["ShowBatchQueue"] && conn.BinEnabled(whsCode))
                    selectedItem["BinAbsEntry"] = CylaLia.Base.Tools.ItemQuantityTools.ManageBatch.Manager.GetFirstBinAbsForBatchBasedOnQueueType(transaction, conn, itemCode, batch, whsCode, selectedItem);

                msg.Content = new ObjectContent<BusinessItem>(selectedItem, new JsonMediaTypeFormatter());
                return msg;
            }

        }

        /// <summary>
        /// Requires the selected item to already have child lines; otherwise it returns a 500 with
        /// a translated message.
        /// </summary>
        [HttpPut]
        [Route("api/pickorder/suscan")]
        [SupportedScanningSegments("SUCode", "SSCC")]
        public HttpResponseMessage suScan(ScannerPlaceholder valu, string scannerValue = "")
        {
            var selectedItem = valu.BusinessItem;
            var msg = new HttpResponseMessage(HttpStatusCode.OK);
            if (selectedItem.Childs == null || selectedItem.Childs.Count == 0)
            {
                msg.StatusCode = HttpStatusCode.InternalServerError;
                msg.Content = new StringContent(Translator.Translate("Please select manufacturing order first"));
                return msg;
            }
            // The response wraps the same selectedItem instance that ProcessScannedSU and Post
            // work on below.
            msg.Content = new ObjectContent<BusinessItem>(selectedItem, new JsonMediaTypeFormatter());
            WMSConnection conn = this.Request.GetWMSConnection();
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, valu, Connection.Token, Connection.IsHana);

            // This endpoint parses scannerValue rather than scannerData.RawData as the other
            // endpoints do.
            bool isDecoded = decoder.Parse(scannerValue);
            string lplCode = LicensePlates.LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, conn, false);

            // Exceptions thrown by ProcessScannedSU are not caught here and leave the action
            // unhandled.
            if (LicensePlates.LicensePlateManager.IsSUAvailbleForOperation(conn, lplCode, false))/*Check if scanned SU exist*/
                ProcessScannedSU(conn, selectedItem, lplCode);
            else
            {
                HttpResponseMessage msg2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                msg2.Content = new StringContent(Translator.Translate("Not valid SU code"));
                return msg2;
            }

            // Post runs only after the SU has been processed without an exception.
            Post(selectedItem, "", "", Draft: true);
            return msg;
        }

    }
}
