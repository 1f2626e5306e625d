/*
 * Web API endpoints for a stock-counting session: they remove counted lines (non-managed, batch or
 * serial), rename and close the counting header, and produce a configurable message after a batch
 * is added. Each removal endpoint reads the line from the second business item, gets an
 * InventoryCountingSerivice for the counting code, and runs a delete action only after the user
 * has confirmed. Header changes go through the same service with an EditHeaderAction.
 * SetMessageAfterAddBatch stores a query result in SpecificMessage, and
 * DisplayMessageAfterAddBatch only reads that field back from the item it is sent, so the message
 * must be set first.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
	public partial class StockCountingWMSController : Base.BaseController
	{
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/{Code}/removenon", Name = "removenonwms")]
		public HttpResponseMessage RemoveNonItem(BusinessItemPlaceholder value, string Code, bool ignoreQuestion = false)
		{
			HttpResponseMessage result = new HttpResponseMessage();
			WMSConnection connection = this.Connection;
			// The placeholder must hold at least two business items. Index 0 is sent back
			// unchanged as the response body, and index 1 describes the line to remove.
			BusinessItem bi = value.BusinessItems[0];
			BusinessItem addBI = value.BusinessItems[1];
			string itemCode = addBI["itemCode"];
			string whsCode = addBI["WhsCode"];
			int absEntry = addBI["BinAbsEntry"];
			// A bin entry of zero or less becomes an empty string, so 0 gives "" and 15 gives
			// "15". This lets lines without a bin match on item and warehouse alone.
			string binAbsEntry = absEntry <= 0 ? string.Empty : absEntry.ToString();
			string addType = addBI["Type"];
			InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
			// Only lines whose Type is EDIT, in any letter case, are deleted. For any other type
			// the method skips the service and simply echoes bi.
			if (addType.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
			{
				// This is a two-step round trip. The first call returns a Yes/No prompt and
				// deletes nothing, and only a repeat call with ignoreQuestion set reaches the
				// delete.
				if (!ignoreQuestion)
				{
					string title = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), itemCode);
					string no = Translator.Translate("No");
					string yes = Translator.Translate("Yes");
					return ResponseTools.GetConfirmationResponse(title, yes, no, "");
				}
				var action = new DeleteNonManagedItemAction(itemCode, whsCode, binAbsEntry);
				// The action runs with the connection's token, so the deletion applies to the
				// counting chosen by Code for this session.
				service.Execute(action, connection.Token);
			}
			// The response keeps the default 200 status and returns the first business item as
			// JSON.
			result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return result;
		}
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/{Code}/removebatch", Name = "removebatch")]
		public HttpResponseMessage RemoveBatch(BusinessItemPlaceholder value, string Code, bool ignoreQuestion = false)
		{
			HttpResponseMessage result = new HttpResponseMessage();
			WMSConnection connection = this.Connection;
			BusinessItem bi = value.BusinessItems[0];
			BusinessItem addBI = value.BusinessItems[1];
			string itemCode = addBI["itemCode"];
			string whsCode = addBI["WhsCode"];
			int absEntry = addBI["BinAbsEntry"];
			string binAbsEntry = absEntry <= 0 ? string.Empty : absEntry.ToString();
			// Batch lines are identified by DistNumber as well as item, warehouse and bin. The
			// same number is shown in the confirmation text.
			string distNumber = addBI["DistNumber"];
			string addType = addBI["Type"];
			InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
			if (addType.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
			{
				if (!ignoreQuestion)
				{
					string title = string.Format(Translator.Translate("Are you sure to delete batch '{0}' from the list?"), distNumber);
					string no = Translator.Translate("No");
					string yes = Translator.Translate("Yes");
					return ResponseTools.GetConfirmationResponse(title, yes, no, "");
				}
				var action = new DeleteBatchManagedItemAction(itemCode, whsCode, binAbsEntry, distNumber);
				service.Execute(action, connection.Token);
			}
			result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return result;
		}
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/{Code}/removeserial", Name = "removeserial")]
		public HttpResponseMessage RemoveSerial(BusinessItemPlaceholder value, string Code, bool ignoreQuestion = false)
		{
			HttpResponseMessage result = new HttpResponseMessage();
			WMSConnection connection = this.Connection;
			BusinessItem bi = value.BusinessItems[0];
			BusinessItem addBI = value.BusinessItems[1];
			string itemCode = addBI["itemCode"];
			string whsCode = addBI["WhsCode"];
			int absEntry = addBI["BinAbsEntry"];
			string binAbsEntry = absEntry <= 0 ? string.Empty : absEntry.ToString();
			// Serial lines are identified by SerialNumber. Otherwise the flow matches RemoveBatch,
			// using a serial delete action instead.
			string serialNumber = addBI["SerialNumber"];
			string addType = addBI["Type"];
			InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
			if (addType.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
			{
				if (!ignoreQuestion)
				{
					string title = string.Format(Translator.Translate("Are you sure to delete serial '{0}' from the list?"), serialNumber);
					string no = Translator.Translate("No");
					string yes = Translator.Translate("Yes");
					return ResponseTools.GetConfirmationResponse(title, yes, no, "");
				}
				var action = new DeleteSerialManagedItemAction(itemCode, whsCode, binAbsEntry, serialNumber);
				service.Execute(action, connection.Token);	
			}
			result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return result;
		}
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/openeditheader", Name = "stockcountingwmsopeneditheader")]
		public HttpResponseMessage OpenHeaderForEdition(BusinessItem bi)
		{
			HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
			WMSConnection connection = this.Connection;



			// Both definitions are loaded from disk on every call: the business object XML and the
			// EditHeader workflow under the StockCountingWMS workflow folder.
			string businessObjectPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
			string workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), @"StockCountingWMS/EditHeader.xml");
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			// The "addheader" part of the business object shapes the item that the edit workflow
			// shows.
			BusinessObject bo = this.GetBusinessObject(businessObjectPath, parameters, "addheader");
			BusinessItem businessItem = new BusinessItem(bo);
			string code = bi["Code"];
			InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);
			businessItem["Code"] = code;
			// The workflow opens with the current header name already filled in for the given
			// Code.
			businessItem["HeaderName"] = service.GetHeaderName();
			Model.UI.Workflows.Workflow workflow = this.GetWorkflow(workflowPath, businessItem);
			result = ResponseTools.GetWorkflowResponse(workflow);

			return result;
		}
		[HttpPostAttribute]
		[RouteAttribute("api/stockcountingwms/editheader")]
		public HttpResponseMessage EditHeader(BusinessItem bi,string headerName)
		{
			// A successful rename answers 201 Created with no body.
			HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.Created);
			// An empty name is rejected before any service lookup or database check.
			if(string.IsNullOrEmpty(headerName))
				return ResponseTools.GetErrorResponse(Translator.Translate("Stock counting name cannot be empty"));
			WMSConnection connection = this.Connection;
			string code = bi["Code"];
			StockCountingHeaderService headerService = InventoryCountingServiceManager.GetStockCountingHeaderService();
			// The name must be unique across counting headers. The check passes the token and the
			// IsHana flag from the current connection.
			if(headerService.CheckIfHeaderNameExists(connection.Token,connection.IsHana,headerName))
				return ResponseTools.GetErrorResponse(Translator.Translate("Stock counting with that name already exists"));
			InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);
			// Given only a name, EditHeaderAction renames the header and passes no status.
			var action = new EditHeaderAction(headerName);
			service.Execute(action, connection.Token);

			return result;
		}

		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/{Code}/closeheader", Name = "closeheader")]
		public HttpResponseMessage CloseHeader(BusinessItem bi, string headerName, string Code, bool ignoreQuestion = false)
		{
			HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.Created);
			WMSConnection connection = this.Connection;
			// Closing always asks first. The close only happens on a call with ignoreQuestion set.
			if (!ignoreQuestion)
			{
				string title = string.Format(Translator.Translate("Are you sure to close stock counting '{0}'?"), headerName);
				string no = Translator.Translate("No");
				string yes = Translator.Translate("Yes");
				return ResponseTools.GetConfirmationResponse(title, yes, no, "");
			}
			else
			{
				InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
				// The same EditHeaderAction is used to close the header, now with status Closed
				// and the header name.
				var action = new EditHeaderAction(headerName, CylaLia.WMS.API.BusinessObjects.InventoryCounting.Header.StatusType.Closed);
				service.Execute(action, connection.Token);
				return result;

			}
		}
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/SetMessageAfterAddBatch")]
		public HttpResponseMessage SetMessageAfterAddBatch(BusinessItem bi)
		{
			HttpResponseMessage result = new HttpResponseMessage();
			WMSConnection connection = this.Connection;
			// When the configuration flag is off, bi comes back unchanged and SpecificMessage is
			// not set.
			if (this.CustomConfiguration.ReadBoolValue("SCDemonstrateSpecificMessageAfterAddingBatch"))
			{
				string messageSQLQuery = this.CustomConfiguration.ReadValue("SCSpecificMessageAfterAddingBatchSqlQuery");
				// The SQL text comes from configuration and is built against bi and the request
				// before it runs. The single scalar result becomes the message.
				bi["SpecificMessage"] = connection.ExecuteScalar<string>(
					CylaLia.Tools.SQL.SQLTools
					.Manager.GetSQLQuery(connection, messageSQLQuery, bi,
					 null, null, null, this.Request));
			}
			result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return result;
		}
		[HttpPutAttribute]
		[RouteAttribute("api/stockcountingwms/DisplayMessageAfterAddBatch")]
		public HttpResponseMessage DisplayMessageAfterAddBatch(BusinessItem value)
		{
			HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.Created);

			string message = value["SpecificMessage"];
			// A missing or null message gives an empty plain-text body with status 201 rather than
			// an error.
			result.Content = new StringContent(message ?? string.Empty);
			return result;
		}
	}
}
