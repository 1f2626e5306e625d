/*
 * Exposes POST endpoints that create ProcessForce pick receipts for production orders, production
 * receipts and pick lists. Each endpoint reads an optional BusinessProperties object and a
 * required Data token from the request body. It deserializes Data with the shared
 * Globals.JsonSerializerSettings and hands it to an action obtained through New<I...>(). Before
 * the action runs, an OnErrorOccured handler is attached that records failures in the action's own
 * error collection. After the run, the endpoint returns a normal result when that collection is
 * empty and an error result otherwise. CreatePickReceiptForProductionReceipt instead routes errors
 * to HandleActionErrors and builds its reply with GetResult without checking errors.
 */
using CylaLia.Base;
using CylaLia.BaseLayer;
using CylaLia.Core2.Messages;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForPickList;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionOrder;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt;
using CylaLia.ProcessForce.API.Errors;
using CylaLia.ProcessForce.API.Structures.UDT;
using CylaLia.ProcessForce.API.Structures.UDT.Detail;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Batch;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Position;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Serial;
using CylaLia.WebAPI.Controllers.ProcessForce.ContractControllers;
using CylaLia.WebAPI.Globals;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.ExtensionMethods;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickReceiptsController : BaseController
    {
        [Route("ProcessForce/CreatePickReceiptForProductionOrder/")]
        [HttpPost]
        public async Task<HttpResponseMessage> CreatePickReceiptForProductionOrder(JObject jsonBusinessProperties)
        {
            BusinessProperties businessProperties;
            JToken value;
            // This is a case-sensitive match on "BusinessProperties". When the key is absent, a
            // default BusinessProperties is used, so the result builder always receives one.
            if (jsonBusinessProperties.TryGetValue("BusinessProperties", StringComparison.InvariantCulture, out value))
                businessProperties = jsonBusinessProperties["BusinessProperties"].ToObject<BusinessProperties>();
            else
                businessProperties = new BusinessProperties();

            // "Data" must be present, because the JObject indexer returns null for a missing key
            // and ToString would then throw. The token is turned back into text so it can be
            // parsed again with the shared serializer settings.
            var jData = jsonBusinessProperties["Data"].ToString();

            var Data = JsonConvert.DeserializeObject<CreatePickReceiptForProductionOrderHeader>(jData, Globals.JsonSerializerSettings.Settings);
            var action = await CreatePickReceiptForProductionOrderAsync(Data);

            var actionResult = new ActionResult(this.Request, this.Response);
            // The whole action object, not just the header, is passed along as IncludeObject,
            // together with the IncludeProperty value from the request.
            actionResult.IncludeProperty = Data.IncludeProperty;
            actionResult.IncludeObject = action;
            // The checked header is wrapped in a one-item list for GetResult. Any recorded error
            // switches the reply to GetErrorResult instead.
            if (action.ProductionOrdersWithError.Count == 0)
                return actionResult.GetResult(new List<CreatePickReceiptForProductionOrderHeader>() { action.ProductionOrderCheched }, businessProperties);
            else
                return actionResult.GetErrorResult(action.ProductionOrdersWithError);

        }

        /// <summary>
        /// Runs the single-order action asynchronously and returns the action itself, so the
        /// endpoint can read its checked header and its error list.
        /// </summary>
        private async   Task<CreatePickReceiptForProductionOrder> CreatePickReceiptForProductionOrderAsync(CreatePickReceiptForProductionOrderHeader pProductionOrder)
        {
            var action = New<ICreatePickReceiptForProductionOrder>();
            action.ProductionOrderCheched = pProductionOrder;
            
            // Each error event adds an entry tagged "UDT_WEBAPI" whose U_CT_ID is the pick
            // receipt's DocEntry as text (DocEntry 15 gives "15"). The entry carries the event
            // message followed by that DocEntry.
            action.OnErrorOccured += (sender, ev) =>
            {
                action.ProductionOrdersWithError.Add(new CreatePickReceiptForProductionOrderHeader() { U_CT_ID = pProductionOrder.PickReceipt.DocEntry.ToString()}, "UDT_WEBAPI", ev.Message + $" AbsoluteEntry={pProductionOrder.PickReceipt.DocEntry})");
            };
            var IsSucceeded = await action.ProcessAsync();
            if (IsSucceeded)
            {
                // On success, the DocEntry and No held by action.ProductionOrderCheched are
                // written onto the caller's header. On failure, the header keeps its incoming
                // values.
                pProductionOrder.PickReceipt.DocEntry = action.ProductionOrderCheched.PickReceipt.DocEntry;
                pProductionOrder.PickReceipt.No = action.ProductionOrderCheched.PickReceipt.No;
            }
            return action;
        }


        [Route("ProcessForce/CreatePickReceiptsForProductionOrder/")]
        [HttpPost]

        public HttpResponseMessage CreatePickReceiptsForProductionOrder(JObject jsonBusinessProperties)
        {
            BusinessProperties businessProperties;
            JToken value;
            if (jsonBusinessProperties.TryGetValue("BusinessProperties", StringComparison.InvariantCulture, out value))
                businessProperties = jsonBusinessProperties["BusinessProperties"].ToObject<BusinessProperties>();
            else
                businessProperties = new BusinessProperties();

            var jData = jsonBusinessProperties["Data"].ToString();

            // Here Data is a JSON array, and each element becomes one production order header.
            var productionOrdersData = JsonConvert.DeserializeObject<List<CreatePickReceiptForProductionOrderHeader>>(jData, Globals.JsonSerializerSettings.Settings);

            var action = CreatePickReceiptsForProductionOrder(productionOrdersData);
            var actionResult = new ActionResult(this.Request, this.Response);


            if (action.ProductionOrdersWithError.Count == 0)
                return actionResult.GetResult(action.ProductionOrdersCheched, businessProperties);
            else
                return actionResult.GetErrorResult(action.ProductionOrdersWithError);
        }

        /// <summary>
        /// Batch variant: all orders are handed to one action, which runs synchronously.
        /// </summary>
        private CreatePickReceiptForProductionOrders CreatePickReceiptsForProductionOrder(List<CreatePickReceiptForProductionOrderHeader> pProductionOrders)
        {
            var action = New<ICreatePickReceiptForProductionOrders>();
            action.ProductionOrdersCheched = pProductionOrders;
            // Emptying the error collection before the run means the caller's Count == 0 test
            // reflects only errors from this call.
            action.ProductionOrdersWithError.Clear();
            action.OnErrorOccured += (sender, ev) =>
            {
                string outError = string.Format("Error in Process: {0} Code: {1} : {2} ", ev.Type, ev.Code, ev.Message);
                // This handler ties an error to the event type, stored in U_CT_ID, rather than to
                // a specific order. With Type X, Code 5 and message m, the text reads "Error in
                // Process: X Code: 5 : m ".
                action.ProductionOrdersWithError.Add(new CreatePickReceiptForProductionOrderHeader() { U_CT_ID = ev.Type.ToString() }, "UDT_WEBAPI", outError);
            };
            var IsSucceeded = action.Process();
            return action;
        }

        [Route("ProcessForce/CreatePickReceiptsByProduction/")]
        [HttpPost]
        public async Task<HttpResponseMessage> CreatePickReceiptsByProduction(JObject jsonBusinessProperties)
        {
            BusinessProperties businessProperties;
            JToken value;
            if (jsonBusinessProperties.TryGetValue("BusinessProperties", StringComparison.InvariantCulture, out value))
                businessProperties = jsonBusinessProperties["BusinessProperties"].ToObject<BusinessProperties>();
            else
                businessProperties = new BusinessProperties();

            var jData = jsonBusinessProperties["Data"].ToString();

            var productionOrdersData = JsonConvert.DeserializeObject<List<CreatePickReceiptForProductionOrderHeader>>(jData, Globals.JsonSerializerSettings.Settings);

            var action = await CreatePickReceiptsByProductionAsync(productionOrdersData);

            var actionResult = new ActionResult(this.Request, this.Response);


            if (action.ProductionOrdersWithError.Count == 0)
                return actionResult.GetResult(action.ProductionOrdersCheched, businessProperties);
            else
                return actionResult.GetErrorResult(action.ProductionOrdersWithError);
        }

        private async Task<CreatePickReceiptsByProductionReceipt> CreatePickReceiptsByProductionAsync(List<CreatePickReceiptForProductionOrderHeader> pProductionOrders)
        {
            
            var action = New<ICreatePickReceiptsByProductionReceipt>();

            // The input is assigned to ProductionOrdersChechedBy. The endpoint later responds with
            // ProductionOrdersCheched, a separate property read from the action after the run.
            action.ProductionOrdersChechedBy = pProductionOrders;
            action.ProductionOrdersWithError.Clear();

            action.OnErrorOccured += (sender, ev) =>
            {
                string outError = string.Format("Error in Process: {0} Code: {1} : {2} ", ev.Type, ev.Code, ev.Message);
                // The failing order is found by position: the input at index
                // ProductionOrdersCheched.Count, taken when the event fires, supplies DocEntry.
                // With two orders already in that list, pProductionOrders[2] is reported.
                action.ProductionOrdersWithError.Add(new CreatePickReceiptForProductionOrderHeader() { DocEntry = pProductionOrders[action.ProductionOrdersCheched.Count].PickReceipt.DocEntry, U_CT_ID = ev.Type.ToString() }, "UDT_WEBAPI", outError);
            };
            var IsSucceeded = await action.ProcessAsync();
            return action;
        }

        [Route("ProcessForce/CreatePickReceiptsByPickLists/")]
        [HttpPost]
        public async  Task<HttpResponseMessage> CreatePickReceiptsByPickLists(JObject jsonBusinessProperties)
        {
            BusinessProperties businessProperties;
            JToken value;
            if (jsonBusinessProperties.TryGetValue("BusinessProperties", StringComparison.InvariantCulture, out value))
                businessProperties = jsonBusinessProperties["BusinessProperties"].ToObject<BusinessProperties>();
            else
                businessProperties = new BusinessProperties();

            var jData = jsonBusinessProperties["Data"].ToString();

            var pickListsData = JsonConvert.DeserializeObject<List<CreatePickReceiptForPickListHeader>>(jData, Globals.JsonSerializerSettings.Settings);

            var action = await CreatePickReceiptsByPickListsAsync(pickListsData);

            var actionResult = new ActionResult(this.Request, this.Response);


            if (action.PickListsWithError.Count == 0)
                return actionResult.GetResult(action.PickListsCheched, businessProperties);
            else
                return actionResult.GetErrorResult(action.PickListsWithError);
        }

        /// <summary>
        /// Utworzenie pobrań PR na podstawie automatycznych PL
        /// </summary>
        /// <param name="pickLists">Lista PL do przetworzenia</param>
        /// <returns>ID przetworzonych PL</returns>
        private async  Task<CreatePickReceiptsByPickLists> CreatePickReceiptsByPickListsAsync(List<CreatePickReceiptForPickListHeader> pickLists)
        {
            var action = New<ICreatePickReceiptsByPickLists>();

            // PickListsCheched starts out as the very list passed in, so the handler's index
            // lookup and the response read the same list object unless the action replaces it.
            action.PickListsCheched = pickLists;
            action.PickListsWithError.Clear();

            action.OnErrorOccured += (sender, ev) =>
            {
                string outError = string.Format("Error in Process: {0} Code: {1} : {2} ", ev.Type, ev.Code, ev.Message);
                // Uses the same positional lookup as the production-receipt handler: the value of
                // PickListsCheched.Count when the error is raised selects the pick list whose
                // DocEntry is reported.
                action.PickListsWithError.Add(new CreatePickReceiptForPickListHeader() { DocEntry = pickLists[action.PickListsCheched.Count].DocEntry, U_CT_ID = ev.Type.ToString() }, "UDT_WEBAPI", outError);
            };
            var IsSucceeded = await action.ProcessAsync();
            return action;
        }
        
        /// <summary>
        /// Push Production Receipt with Picked Items(Batch/Serial Numbers) for its related Production Order.
        /// </summary>
        /// <param name="jsonBusinessProperties"></param>
        /// <returns>Production Receipt Object</returns>
        [Route("ProcessForce/CreatePickReceiptForProductionReceipt/")]
        [HttpPost]
        public async  Task<HttpResponseMessage> CreatePickReceiptForProductionReceipt(JObject jsonBusinessProperties)
        {

            //-- Checking if BusinessProperties is provided within request
            BusinessProperties businessProperties;
            JToken value;
            if (jsonBusinessProperties.TryGetValue("BusinessProperties", StringComparison.InvariantCulture, out value))
                businessProperties = jsonBusinessProperties["BusinessProperties"].ToObject<BusinessProperties>();
            else
                businessProperties = new BusinessProperties();

            var jData = jsonBusinessProperties["Data"].ToString();

            var Data = JsonConvert.DeserializeObject<Model.ProcessForce.CreatePickReceiptForProductionReceipt>(jData, Globals.JsonSerializerSettings.Settings);

            var action = New<ICreatePickReceiptForProductionReceipt>();
            // The action receives the result of InternalClone() rather than Data, so Data stays
            // available afterwards for IncludeProperty.
            var productionReceipt = Data.InternalClone();
            action.ProductionReceipt = productionReceipt;

            // Errors go to the controller's HandleActionErrors, and no error list is checked
            // further down.
            action.OnErrorOccured += (sender, ev) =>
            {
                HandleActionErrors(ev);
            };

            // The out argument replaces productionReceipt with the receipt handed back by the
            // action. That object becomes both IncludeObject and the response body.
            await action.ProcessAsync(out productionReceipt);

            var actionResult = new ActionResult(this.Request, this.Response);
            actionResult.IncludeProperty = Data.IncludeProperty;
            actionResult.IncludeObject = productionReceipt;

            return actionResult.GetResult(productionReceipt, businessProperties);
        }

    }
}
