/*
 * Turns a scanned value into a bin or warehouse and writes what it finds into the business item
 * posted by the client. Each endpoint parses the scan with a barcode decoder and uses the BIN
 * application identifier when the decoder finds one, otherwise the raw scan value. The bin is then
 * checked against the WMS connection. ScannerBinCode and ScannerBindBinCode also pass the result
 * through the custom query validation for the transaction type, and ScannerBinCode can work out
 * the stock still free in that bin. A match sends back the updated item as JSON; a scan that is
 * not a bin or warehouse sends back a 500 with a translated message.
 */
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using OpenNETCF.IoC;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia
{
	public partial class WarehousesController : Base.BaseController
	{

		/// <summary>
		/// Expects BusinessItems[0] to be the document, carrying TransactionWMS, and
		/// BusinessItems[1] to be the bin line, carrying WhsCode. On success it fills BinAbs and
		/// BinAbsEntry, may fill StockQuantity, and returns that bin line.
		/// </summary>
		[HttpPut]
		[Route("api/Warehouses/Scanner/BinCode")]
		[SupportedScanningSegments(new string[] { "BinOrWhs" })]
		public HttpResponseMessage ScannerBinCode(ScannerPlaceholder scannerData)
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			var connection = Request.GetWMSConnection();
			// The decoder is picked per request from the scanner data, the connection token and
			// the IsHana flag, and Parse must run before the HasValue and GetValue calls below.
			var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, connection.Token, connection.IsHana);
			decoder.Parse(scannerData.ScannerData.RawDataString);

			var document = scannerData.PlaceHolder.BusinessItems[0];

			IBOCacheService IBOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
			// Only the document is swapped for its cached copy, so every value written later goes
			// onto the posted bin line.
			document = IBOCacheService.GetCachedBO(document);

			var binItem = scannerData.PlaceHolder.BusinessItems[1];
			TransactionWMS transactionType = (TransactionWMS)document["TransactionWMS"];
			string whsCode = (string)binItem["WhsCode"];
			var binAbsEntry = 0;
			string binCode = "";

			if (decoder.HasValue(SupportedApplicationIdentifier.BIN))
				binCode = decoder.GetValue(SupportedApplicationIdentifier.BIN);
			else
				binCode = scannerData.ScannerData.ScannerValue;

			bool binOk;
			if (connection.IsBin(binCode))
			{
				// The assignment happens inside the comparison, so binAbsEntry keeps the looked-up
				// entry. An entry of 0 counts as an unknown bin in this warehouse, and binAbsEntry
				// stays 0 when IsBin fails.
				binOk = (binAbsEntry = connection.BinAbsEntry(binCode, whsCode)) != 0;
			}
			else binOk = false;

			if (binOk)
			{
				binItem["BinAbs"] = binAbsEntry;
				binItem["BinAbsEntry"] = binAbsEntry;
				string type = binItem.GetValue<string>("Type", string.Empty);

				ItemDetailsBatchWorkflowEnum batchWorkflow = WorkflowStepSettings.Manager.GetValue<ItemDetailsBatchWorkflowEnum>(connection, transactionType, "ItemDetailsBatchWorkflow");
				// StockQuantity is worked out only outside warehouse operations, and only when the
				// batch workflow setting is ItemDetails or BinOrWarehouse.
				if (transactionType != TransactionWMS.KindOfWarehouseOperation && (batchWorkflow == ItemDetailsBatchWorkflowEnum.ItemDetails || batchWorkflow == ItemDetailsBatchWorkflowEnum.BinOrWarehouse))
				{
					string itemcode = binItem.GetValue<string>("itemCode", null);
					string batchNr = string.Empty;

					// Unit conversion factor for the batch lookup; it falls back to 1.0 when the
					// line has no NumPerMsr.
					double numPerMsr = (binItem != null ? binItem.GetValue("NumPerMsr", 1.0) : 1.0);

					double sum = 0;
					if (type.EqualsICIC("None"))
					{
						// Quantity already planned for this bin on the first child. Entries
						// without a BinAbs property are skipped before the indexer is read.
						// Example: child entries for bins 5, 5 and 7 hold 2, 3 and 4; scanning bin
						// 5 gives planned 5, and an on-hand of 12 gives sum 7.
						var planned =
							binItem.Childs.Any()
								? binItem.Childs[0].Properties
									.Where(
										prp =>
											prp.Properties.Any(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) && prp.Properties["BinAbs"] == binAbsEntry)
									.Sum(prp => (double)prp.Properties["Quantity"])
								: 0;

						sum = connection.ItemOnHandQuantityForBin(binAbsEntry, itemcode, 1, false) - planned;

					}
					else if (!string.IsNullOrEmpty(type))
					{

						// DistNumber wins over SerialNumber. When the header has neither, batchNr
						// stays empty for the lookup.
						if (binItem.Header.Exists(k => k.Name.EqualsICIC("DistNumber")))
							batchNr = binItem.GetValue<string>("DistNumber", null);
						else if (binItem.Header.Exists(k => k.Name.EqualsICIC("SerialNumber")))
							batchNr = binItem.GetValue<string>("SerialNumber", null);
						// Quantity of this batch on hand in the bin, leaving the current document
						// out. The quantity this document's lines already use for the same item,
						// warehouse, batch and bin is then subtracted.
						sum = connection.BatchOnHandQuantityForBin(transactionType, batchNr, itemcode, binAbs: binAbsEntry,
							itemNumPerMsr: numPerMsr, ignoreCurrentDocument: true);

						// For batch release the flag is also passed to the line-quantity check.
						// The released and previous quantities are copied from the first child
						// entry whose BinAbs matches, but only when its RelQtty is above zero.
						bool ignoreReleease = transactionType == TransactionWMS.KindOfBatchRelease;
						sum -= BatchTools.Manager.BatchQtyExistInLines(document, itemcode, whsCode, batchNr, binAbsEntry, ignoreReleease);

						if (ignoreReleease)
						{
							var parent =
							binItem.Childs[0].Properties.FirstOrDefault(k => k.GetValue("BinAbs", 0) == binAbsEntry);
							if (parent != null && parent.GetValue("RelQtty", 0.0) > 0)
							{
								binItem["OpenQuantity"] = parent.GetValue("RelQtty", 0.0);
								binItem["PreviousQuantity"] = parent.GetValue("Quantity", 0.0);
							}
						}
					}

					// Written whenever the branch above is entered. A Type that is empty and not
					// "None" leaves the value at 0.
					binItem["StockQuantity"] = sum;
				}

				QueryTypeEnum queryType;
				// Picks the custom query used to check the scan, comparing Type without regard to
				// case. Example: a PFBatchCreation line of type "bn" uses
				// BatchNumberSelectionForProductionReceiptPF, and a type other than BN or SN falls
				// back to BinAbsEntrySelection.
				if (transactionType == TransactionWMS.PFBatchCreation)
				{
					if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
						queryType = QueryTypeEnum.BatchNumberSelectionForProductionReceiptPF;
					else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
						queryType = QueryTypeEnum.SerialNumberSelectionForProductionReceiptPF;
					else
						queryType = QueryTypeEnum.BinAbsEntrySelection;
				}
				else if (
					binItem.Header.Exists(prp => prp.Name.Equals("Type", StringComparison.InvariantCultureIgnoreCase))
					&& transactionType != TransactionWMS.KindOfWarehouseOperation
					&& transactionType != TransactionWMS.KindOfPFAllocation
					)
				{
					if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
						queryType = connection.IsPFInstalled ? QueryTypeEnum.BatchForPickingPF : QueryTypeEnum.BatchNumberSelectionForPicking;
					else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
						queryType = connection.IsPFInstalled ? QueryTypeEnum.SerialNumberForPickingPF : QueryTypeEnum.SerialNumberSelectionForPicking;
					else
						queryType = QueryTypeEnum.BinAbsEntrySelection;

					// Picking allocations are included exactly when the connection reports that PF
					// pick-order allocations are not displayed for this transaction.
					binItem["IncludePickAlloc"] = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(transactionType);
				}
				else
				{
					// Lines without a Type header, and warehouse operations or PF allocations, use
					// the warehouse-code query.
					queryType = QueryTypeEnum.ZNOTUSED_WhsCodeSelection;
				}

				// The bin is checked by its AbsEntry as a string. A failed check throws an
				// exception instead of returning the 500 response used for an unknown bin.
				if (!CustomQueryManager.Manager.ValidScannerValue(
					binAbsEntry.ToString(),
					connection,
					Request,
					transactionType,
					queryType,
					document,
					binItem,
					null, binItem.UserFields))
					throw new Exception(Translator.Translate("Incorrect BinCode"));
			}
			else
			{
				response.StatusCode = HttpStatusCode.InternalServerError;
				response.Content = new StringContent(Translator.Translate("Incorrect BinCode"));
				return response;
			}

			response.Content = new ObjectContent<BusinessItem>(binItem, new JsonMediaTypeFormatter());
			return response;
		}

		/// <summary>
		/// Same request shape as ScannerBinCode, without the cache lookup. It stores the BinCode
		/// resolved for the warehouse, then validates it with the warehouse-code query.
		/// </summary>
		[HttpPut]
		[Route("api/Warehouses/Scanner/BindBinCode")]
		[SupportedScanningSegments(new string[] { "BinOrWhs" })]
		public HttpResponseMessage ScannerBindBinCode(ScannerPlaceholder scannerData)
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			var connection = Request.GetWMSConnection();
			var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, connection.Token, connection.IsHana);
			decoder.Parse(scannerData.ScannerData.RawDataString);

			var document = scannerData.PlaceHolder.BusinessItems[0];
			var binItem = scannerData.PlaceHolder.BusinessItems[1];
			TransactionWMS transactionType = (TransactionWMS)document["TransactionWMS"];
			string whsCode = (string)binItem["WhsCode"];
			string binCode = "";

			if (decoder.HasValue(SupportedApplicationIdentifier.BIN))
				binCode = decoder.GetValue(SupportedApplicationIdentifier.BIN);
			else
				binCode = scannerData.ScannerData.ScannerValue;


			if (connection.IsBin(binCode))
			{
				binItem["BinCode"] = connection.BinCode(binCode, whsCode);
				QueryTypeEnum queryType = QueryTypeEnum.ZNOTUSED_WhsCodeSelection;
				string queryValue;
				// The bind field of the configured query decides the value to check. AbsEntry
				// makes the check use the bin's numeric entry, stored on the line as well; any
				// other field checks the bin code text.
				string bindField = CustomQueryManager.Manager.GetBindFieldName(connection, transactionType, queryType);
				if (bindField.Equals("AbsEntry", StringComparison.InvariantCultureIgnoreCase))
				{
					binItem["AbsEntry"] = connection.BinAbsEntry((string)binItem["BinCode"], whsCode);
					// Reads back the value just stored, so the cast to int depends on BinAbsEntry
					// returning an int.
					queryValue = ((int)binItem["AbsEntry"]).ToString();
				}
				else
				{
					queryValue = (string)binItem["BinCode"];
				}
				if (!CustomQueryManager.Manager.ValidScannerValue(queryValue, connection, Request, transactionType, queryType, document,
					binItem, null, binItem.UserFields)
					)
					throw new Exception(Translator.Translate("Incorrect BinCode"));
			}
			else
			{
				response.StatusCode = HttpStatusCode.InternalServerError;
				response.Content = new StringContent(Translator.Translate("Incorrect BinCode"));
				return response;
			}

			response.Content = new ObjectContent<BusinessItem>(binItem, new JsonMediaTypeFormatter());
			return response;
		}

		[HttpPut]
		[Route("api/warehouses/whsorbinscan")]
		public HttpResponseMessage whsorbinscan([FromBody]BusinessItem value, string scannerValue = "")
		{
			// The public route passes no preferred decoder to the private overload.
			return whsorbinscan(value, null, scannerValue);
		}

		private HttpResponseMessage whsorbinscan([FromBody]BusinessItem value, BarcodeDecoder preferredDecoder, string scannerValue = "")
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			var connection = Request.GetWMSConnection();
			// Uses the controller's Decoder directly, with no per-request selection. The BIN value
			// is used only when Parse reports success, otherwise the decoder's RawData.
			var decoder = Decoder;
			var parsed = decoder.Parse(scannerValue);
			string binCode = "";
			if (parsed && decoder.HasValue(SupportedApplicationIdentifier.BIN))
				binCode = decoder.GetValue(SupportedApplicationIdentifier.BIN);
			else
				binCode = decoder.RawData;

			// True when any bin has this value as its code or as its barcode; EscapeSql doubles
			// single quotes before the value goes into the literal.
			bool binOrWhsData = connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OBIN\" WHERE \"BinCode\" = N'{0}' OR \"BarCode\" = '{0}'", EscapeSql(binCode))) > 0;
			if (binOrWhsData)
			{
				string whsRestriction = "";
				if (value.Header.Exists(prp => prp.Name.Equals("ToWhsCode", StringComparison.InvariantCultureIgnoreCase)))
					whsRestriction = value.Header["ToWhsCode"];
				else if (value.Header.Exists(prp => prp.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)))
					whsRestriction = value.Header["WhsCode"];

				// check bin
				if (connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OBIN\" WHERE \"BinCode\" = N'{0}'", EscapeSql(binCode))) == 0)
				{
					// not a bin, look for bin by matching BinBarCode and WhsCode (whsRestriction)
					if (!string.IsNullOrEmpty(whsRestriction))
					{
						binCode = connection.ExecuteScalar<string>(
							string.Format(
							"SELECT \"BinCode\" FROM \"OBIN\" WHERE \"BarCode\" = '{0}' AND \"WhsCode\" = '{1}' ",
							EscapeSql(binCode), EscapeSql(whsRestriction)));


					}
					// bin with only barcode and no whs restriction
					else
					{
						binCode = connection.ExecuteScalar<string>(
							string.Format(
							"SELECT \"BinCode\" FROM \"OBIN\" WHERE \"BarCode\" = '{0}'",
							EscapeSql(binCode)));
					}
				}
				// binCode may have been swapped for a real bin code above, so the lookup matches
				// either column again to find the owning warehouse.
				string whsCode = connection.ExecuteScalar<string>(string.Format("SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"BinCode\" = N'{0}' OR \"BarCode\" = '{0}'", EscapeSql(binCode)));
				var whsName = connection.ExecuteScalar<string>(string.Format("SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{0}'", EscapeSql(whsCode)));
				value["WhsCode"] = whsCode;
				int binAbsEntry = connection.BinAbsEntry(binCode, whsCode);
				value["ToBinAbs"] = binAbsEntry;
				value["BinAbs"] = binAbsEntry;
				value["BinAbsEntry"] = binAbsEntry;
				value["BinCode"] = binCode;
				// Example: warehouse "W1" named "Main" with bin "A1" shows as "W1: Main - A1".
				value["WhsDisplay"] = string.Format("{0}: {1} - {2}", whsCode, whsName, binCode);
				response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
			}
			else if (connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OWHS\" WHERE \"Inactive\" = 'N' AND \"WhsCode\" = N'{0}'", EscapeSql(binCode))) > 0)
			{
				// The scan is treated as a warehouse code. ShowBinEntry is set only for
				// bin-enabled warehouses; otherwise the key is not set at all.
				if (connection.BinEnabled(binCode)) value["ShowBinEntry"] = true;
				value["WhsCode"] = binCode;
				string whsName = connection.ExecuteScalar<string>(string.Format("SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{0}'", EscapeSql(binCode)));
				value["WhsDisplay"] = string.Format("{0}: {1}", binCode, whsName);
				response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
			}
			else
			{
				// Neither a bin nor an active warehouse matched the scan.
				response.StatusCode = HttpStatusCode.InternalServerError;
				response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
				return response;
			}

			return response;
		}

		private static string EscapeSql(string value)
		{
			// Doubling each single quote lets the value sit inside a quoted SQL literal; null is
			// returned unchanged.
			return value == null ? null : value.Replace("'", "''");
		}

	}
}
