/*
 * Handles quantity scans for documents: a barcode decoder is picked for the request, HandleGS1
 * parses the scanned raw data into the posted business item, and the item is returned as JSON, or
 * an error response is returned when HandleGS1 yields any text other than "OK". HandleGS1 can set
 * Quantity, DistNumber, BinAbsEntry and ShowBinSelection, querying bin stock only when the item's
 * warehouse has bins enabled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Controllers
{
	[TimeActionFilter]
	public class DocumentsController : BaseController
	{
		[HttpPut]
		[Route("api/documents/qtyscan")]
		[SupportedScanningSegments("Quantity")]
		public HttpResponseMessage qtyScan([FromBody] ScannerPlaceholder value, string scannerValue = "")
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

			BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, value, Connection.Token, Connection.IsHana);
			// HandleGS1 returns "OK" on success or a translated message, which becomes the error
			// response.
			var status = HandleGS1(value.BusinessItem, value.ScannerData.RawDataString, decoder);
			if (!status.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
			{
				return ResponseTools.GetErrorResponse(status);
			}

			response.Content = new ObjectContent<BusinessItem>(value.BusinessItem, new JsonMediaTypeFormatter());
			return response;
		}

		private string HandleGS1(BusinessItem value, string scannerValue, BarcodeDecoder preferredDecoder)
		{
			// A null preferred decoder falls back to the controller's Decoder.
			var currentDecoder = preferredDecoder ?? Decoder;

			bool decodeSuccess = currentDecoder.Parse(scannerValue);
			var qty = currentDecoder.GetQuantity();

			// When GoodsIssueForceManualQuantity is true the decoded quantity is discarded, so
			// Quantity on the item is left as posted.
			var gitForceManualQuantity = CustomConfiguration.ReadBoolValue("GoodsIssueForceManualQuantity");
			if (gitForceManualQuantity)
				qty = 0;

			if (qty > 0)
				value["Quantity"] = qty;

			var batch = "";
			if (currentDecoder.HasValue(SupportedApplicationIdentifier.Batch))
			{
				batch = currentDecoder.GetBatch();

				var wmsCon = Request.GetWMSConnection();

				string warehouse = value["WhsCode"];
				string item = value["ItemCode"];

				if (wmsCon.BinEnabled(warehouse))
				{
					// Counts bin rows holding positive on-hand stock of this batch for the item in
					// the warehouse: 0 yields an error message, more than 1 asks the client to
					// choose a bin, and exactly 1 stores that bin's AbsEntry with selection turned
					// off.
					var batchOnWarehouseCount = wmsCon.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"OBIN\" T0 " +
																	 $"INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" " +
																	 $"INNER JOIN \"OBTN\" T2 ON T2.\"AbsEntry\" = T1.\"SnBMDAbs\" " +
																	 $"WHERE T1.\"WhsCode\" = N'{EscapeSqlValue(warehouse)}' AND T1.\"ItemCode\" = N'{EscapeSqlValue(item)}' "+
																	 $" AND  T1.\"OnHandQty\" > 0 AND T2.\"DistNumber\" = N'{EscapeSqlValue(batch)}'");
					if (batchOnWarehouseCount == 0)
					{
						return string.Format(Translator.Translate("There is no such batch '{0}' on warehouse '{1}' for item '{2}'"), batch, warehouse, item);
					}else if (batchOnWarehouseCount > 1)
					{
						value["ShowBinSelection"] = true;
					}
					else
					{
						value["BinAbsEntry"] = wmsCon.ExecuteScalar<int>($"SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 " +
																	 $"INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" " +
																	 $"INNER JOIN \"OBTN\" T2 ON T2.\"AbsEntry\" = T1.\"SnBMDAbs\" " +
																	 $"WHERE T1.\"WhsCode\" = N'{EscapeSqlValue(warehouse)}' AND T1.\"ItemCode\" = N'{EscapeSqlValue(item)}' " +
																	 $" AND  T1.\"OnHandQty\" > 0 AND T2.\"DistNumber\" = N'{EscapeSqlValue(batch)}'");
						value["ShowBinSelection"] = false;
					}
				}
			}

			// DistNumber is set whenever a batch was decoded, including in warehouses without
			// bins.
			if (!string.IsNullOrEmpty(batch))
				value["DistNumber"] = batch;

			   return "OK";
		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside an N'...' literal; null returns null.
		/// </summary>
		private static string EscapeSqlValue(string sqlValue)
		{
			return sqlValue?.Replace("'", "''");
		}
	}
}
