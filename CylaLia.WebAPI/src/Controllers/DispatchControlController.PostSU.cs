/*
 * Two PUT endpoints for dispatch control. PostSU records a scanned SU against a delivery: it
 * updates the SU's quantities and package numbers, adds an SU record inside a transaction, and may
 * add a header record. It then returns the cleaned business item as JSON, or a 500 with the error
 * text. ScannerDelivery decodes a scanned delivery number and finds an open delivery by DocNum or
 * DocEntry. If custom-query validation passes, it hands off to GetDeliveryDetails; otherwise it
 * returns a translated "Delivery not found" error.
 */
namespace CylaLia.WebAPI.Controllers
{
	using System;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Web.Http;
	using CylaLia.Base;
	using CylaLia.Base.CustomQuery;
	using CylaLia.BaseLayer.DI;
	using CylaLia.Connection;
	using CylaLia.WebAPI.Model.BusinessItem;
	using CylaLia.WebAPI.Model.Placeholders;
	using static CylaLia.WebAPI.Tools.ControllerTools;
	using CylaLia.WMS.API.Attributes.Barcoder;
	using CylaLia.WMS.API.Services.Barcoder;
	using CylaLia.Barcode.Decoder;
	using CylaLia.Core2;
	using CylaLia.Tools.Documents;
	using CylaLia.WMS.API.BusinessObjects.DispatchControl;

	using NLog;
	using CylaLia.WebAPI.Tools;

	/// <summary>
	///     Controller for Dispatch Control
	/// </summary>
	public partial class DispatchControlController : BaseController
	{

		/// <summary>
		///     Post SU for Dispatch Control
		/// </summary>
		/// <returns></returns>
		/// <response code="403">Forbidden</response>
		/// <response code="200">OK</response>
		/// <response code="500">Internal Server Error</response>
		/// <response code="400">Bad Request</response>
		[Route("api/dispatchcontrol/PostSU")]
		[HttpPut]
		public HttpResponseMessage PostSU(BusinessItem value)
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			WMSConnection connection = Connection;
			var docEntry = value["DocEntry"];
			IDispatchControl busObj = CoreManager.GetUDO(connection.Token, "CT_WMS_OVDA") as IDispatchControl;

			// The work runs under the object returned by LockObject(Request), so concurrent calls
			// that get the same object run one at a time.
			lock (LockObject(Request))
			{
				try
				{
					// The quantity update and the SU record share one transaction, so a failed Add
					// rolls back the quantity changes too.
					connection.StartTransaction();
					var sscc = value["SUCode"];
					DispatchControl.Manager.UpdateQtyAndPackageNumberForSU(connection, value, sscc, true);

					busObj.U_LineNum = "-1";
					busObj.U_Status = "Y";
					busObj.U_Header = "N";
					busObj.U_DocBaseEntry = docEntry;
					busObj.U_Type = "SU";
					busObj.U_SUCode = sscc;

					DispatchControl.Manager.SaveExtraField(busObj, value);
					// Add returns 0 on success. Any other code is thrown so the catch block rolls
					// back and reports the company's last error.
					int result = busObj.Add();
					if (result != 0)
						throw new InvalidOperationException("Adding the SU record failed with code " + result + ".");

					connection.EndTransaction(BoWfTransOpt.wf_Commit);

					// This header record is added after the commit, so it is outside the
					// transaction that the catch block would roll back.
					if (value.Childs[0].Properties.Count == 0)
					{
						busObj.U_LineNum = "-1";
						busObj.U_Status = "Y";
						busObj.U_Header = "Y";
						busObj.U_DocBaseEntry = docEntry;
						busObj.Add();
					}
					DispatchControl.Manager.ClearSULogicFields(value, CustomConfiguration);
				}
				catch (Exception ex)
				{
					// The check avoids ending a transaction twice when the failure happens after
					// the commit.
					if (connection.InTransaction)
						connection.EndTransaction(BoWfTransOpt.wf_RollBack);

					// A non-empty company error description is logged with its code and becomes
					// the response body. Otherwise the exception is logged and its message is
					// returned.
					string error = connection.Company.GetLastErrorDescription();
					if (!string.IsNullOrEmpty(error))
						_log.Error("Error when saving Dispatch Control. SAP Code: {0}, SAP Message: {1}",
							connection.Company.GetLastErrorCode(), connection.Company.GetLastErrorDescription());
					else
					{
						_log.Error(ex);
						error = ex.Message;
					}
					response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
					{
						Content = new StringContent(error)
					};
					return response;
				}
				finally
				{
					// busObj is disposed on both the success path and the early error return.
					busObj.Dispose();
				}
			}
			response.StatusCode = HttpStatusCode.OK;
			response.Content =  new ObjectContent<BusinessItem>(
					value,
					new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return response;
		}

		/// <summary>
		///     Get Delivery for provide Scanner Value for Dispatch Control
		/// </summary>
		/// <returns></returns>
		/// <response code="403">Forbidden</response>
		/// <response code="200">OK</response>
		/// <response code="500">Internal Server Error</response>
		/// <response code="400">Bad Request</response>
		[Route("api/dispatchcontrol/ScannerDelivery")]
		[HttpPut]
		[SupportedScanningSegments("DocNumber")]
		public HttpResponseMessage ScannerDelivery(ScannerPlaceholder scannerData, string scannerValue = "")
		{
			var result = new HttpResponseMessage();
			BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
			WMSConnection connection = Connection;
			BusinessItem businessItem = scannerData.BusinessItem;
			// The configured card codes are split on ';' and stored on the item for use by later
			// queries.
			businessItem["DispatchCardCodes"] = CustomConfiguration.ReadValue("DispatchControlVerifyPartNumbersCardCodes").Split(';').ToList().PrepatingInQuery();
			TransactionWMS transaction = (TransactionWMS)businessItem["TransactionWMS"];

			barcoder.Parse(scannerData.ScannerData.RawData);
			string docNumber = barcoder.GetDocNumber();
			int documentDeliveryEntry = 0;
			int docNumberValue;
			// A doc number that does not parse as an integer leaves documentDeliveryEntry at 0,
			// which ends in the not-found response.
			if (int.TryParse(docNumber, out docNumberValue))
			{
				string query = $"SELECT \"DocEntry\" FROM \"ODLN\" {connection.GetWithNoLock()} WHERE \"DocStatus\" <> 'C' AND ";
				// The flag chooses the column. For a scan of "1234", it matches DocNum = 1234 when
				// set and DocEntry = 1234 otherwise. Closed deliveries ('C') are excluded either
				// way.
				if (CustomConfiguration.ReadBoolValue("chbCommonDispatchControlScanDocNumDelivery"))
					query += $"\"DocNum\" = {docNumberValue}";
				else
					query += $"\"DocEntry\" = {docNumberValue}";

				documentDeliveryEntry = connection.ExecuteScalar<int>(query);
			}
			// A result of 0 counts as no delivery, and the custom query can still reject a found
			// entry.
			if (documentDeliveryEntry != default(int) 
				&& CustomQueryManager.Manager.ValidScannerValue(documentDeliveryEntry.ToString(), connection, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.DispatchOutgoingGoods_DeliveryDocNum, businessItem, null, null, businessItem.UserFields, false))
			{
				// DocEntry is stored as a string on the item before GetDeliveryDetails builds the
				// response.
				businessItem["DocEntry"] = documentDeliveryEntry.ToString();
				return GetDeliveryDetails(businessItem, documentDeliveryEntry);
			}
			else
			{
				result = ResponseTools.GetErrorResponse(Translator.Translate("Delivery not found"));
			}


			return result;
		}
	}
}
