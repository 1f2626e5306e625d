/*
 * Serves the batch and serial information screens over HTTP. Most list actions follow one pattern:
 * read the transaction type from the request item, fetch a configured query from
 * CustomQueryManager for a QueryTypeEnum, run it skipping page * pageSize rows, and return the
 * rows with an X-Pagination header named after the action's route. The request item carries state
 * between calls, above all Type, where BN selects batch queries and any other value selects serial
 * ones, and AbsEntry, which SelectBatchOrSerial uses to enrich the item. The two scanner actions
 * resolve a barcode to an AbsEntry, check it against a list query, and hand the item to
 * SelectBatchOrSerial; the status actions return fixed translated lists.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Core2.DI.Database;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model;
using CylaLia.WMS.API.Attributes.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class BatchSerialInfoController : BaseController
    {
        /// <summary>
        /// Returns one page of batches for the warehouse and bin in value, using the
        /// PlannedOrReleasedBatches query configured for the transaction type carried in
        /// value["TransactionWMS"].
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetBatchList", Name = "WhsInfoBatchList")]
        public HttpResponseMessage GetBatchList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;
            // BinAbsEntry falls back to 0 when absent, so on a bin-enabled warehouse with no bin
            // given the condition is still added, comparing BinAbs with the parsed 0.
            int absEntry = value.GetValue("BinAbsEntry", 0);
            // The condition is stored in value before GetQuery runs so the configured query can
            // take it as a placeholder; for warehouses without bins it is set to an empty string
            // rather than left unset.
            if (connection.BinEnabled(value.GetValue<string>("WhsCode")))
                value["BinAbsCondition"] = @"AND T1.""BinAbs"" = " + ParamBuilder.ParseParameter(absEntry);
            else
                value["BinAbsCondition"] = "";
            // value must carry TransactionWMS, and the cast expects an entry convertible to the
            // enum; it is passed to GetQuery together with the query type.
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.PlannedOrReleasedBatches, value);
            int total, grandtotal;
            // ExecuteList skips page * pageSize rows and takes pageSize, with page counted from 0,
            // so page 2 with pageSize 10 returns rows 21 to 30; total and grandtotal come back for
            // the pagination header.
            var list = Connection.ExecuteList(query, out total, out grandtotal, page * pageSize, pageSize);
            // The header names the route WhsInfoBatchList, matching this action's Route Name, so
            // the links it builds point back to this action.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "WhsInfoBatchList", page, pageSize, grandtotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Mirrors GetBatchList step for step, differing only in the PlannedOrReleasedSerials query
        /// and the route name; changes to the bin handling need making in both.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetSerialList", Name = "WhsInfoSerialList")]
        public HttpResponseMessage GetSerialList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;
            int absEntry = value.GetValue("BinAbsEntry", 0);
            if (connection.BinEnabled(value.GetValue<string>("WhsCode")))
                value["BinAbsCondition"] = @"AND T1.""BinAbs"" = " + ParamBuilder.ParseParameter(absEntry);
            else
                value["BinAbsCondition"] = "";
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.PlannedOrReleasedSerials, value);
            int total, grandtotal;
            var list = Connection.ExecuteList(query, out total, out grandtotal, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "WhsInfoSerialList", page, pageSize, grandtotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetBatchAndSerialList", Name = "BatchAndSerialList")]
        public HttpResponseMessage GetBatchAndSerialList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;
            // Translated labels and the fixed codes BN and SN are placed in value as query
            // parameters; BN and SN are the same codes that the detail, location and scanner
            // methods later compare Type against.
            value["TypeTranslateBatch"] = Translator.Translate(@"Batch");
            value["TypeTranslateSerial"] = Translator.Translate(@"Serial");
            value["TypeBatch"] = @"BN";
            value["TypeSerial"] = @"SN";
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchAndSerialList, value);
            int total, grandtotal;
            var list = Connection.ExecuteList(query, out total, out grandtotal, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BatchAndSerialList", page, pageSize, grandtotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Enriches the given item in place and returns it: looks up ItemCode from the batch table
        /// OBTN or the serial table OSRN by AbsEntry, sets display flags, and reads the item's
        /// serialization flag and catch-weight status. Scanner and
        /// ScannerGetItemListForBatchSerialInfo both call it after resolving AbsEntry.
        /// </summary>
        [HttpPut]
        [Route("api/batchesserialsinfo/SelectBatchOrSerial")]
        public HttpResponseMessage SelectBatchOrSerial(BusinessItem value, string manType = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // Only BN, in any case, takes the batch path; any other value, including the default
            // empty string, is treated as a serial.
            if (manType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
            {
                value["ItemCode"] = Connection.ExecuteScalar<string>($@"SELECT ""ItemCode"" FROM ""OBTN"" WHERE ""AbsEntry"" = {Convert.ToInt32((object)value["AbsEntry"])}");
                // DistNumber is filled only for batches; here AbsEntry is read through
                // value.Header, while the query above reads value["AbsEntry"].
                value["DistNumber"] = Connection.BatchDistNumber(value.Header.GetValue<int>("AbsEntry"));
            }
            else
            {
                value["ItemCode"] = Connection.ExecuteScalar<string>($@"SELECT ""ItemCode"" FROM ""OSRN"" WHERE ""AbsEntry"" = {Convert.ToInt32((object)value["AbsEntry"])}");
            }
            // These flags replace any values already in the item; ShowMultiBatch is false after
            // every call of this method, so only Scanner's count > 1 branch, which does not call
            // it, leaves the multi-entry view on.
            value["Type"] = manType;
            value["ShowUDF"] = true;
            value["ShowSingleBatch"] = true;
            value["ShowMultiBatch"] = false;
            // The item's U_CTSRSerialization field defaults to 'N' when null, and only an exact
            // "Y" turns ShowSerializationData on; single quotes in ItemCode are doubled to fit
            // inside the N'...' literal.
            value["ShowSerializationData"] = Connection.ExecuteScalar<string>(
                $@"SELECT COALESCE(""U_CTSRSerialization"", 'N') FROM ""OITM"" WHERE ""ItemCode"" = N'{Convert.ToString((object)value["ItemCode"]).Replace("'", "''")}'") == "Y";

            value["CatchWeightItem"] = Connection.IsCatchWeightItem(value.GetValue<string>("ItemCode"));
            // ShowPrintButton comes from the incoming item, not from this method; when it and
            // serialization data are both on, both are switched off and a tooltip is shown
            // instead. The GetValue defaults make a missing key count as false.
            if (value.GetValue<bool>("ShowSerializationData", false) == true && value.GetValue<bool>("ShowPrintButton", false) == true)
            {
                value["ShowPrintButton"] = false;
                value["ShowSerializationData"] = false;

                value["ShowToolTip"] = true;
            }
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Builds a label-only list for one batch or serial: the first query's first row is
        /// flattened into one Field1 row per non-empty value, then a Quantities heading row and the
        /// rows of a second, unpaged query are appended. value["Type"] chooses between the BN and
        /// SN query pairs.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetBatchSerialListDetails", Name = "BatchSerialInfoDetailsList")]
        public HttpResponseMessage GetBatchSerialInfoDetailsList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;
            List<SimpleBusinessItem> _list = new List<SimpleBusinessItem>();
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            string type = value["Type"];
            string query = "";

            // Any type other than BN uses the serial queries, the same rule as
            // SelectBatchOrSerial.
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoBatchDetailsList, value);
            else
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoSerialDetailsList, value);

            int total, grandTotal;
            // Although this call is paged, only list[0] is used below; for page 1 or later with a
            // single-row result the list is empty and the response has no rows.
            var list = Connection.ExecuteList(query, out total, out grandTotal, page * pageSize, pageSize);

            // When the first query returns no rows, the second query is skipped and the response
            // is an empty array with total 0.
            if (list.Count > 0)
            {
                FormattingSapSettings formattingSettings = new FormattingSapSettings(connection);
                // Each field is located by case-insensitive name, and the index is searched again
                // before every later field because RemoveAt on an earlier field shifts the
                // positions of those after it.
                int fieldIndex = list[0].Header.FindIndex(bp => bp.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase));
                if (fieldIndex > -1)
                {
                    // A date at or before 1900-01-01 counts as blank and the field is removed;
                    // later dates are replaced in place by a translated label such as "Admission
                    // date: " followed by the date in the format from FormattingSapSettings.
                    if (list[0].Header["InDate"] > new DateTime(1900, 1, 1))
                        list[0].Header["InDate"] = string.Format(Translator.Translate("Admission date: {0}"), list[0].Header["InDate"].ToString(formattingSettings.DateFormat));
                    else
                    {
                        if (fieldIndex > -1)
                            list[0].Header.RemoveAt(fieldIndex);
                    }
                }
                fieldIndex = list[0].Header.FindIndex(bp => bp.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase));
                if (fieldIndex > -1)
                {

                    if (list[0].Header["MnfDate"] > new DateTime(1900, 1, 1))
                        list[0].Header["MnfDate"] = string.Format(Translator.Translate("Manufacturing date: {0}"), list[0].Header["MnfDate"].ToString(formattingSettings.DateFormat));
                    else
                    {
                        if (fieldIndex > -1)
                            list[0].Header.RemoveAt(fieldIndex);
                    }
                }
                fieldIndex = list[0].Header.FindIndex(bp => bp.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase));
                if (fieldIndex > -1)
                {
                    if (list[0].Header["ExpDate"] > new DateTime(1900, 1, 1))
                        list[0].Header["ExpDate"] = string.Format(Translator.Translate("Expiry date: {0}"), list[0].Header["ExpDate"].ToString(formattingSettings.DateFormat));
                    else
                    {
                        if (fieldIndex > -1)
                            list[0].Header.RemoveAt(fieldIndex);
                    }
                }
                // Status stays in the list; both the label and the status value itself go through
                // the translator.
                fieldIndex = list[0].Header.FindIndex(bp => bp.Name.Equals("Status", StringComparison.InvariantCultureIgnoreCase));
                if (fieldIndex > -1)
                    list[0].Header["Status"] = string.Format(Translator.Translate("Status: {0}"), Translator.Translate(list[0].Header["Status"]));

                // WMSLineNum is dropped whenever present, so it never becomes a display row.
                fieldIndex = list[0].Header.FindIndex(bp => bp.Name.Equals("WMSLineNum", StringComparison.InvariantCultureIgnoreCase));
                if (fieldIndex > -1)
                    list[0].Header.RemoveAt(fieldIndex);

                // Every remaining non-empty value becomes its own row with the single property
                // Field1, in the header's order; a header left with four non-empty values yields
                // four rows.
                list[0].Header.ForEach(bp =>
                {
                    if (!string.IsNullOrEmpty((string)bp.Value))
                    {
                        SimpleBusinessItem labelRow = new SimpleBusinessItem();
                        labelRow.Header.Add(new BusinessProperty() { Name = "Field1", Value = bp.Value });
                        _list.Add(labelRow);
                    }
                });

                // Quantity precision and decimal separator are written into value before the
                // second query is built so GetQuery receives them with the other values; they come
                // from FormattingSapSettings.Manager, not from the formattingSettings instance
                // created above.
                value["DecimalPrecision"] = FormattingSapSettings.Manager.QtyPrecision;
                value["DecimalSeparator"] = FormattingSapSettings.Manager.DecSeparator;

                if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoBatchDetailsList2, value);
                else
                    query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoSerialDetailsList2, value);
                // The second query is unpaged; its total replaces the first query's total but is
                // not used afterwards.
                list = Connection.ExecuteList(query, out total);
                // The Quantities heading is added only when there are quantity rows, so an entry
                // with none ends after its label rows.
                if (list.Count > 0)
                {
                    SimpleBusinessItem labelRow = new SimpleBusinessItem();
                    labelRow.Header.Add(new BusinessProperty() { Name = "Field1", Value = Translator.Translate("Quantities") });
                    _list.Add(labelRow);

                    _list.AddRange(list);
                }
            }
            // The header reports grandtotal 1 and a total equal to the rows built; four label
            // rows, one heading and three quantity rows give 8.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BatchSerialInfoDetailsList", page, pageSize, 1, _list.Count));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), _list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Resolves one scan into a batch or serial: decodes the raw data, works out the
        /// distribution number and type, counts matches for the scanned item, then opens the single
        /// entry through SelectBatchOrSerial, flags a multi-entry choice, or returns an error
        /// response.
        /// </summary>
        [HttpPut]
        [Route("api/BatchesSerialsInfo/Scanner")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // This connection is created from the request and used for the lookups below, while
            // the barcoder selection reads Token and IsHana from the Connection property.
            WMSConnection connection = Request.GetWMSConnection(create: true);
            BusinessItem businessItem = scannerData.BusinessItem;
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(
                Decoder, scannerData, Connection.Token,
                Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(barcodeDecoder, connection);
            // Parsing happens before the item code, the batch and serial segments and RawData are
            // read from the decoder.
            barcodeDecoder.Parse(scannerData.ScannerData.RawDataString);
            // The same labels and codes as in GetBatchAndSerialList are set so the
            // ValidScannerValue check below runs the BatchAndSerialList query with those
            // parameters present.
            businessItem["TypeTranslateBatch"] = Translator.Translate(@"Batch");
            businessItem["TypeTranslateSerial"] = Translator.Translate(@"Serial");
            businessItem["TypeBatch"] = @"BN";
            businessItem["TypeSerial"] = @"SN";
            string DistNumber = "";
            string Type = "";
            int AbsEntry = 0;
            // ItemCode may come back empty; it is passed on unchanged to the count and AbsEntry
            // lookups.
            string ItemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString, "");
            string Batch = barcodeDecoder.GetBatch();
            string Serial = barcodeDecoder.GetSerial();

            // A decoded batch segment wins over a serial segment; only when neither is present is
            // the whole raw value tried, first as an existing batch number and then as a serial
            // number, so a value found as both is treated as a batch.
            if (!String.IsNullOrEmpty(Batch))
            {
                DistNumber = Batch;
                Type = "BN";
            }
            else if (!String.IsNullOrEmpty(Serial))
            {
                DistNumber = Serial;
                Type = "SN";
            }
            else
            {
                if (connection.IsBatchNumber(barcodeDecoder.RawData))
                {
                    DistNumber = barcodeDecoder.RawData;
                    Type = "BN";
                }
                else if (connection.IsSerialNumber(barcodeDecoder.RawData))
                {
                    DistNumber = barcodeDecoder.RawData;
                    Type = "SN";
                }
            }
            // DistNumber stays empty when nothing matched, which leads to the error response in
            // the final else.
            if (!string.IsNullOrEmpty(DistNumber))
            {
                int count = 0;
                // The count decides the outcome: 1 opens the entry directly, more than 1 leaves
                // the choice to the client through the multi-entry flags, and 0 returns an error.
                if (Type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    count = connection.CountOfBatchNumber(DistNumber, ItemCode);
                else if (Type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    count = connection.CountOfSerialNumber(DistNumber, ItemCode);
                if (count == 1)
                {
                    if (Type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                        AbsEntry = connection.BatchAbs(ItemCode, DistNumber);
                    else if (Type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                        AbsEntry = connection.SerialAbs(ItemCode, DistNumber);

                    // The entry must also appear in the list query's results for the scanned number.
                    // Otherwise an exception is thrown rather than an error response.
                    businessItem["DistNumber"] = DistNumber;
                    if (!CustomQueryManager.Manager.ValidScannerValue(AbsEntry.ToString(), connection, Request, TransactionWMS.BatchSerialInfo, QueryTypeEnum.BatchAndSerialList, businessItem, null, null, null, true))
                        throw new Exception(Translator.Translate(@"Not valid batch/serial"));
                    businessItem["ShowSingleBatch"] = true;
                    businessItem["ShowMultiBatch"] = false;
                    businessItem["AbsEntry"] = AbsEntry;
                    businessItem["Type"] = Type;

                    // The returned response is discarded; SelectBatchOrSerial changes businessItem
                    // in place, and that same item is serialised as this method's response below.
                    // Type is passed as manType, so the batch path runs only for BN.
                    SelectBatchOrSerial(businessItem, Type);
                }
                else if (count > 1)
                {
                    // For several matches AbsEntry is not set; the client receives DistNumber,
                    // Type and the multi-entry flag, leaving the choice of entry to a later
                    // request.
                    businessItem["ShowSingleBatch"] = false;
                    businessItem["ShowMultiBatch"] = true;
                    businessItem["DistNumber"] = DistNumber;
                    businessItem["Type"] = Type;
                }
                else
                {
                    // No match yields the translated error response rather than an exception,
                    // unlike the validation failure above.
                    return ResponseTools.GetErrorResponse(Translator.Translate(@"Not valid batch/serial"));
                }
                response.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            else
            {
                return ResponseTools.GetErrorResponse(Translator.Translate(@"Not valid batch/serial"));
            }
            return response;
        }

        /// <summary>
        /// Pages through the locations and quantities of one batch or serial, with value["Type"]
        /// choosing the BN query and any other value the SN query.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetBatchSerialLocationsWithQty", Name = "BatchSerialLocationsWithQty")]
        public HttpResponseMessage GetBatchSerialLocationsWithQty(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;

            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            string type = value["Type"];
            string query = "";

            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialLocationsWithQtyBN, value);
            else
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialLocationsWithQtySN, value);
            int total, grandTotal;
            var list = Connection.ExecuteList(query, out total, out grandTotal, page * pageSize, pageSize);
            // The route name used for links matches this route's Name of
            // BatchSerialLocationsWithQty.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BatchSerialLocationsWithQty", page, pageSize, grandTotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Returns a fixed list of three translated status names in the order Released,
        /// NotAccesible, Locked, without database access; the pagination header is fixed at page 0,
        /// size 3, one page, three rows.
        /// </summary>
        [HttpGet]
        [Route("api/batchserialinfo/status", Name = "batchSerialStatus")]
        public HttpResponseMessage GetListStatus()
        {
            SimpleBusinessItem released = new SimpleBusinessItem();
            SimpleBusinessItem notAccessible = new SimpleBusinessItem();
            SimpleBusinessItem locked = new SimpleBusinessItem();
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();

            released.Header.Add(new BusinessProperty() { Name = "StatusName", Value = Translator.Translate("Released") });
            list.Add(released);

            notAccessible.Header.Add(new BusinessProperty() { Name = "StatusName", Value = Translator.Translate("NotAccesible") });
            list.Add(notAccessible);

            locked.Header.Add(new BusinessProperty() { Name = "StatusName", Value = Translator.Translate("Locked") });
            list.Add(locked);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<List<SimpleBusinessItem>>(list, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "batchSerialStatus", 0, 3, 1, 3));
            return response;
        }

        /// <summary>
        /// Returns a fixed list of five translated QC status names under BnQCStatus; the pagination
        /// header is built from the fixed values 0, 6, 1 and 6.
        /// </summary>
        [HttpGet]
        [Route("api/batchserialinfo/qcstatus", Name = "batchSerialQCStatus")]
        public HttpResponseMessage GetListQCStatus()
        {
            SimpleBusinessItem failed = new SimpleBusinessItem();
            SimpleBusinessItem inspection = new SimpleBusinessItem();
            SimpleBusinessItem onHold = new SimpleBusinessItem();
            SimpleBusinessItem passed = new SimpleBusinessItem();
            SimpleBusinessItem qcTesting = new SimpleBusinessItem();
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();

            failed.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Failed") });
            list.Add(failed);

            inspection.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Inspection") });
            list.Add(inspection);

            onHold.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("OnHold") });
            list.Add(onHold);

            passed.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Passed") });
            list.Add(passed);

            qcTesting.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("QCTesting") });
            list.Add(qcTesting);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<List<SimpleBusinessItem>>(list, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "batchSerialQCStatus", 0, 6, 1, 6));
            return response;
        }

        /// <summary>
        /// Holds the same three statuses as GetListStatus but under BnStatus, each paired with a
        /// numeric BnStatusValue of 1, 2 and 3 in list order.
        /// </summary>
        [HttpGet]
        [Route("api/batchserialinfo/GetListStatusPickReceipt", Name = "GetListStatusPickReceipt")]
        public HttpResponseMessage GetListStatusPickReceipt()
        {
            SimpleBusinessItem released = new SimpleBusinessItem();
            SimpleBusinessItem notAccessible = new SimpleBusinessItem();
            SimpleBusinessItem locked = new SimpleBusinessItem();
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();

            released.Header.Add(new BusinessProperty() { Name = "BnStatus", Value = Translator.Translate("Released") });
            released.Header.Add(new BusinessProperty() { Name = "BnStatusValue", Value = 1 });
            list.Add(released);

            notAccessible.Header.Add(new BusinessProperty() { Name = "BnStatus", Value = Translator.Translate("NotAccesible") });
            notAccessible.Header.Add(new BusinessProperty() { Name = "BnStatusValue", Value = 2 });
            list.Add(notAccessible);

            locked.Header.Add(new BusinessProperty() { Name = "BnStatus", Value = Translator.Translate("Locked") });
            locked.Header.Add(new BusinessProperty() { Name = "BnStatusValue", Value = 3 });
            list.Add(locked);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<List<SimpleBusinessItem>>(list, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetListStatusPickReceipt", 0, 3, 1, 3));
            return response;
        }

        /// <summary>
        /// Holds the same five QC statuses as GetListQCStatus, each paired with a QCStatueValue;
        /// the numbers do not follow list order (Failed 1, Inspection 3, OnHold 2, Passed 4,
        /// QCTesting 5), so a client has to match on the value rather than the position.
        /// </summary>
        [HttpGet]
        [Route("api/batchserialinfo/GetListQCStatusPickReceipt", Name = "GetListQCStatusPickReceipt")]
        public HttpResponseMessage GetListQCStatusPickReceipt()
        {
            SimpleBusinessItem failed = new SimpleBusinessItem();
            SimpleBusinessItem inspection = new SimpleBusinessItem();
            SimpleBusinessItem onHold = new SimpleBusinessItem();
            SimpleBusinessItem passed = new SimpleBusinessItem();
            SimpleBusinessItem qcTesting = new SimpleBusinessItem();
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();

            failed.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Failed") });
            failed.Header.Add(new BusinessProperty() { Name = "QCStatueValue", Value = 1 });
            list.Add(failed);

            inspection.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Inspection") });
            inspection.Header.Add(new BusinessProperty() { Name = "QCStatueValue", Value = 3 });
            list.Add(inspection);

            onHold.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("OnHold") });
            onHold.Header.Add(new BusinessProperty() { Name = "QCStatueValue", Value = 2 });
            list.Add(onHold);

            passed.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("Passed") });
            passed.Header.Add(new BusinessProperty() { Name = "QCStatueValue", Value = 4 });
            list.Add(passed);

            qcTesting.Header.Add(new BusinessProperty() { Name = "BnQCStatus", Value = Translator.Translate("QCTesting") });
            qcTesting.Header.Add(new BusinessProperty() { Name = "QCStatueValue", Value = 5 });
            list.Add(qcTesting);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<List<SimpleBusinessItem>>(list, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetListQCStatusPickReceipt", 0, 6, 1, 6));
            return response;
        }

        /// <summary>
        /// Expects Type and DistNumber already in the item: the scan supplies the item code, which
        /// together with DistNumber resolves the AbsEntry; that entry is checked against the
        /// inventory locations query for its type before the item is enriched through
        /// SelectBatchOrSerial.
        /// </summary>
        [HttpPut]
        [Route("api/BatchesSerialsInfo/ScannerGetItemListForBatchSerialInfo")]
        public HttpResponseMessage ScannerGetItemListForBatchSerialInfo(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Request.GetWMSConnection(create: true);
            BusinessItem businessItem = scannerData.BusinessItem;
            // Uses the Decoder property directly, without the BarcoderSelector step that Scanner
            // applies.
            BarcodeDecoder barcodeDecoder = Decoder;
            HelperScanner helperScanner = new HelperScanner(barcodeDecoder, connection);
            barcodeDecoder.Parse(scannerData.ScannerData.RawDataString);
            string ItemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString, "");
            string Type = businessItem["Type"];
            string DistNumber = businessItem["DistNumber"];
            int AbsEntry = 0;
            // An item code that cannot be resolved from the scan stops here with an exception, not
            // an error response.
            if (String.IsNullOrEmpty(ItemCode))
                throw new Exception(Translator.Translate("Invalid Item Code"));
            if (Type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
            {
                 AbsEntry = connection.BatchAbs( ItemCode, DistNumber);
                
                // AbsEntry 0 is treated as no match; otherwise the entry must appear in the BN
                // locations query's results, and both failures throw with the same Invalid Item
                // Code message.
                if (AbsEntry == 0 || !CustomQueryManager.Manager.ValidScannerValue(AbsEntry.ToString(), connection, Request, TransactionWMS.BatchSerialInfo, QueryTypeEnum.BatchSerialInfoInventoryLocationsBN, businessItem))
                    throw new Exception(Translator.Translate(@"Invalid Item Code"));
            }
            else if (Type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
            {
                AbsEntry = connection.SerialAbs( ItemCode, DistNumber);
                
                if (AbsEntry == 0 || !CustomQueryManager.Manager.ValidScannerValue(AbsEntry.ToString(), connection, Request, TransactionWMS.BatchSerialInfo, QueryTypeEnum.BatchSerialInfoInventoryLocationsSN, businessItem))
                    throw new Exception(Translator.Translate(@"Invalid Item Code"));
            } 
            // When Type is neither BN nor SN, no lookup or validation runs and AbsEntry is stored
            // as 0.
            businessItem["AbsEntry"] = AbsEntry;
            // manType is read from ManType, not from Type, so the batch or serial path in
            // SelectBatchOrSerial follows whatever the client sent under that key.
            return SelectBatchOrSerial(businessItem, businessItem["ManType"]);
        }


        /// <summary>
        /// Pages through the inventory locations of a batch or serial, running the same BN or SN
        /// query that ScannerGetItemListForBatchSerialInfo validates scanned entries against.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetItemListForBatchSerialInfo", Name = "ItemListForBatchSerialInfo")]
        public HttpResponseMessage GetItemListForBatchSerialInfo(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;

            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            string type = value["Type"];
            string query = "";
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoInventoryLocationsBN, value);
            else
                query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchSerialInfoInventoryLocationsSN, value);

            int total, grandTotal;
            var list = Connection.ExecuteList(query, out total, out grandTotal, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ItemListForBatchSerialInfo", page, pageSize, grandTotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Pages through catch-weight box rows using the BatchCatchWeightBox query, with value
        /// passed as the query's parameters, and follows the common paging and header pattern.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchSerialInfo/GetBatchCatchWeightBox", Name = "GetBatchCatchWeightBox")]
        public HttpResponseMessage GetBatchCatchWeightBox(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            WMSConnection connection = Connection;

            TransactionWMS transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.BatchCatchWeightBox, value);
            int grandtotal, total;
            // The out arguments are matched by position, total then grandtotal, in the same order
            // as in the other list methods, whatever the declaration order above.
            var list = Connection.ExecuteList(query, out total, out grandtotal, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetBatchCatchWeightBox", page, pageSize, grandtotal, total));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
