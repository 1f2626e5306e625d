/*
 * Builds and enriches the sub-lines (batch, serial or bin rows) that sit under a goods receipt
 * line, and exposes two scanner endpoints that resolve an item and pass it on to AddNewItem.
 * GetChildsLine wraps a line's existing sub-lines in one "BinData" item and fills in the display
 * properties they lack. AddNewSubLine turns a scanned item into a new sub-line, numbered after the
 * existing ones, and runs batch or serial validation depending on the item's Type. Both endpoints
 * choose a barcode decoder for each request from the scanner data and the connection before
 * forwarding.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using Microsoft.CSharp.RuntimeBinder;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Attributes.Barcoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        private SubBusinessItem GetChildsLine(WMSConnection conn, SubBusinessItemContainer line)
        {
            // The sub-lines are carried as the Properties of one "BinData" item rather than as
            // separate items.
            var binData = new SubBusinessItem
            {
                Id = "BinData",
            };
            binData.Properties.AddRange(line.SubLines);

            binData.Properties.ForEach(itm =>
            {
                // Highlighted, WMSLineNum and Location are added only when absent, so values
                // already present are kept; DisplayQty is added on every call.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                    itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                    itm.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });

                // DisplayQty is the Quantity rendered with the configured quantity number format.
                itm.Properties.Add(new BusinessProperty
                {
                    Name = "DisplayQty",
                    Value = itm.Properties["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)
                });

                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                {
                    // A bin allocation with the same LineId supplies the location: its BinAbsEntry
                    // is converted to a bin code. With no matching allocation, the parent line's
                    // WhsCode is used instead.
                    if (line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                    {
                        var alloc = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);

                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = conn.BinCode(alloc.GetValue<int>("BinAbsEntry")) });
                    }
                    else
                    {
                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = line["WhsCode"] });
                    }
                }
            });

            return binData;
        }

        /// <summary>
        /// Builds the new sub-line from the fields of "from" and its header. "itm" is read only to
        /// number the new row, and "to" is written only for batches.
        /// </summary>
        private SubBusinessItemContainer AddNewSubLine(WMSConnection conn, BusinessItem to, BusinessItem from, SubBusinessItemContainer itm)
        {
            var line = new SubBusinessItemContainer();

            int wmsLineNum = from["WMSLineNum"];
            string itemCode = from["ItemCode"];
            string watrehouse = from["WhsCode"];
            string type = from["Type"];
            bool binEnabled = from["BinEnabled"];

            // A serial number always counts as one unit, so an SN scan with Quantity 5 still
            // yields a quantity of 1.
            var qty = (double)(type.Equals("SN") ? 1 : from["Quantity"]);
            var qtyCatch = (double)from["QuantityCatchWeight"];

            // The bin's absolute entry is looked up from the header's BinCode and WhsCode, then
            // written back into the header as well as the local variable.
            int binAbsEntry = from.Header["BinAbsEntry"] = conn.BinAbsEntry(from.Header.GetValue<string>("BinCode"), from.Header.GetValue<string>("WhsCode"));
            string distNumber = from.Header["DistNumber"];

            line["Quantity"] = qty;
            line["QuantityCatchWeight"] = qtyCatch;
            line["OpenQuantity"] = 0;
            line["DisplayQty"] = line["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
            line["DistNumber"] = distNumber;
            line["BinAbs"] = binAbsEntry;
            // A bin-enabled item shows its bin code as the location; any other item shows its
            // warehouse code.
            line["Location"] = binEnabled ? from["BinCode"] : watrehouse;

            int lineNum = 0;
            // The new LineId is one above the highest existing LineId. With existing rows 0, 1 and
            // 4 it is 5, and with no rows it is 0.
            line["LineId"] = lineNum = itm.SubLines.Count > 0 ? itm.SubLines.Max(prp => (int)prp["LineId"]) + 1 : 0;
            line["InDb"] = false;
            if (type.Equals("BN"))
            {
                if (conn.IsPFInstalled)
                {
                    // With PF installed, the revision values are copied into the user fields
                    // before the required-field check, so they are validated and carried onto the
                    // sub-line.
                    from.UserFields["Revision"] = from["Revision"];
                    from.UserFields["RevisionDesc"] = from["RevisionName"];
                }
                CylaLia.Base.Tools.CommonTools.Manager.CheckForbiddenCharacter(distNumber);

                HelperUDF.Manager.CheckRequiredUDF(conn, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceiptSubLineBatch, null, from.UserFields);
                // The sub-line's user fields are replaced with the item's user fields, not merged
                // with them.
                line.UserFields.Clear();
                line.UserFields.AddRange(from.UserFields);

                // The batch custom-field reader validates the required fields on the source item
                // before copying custom values onto the sub-line.
                var batchReader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(conn, CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Batch);
                batchReader.CheckRequiredFields(from);
                batchReader.UpdateSubLine(conn, line, from);

                // The batch number is remembered on the target item as its last batch.
                to["DocumentLastBatch"] = distNumber;
            }
            else if (type.Equals("SN"))
            {
                if (conn.IsPFInstalled)
                {
                    from.UserFields["Revision"] = from["Revision"];
                    from.UserFields["RevisionDesc"] = from["RevisionName"];
                }
                CylaLia.Base.Tools.CommonTools.Manager.CheckForbiddenCharacter(distNumber);
                HelperUDF.Manager.CheckRequiredUDF(conn, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceiptSubLineSerialNumber, null, from.UserFields);
                line.UserFields.Clear();
                line.UserFields.AddRange(from.UserFields);
                var snReader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(conn, CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.SerialNumber);
                snReader.CheckRequiredFields(from);
                snReader.UpdateSubLine(conn, line, from);
            }

            return line;
        }

        [HttpPut]
        [Route("api/GoodsReceipt/Scanner/WhsSelectNewItem")]
        public HttpResponseMessage ScannerWhsSelectNewItem(ScannerPlaceholder scannerData, string printerName = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder currentBarcode = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            // The placeholder must hold at least two business items: the first is the warehouse
            // data and the second is the selected item.
            var whData = scannerData.PlaceHolder.BusinessItems[0];
            var itemData = scannerData.PlaceHolder.BusinessItems[1];

            return AddNewItem(whData, itemData["ItemCode"], itemData["WhsCode"], currentBarcode, itemData["ScanValueRawData"], printerName);
        }

        [HttpPut]
        [Route("api/GoodsReceipt/Scanner/AddNewItem")]
        [SupportedScanningSegments(new string[] { "ItemCode" })]
        public HttpResponseMessage ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode, string printerName = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // The decoder is chosen from the scanner data, the connection token and whether the
            // connection is HANA.
            var currentBarcode = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var scanner = new HelperScanner(currentBarcode, Connection);

            var bItem = scannerData.BusinessItem;

            // The item code is resolved from the raw scan string. A null result means no item
            // matched, and the request fails with a translated error.
            var itemCode = scanner.GetItemCode(scannerData.ScannerData.RawDataString, "");

            if (itemCode == null)
                throw new Exception(Translator.Translate("Invalid barcode"));

            // The whole posted business item is forwarded, with the warehouse taken from the
            // whsCode query parameter.
            return AddNewItem(bItem, itemCode, whsCode, currentBarcode, scannerData.ScannerData.RawDataString, printerName);
        }
    }
}
