/*
 * REST endpoints for warehouses, their bin locations, warehouses bound to business partners,
 * receipt pallets and putaway documents, plus a container that groups putaway lines by pallet
 * entry. Each action takes the request's WMS connection, asks its company for a service by name,
 * and disposes the service when the using block ends. Most actions parse the query string into a
 * filter and sorter with a Query class, add fixed conditions from route values, call the service
 * and wrap the result in a response. Putaway runs from matching lines, to previewing transactions,
 * to posting an InventoryIn document.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;
using CylaLia.Tools.Documents;
using System;
using System.Transactions;
using NLog;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BaseInfo;
using CylaLia.WMS.API.DocumentsServices;
using CylaLia.WMS.API.Filters;
using TransactionWMS = CylaLia.WMS.API.Transactions.TransactionWMS;

namespace CylaLia
{
    public partial class WarehousesController :  BaseController
    {
        #region Base

        public HttpResponseMessage Get()
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                // The query string is parsed twice, once by a fresh WarehouseQuery for the filter
                // and again for the sorter.
                var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();

                // This runs after parsing, so any page size CreateFilter set is replaced by 50.
                filter.PageSize = 50;

                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                // Obsolete must equal "N", so only active warehouses are listed, on top of
                // whatever the client filtered.
                filter.Properties.Add(CylaLia.WMS.API.Filters.FilterConsts.Warehouse.Fields.Obsolete, new List<Filter.Condition>
            {
                new Filter.Condition
                {
                    Operation= Filter.Operation.EQUAL,
                    Value = "N"
                }
            });

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetList(filter, sorter));

            }
        }

        public HttpResponseMessage Get(string id)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                var warehouse = warehouseSVC.GetByKey(id);

                // A null result from GetByKey becomes 404 with no body.
                if (warehouse == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound);
                else
                    return Request.CreateResponse(HttpStatusCode.OK, warehouse);
            }
        }

        #endregion

        #region Reserved Warehouse

        /// <summary>
        /// Lists warehouses whose Reserved field equals "Y". Unlike Get, the page size is left as
        /// parsed.
        /// </summary>
        public HttpResponseMessage GetReserved()
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(CylaLia.WMS.API.Filters.FilterConsts.Warehouse.Fields.Reserved, new List<Filter.Condition>{
                   new Filter.Condition
                   {
                       Operation = Filter.Operation.EQUAL,
                       Value = "Y"
                   }
                   });

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetList(filter, sorter));
            }
        }

        public HttpResponseMessage GetReserved(string id)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
            var warehouse = warehouseSVC.GetByKey(id);

                // A warehouse that exists but is not marked reserved also returns 404, so this
                // route only ever shows reserved warehouses.
                if(warehouse != null &&  warehouse.Reserved == FormsConsts.YES)
                    return Request.CreateResponse(HttpStatusCode.OK, warehouse);
                else
                    return Request.CreateResponse(HttpStatusCode.NotFound);

            }
        }

        #endregion

        #region (Warehouse) BinLocations

        /// <summary>
        /// The warehouse must exist (otherwise 404) before its bins are listed, filtered by the
        /// client query plus the warehouse code.
        /// </summary>
        [Route("api/warehouses/{whCode}/binlocations")]
        public HttpResponseMessage GetListOfBinLocations(string whCode)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
            var warehouse = warehouseSVC.GetByKey(whCode);

            if (warehouse == null)
                return Request.CreateResponse(HttpStatusCode.NotFound);

            var filter = new BinLocationQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter()
              .Add(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId, whCode);
                // If no condition ended up under WarehouseId after the Add, the empty entry is
                // removed before the filter reaches the service.
                if (filter.Properties[CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId].Count == 0)
                    filter.Properties.Remove(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId);

            var sorter = new BinLocationQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetListOfBinLocations(filter, sorter));

            }
        }

        /// <summary>
        /// The int constraint means a non-numeric bin id does not match this route. The bin is
        /// looked up by warehouse code plus DocumentEntry.
        /// </summary>
        [Route("api/warehouses/{whCode}/binlocations/{id:int}")]
        public HttpResponseMessage GetBinLocationById(string whCode, int id)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
            var warehouse = warehouseSVC.GetByKey(whCode);

            if (warehouse == null)
                return Request.CreateResponse(HttpStatusCode.NotFound);

                var filter = new BinLocationQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter()
                    .Add(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId, whCode)
                    .Add(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.DocumentEntry, id);
                var sorter = new BinLocationQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                if (filter.Properties[CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId].Count == 0)
                    filter.Properties.Remove(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.WarehouseId);

                // Same cleanup as for WarehouseId: an empty DocumentEntry entry is dropped.
                if (filter.Properties[CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.DocumentEntry].Count == 0)
                    filter.Properties.Remove(CylaLia.WMS.API.Filters.FilterConsts.BinLocation.Fields.DocumentEntry);

                var bins = warehouseSVC.GetListOfBinLocations(filter, sorter);
                // An empty result becomes 404; otherwise the whole list result is returned, not a
                // single bin.
                if (bins.List.Count() == 0)
                    return Request.CreateResponse(HttpStatusCode.NotFound);

                return Request.CreateResponse(HttpStatusCode.OK, bins);
            }
        }

        #endregion

        #region BusinessPartner Warehouse 

        #region BP Code
        /// <summary>
        /// The literal "businesspartner_code=" sits inside the path segment, so
        /// api/warehouses/businesspartner_code=C1 binds CardCode to "C1". The result lists the
        /// warehouses bound to that partner.
        /// </summary>
        [Route("api/warehouses/businesspartner_code={CardCode}")]
        public HttpResponseMessage GetWarehouseList(string CardCode)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(BusinessPartnerFilterConsts.BusinessPartnerCode, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = CardCode
                    }
                });
                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetListOfBindedWarehouses(filter, sorter));
            }
        }

        /// <summary>
        /// Narrows the bound-warehouse lookup to the partner code and the warehouse code from the
        /// route. Whatever GetBindedWarehouseByKey returns is sent with 200.
        /// </summary>
        [Route("api/warehouses/businesspartner_code={CardCode}/{id}")]
        public HttpResponseMessage GetWarehouseById(string id, string CardCode)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(BusinessPartnerFilterConsts.BusinessPartnerCode, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = CardCode
                    }
                });
                filter.Properties.Add(WarehouseFilterConst.WhCode, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = id
                    }
                });

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetBindedWarehouseByKey(filter));
            }
        }
        #endregion

        #region BP Card Type
        /// <summary>
        /// The card type binds to CardTypeEnum from the route segment, and the condition compares
        /// against the enum member's name from ToString, not its numeric value.
        /// </summary>
        [Route("api/warehouses/businesspartner_type={type}")]
        public HttpResponseMessage GetWarehausesByCardType(CardTypeEnum type)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
            var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(BusinessPartnerFilterConsts.CardType, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = type.ToString()
                    }
                });

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetListOfBindedWarehouses(filter, sorter));
            }
        }
        /// <summary>
        /// Same as the card-type list, plus a WhCode condition on id. The route attribute, not the
        /// method name, decides which of the two GetBinLocationById overloads handles a request.
        /// </summary>
        [Route("api/warehouses/businesspartner_type={type}/{id}")]
        public HttpResponseMessage GetBinLocationById(string id, CardTypeEnum type)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
                var filter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new WarehouseQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(BusinessPartnerFilterConsts.CardType, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = type.ToString()
                    }
                });
                filter.Properties.Add(WarehouseFilterConst.WhCode, new List<Filter.Condition>
                   {
                       new Filter.Condition
                       {
                           Operation = Filter.Operation.EQUAL,
                           Value = id
                       }
                   });

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetBindedWarehouseByKey(filter));
            }
        }
        #endregion
        #endregion

        #region Receipt Pallet (Putaway list)
        /// <summary>
        /// Receipt pallets awaiting putaway, filtered and sorted only by what the client passes.
        /// </summary>
        [Route("api/warehouses/putaway_receiptpallet")]
        public HttpResponseMessage GetReceiptPalletList()
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var warehouseSVC = (IWarehouseService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.BaseInfo.ServiceNameConsts.BasicInfoWarehouseService))
            {
            var filter = new ReceiptPalletQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new ReceiptPalletQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                return Request.CreateResponse(HttpStatusCode.OK, warehouseSVC.GetListOfReceiptPallets(filter, sorter));
            }
        }
        #endregion

        #region Putaway creation
        /// <summary>
        /// With no verb attribute, Web API takes the verb from the "Get" prefix, so this is a GET
        /// that also reads a PutAwayModel from the body. For example, .../putaway_receiptpallet/12
        /// adds ReceiptPalletDocEntry EQUAL "12" before the service matches lines against the
        /// model.
        /// </summary>
        [Route("api/warehouses/putaway_receiptpallet/{DocEntry:int}")]
        public HttpResponseMessage GetPutaways(int DocEntry, [FromBody] PutAwayModel newPutAway)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var inventoryInService = (IInventoryInService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.DocumentsServices.ServiceNameConsts.InventoryInServiceName))
            {
                var filter = new InventoryInPutawayQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();
                var sorter = new InventoryInPutawayQuery().ParseSubQueryString(Request.RequestUri.Query).CreateSorter();

                filter.Properties.Add(FilterConsts.InventoryInPutaway.Fields.ReceiptPalletDocEntry, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = DocEntry.ToString()
                    }
                });

                return Request.CreateResponse(HttpStatusCode.OK, inventoryInService.GetMatchingInventoryInPutaway(filter, sorter, newPutAway));
            }
        }
        #endregion 

        #region Transaction
        /// <summary>
        /// doTest binds from the query string, as in ?doTest=true, and defaults to false. Only a
        /// filter is built here, with no sorter, and the service returns the transactions the match
        /// would produce.
        /// </summary>
        [Route("api/warehouses/putaway_receiptpallet/{DocEntry:int}/Transaction")]
        public HttpResponseMessage GetPutawayTransactions(int DocEntry, [FromBody] PutAwayModel newPutAway, bool doTest = false)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var inventoryInService = (IInventoryInService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.DocumentsServices.ServiceNameConsts.InventoryInServiceName))
            {
                var filter = new InventoryInPutawayQuery().ParseSubQueryString(Request.RequestUri.Query).CreateFilter();

                filter.Properties.Add(FilterConsts.InventoryInPutaway.Fields.ReceiptPalletDocEntry, new List<Filter.Condition>
                {
                    new Filter.Condition
                    {
                        Operation = Filter.Operation.EQUAL,
                        Value = DocEntry.ToString()
                    }
                });

                return Request.CreateResponse(HttpStatusCode.OK, inventoryInService.GetMatchingInventoryInPutawayTransactions(filter, newPutAway, doTest));
            }
        }

        #endregion

        #region Putaway Posting

        /// <summary>
        /// The "Post" prefix makes this a POST. The service builds an InventoryIn document for the
        /// pallet from the body model.
        /// </summary>
        [Route("api/warehouses/putaway_receiptpallet/{DocEntry:int}/Document/InventoryIn/Transaction")]
        public HttpResponseMessage PostPutawayTransaction(int DocEntry, [FromBody] PutAwayModel newPutAway)
        {
            var WMSConnection = Request.GetWMSConnection();
            using (var inventoryInService = (IInventoryInService)WMSConnection.WMSCompany.GetService(CylaLia.WMS.API.DocumentsServices.ServiceNameConsts.InventoryInServiceName))
            {
                InventoryIn whsDoc = inventoryInService.CreateMatchingInventoryInPutaway(DocEntry, newPutAway);
                TransactionWMS transaction = new TransactionWMS();
                // The bypass is set before any row is added. Each document row then becomes one
                // InventoryIn transaction entry.
                transaction.ByPassTransactionLockValidation = true;
                foreach (var warehouseDocumentRow in whsDoc.Rows)
                {
                    transaction.Create(whsDoc, warehouseDocumentRow, DocumentType.InventoryIn);
                }

                // If posting returns false, the response is a bare 500 and the built document is
                // not returned. On success it is returned with 201.
                if (!transaction.PostTransaction())
                {
                    return Request.CreateResponse(HttpStatusCode.InternalServerError);
                }

                return Request.CreateResponse(HttpStatusCode.Created, whsDoc);
            }
        }
        #endregion
    }

    #region Functions/Policies

    public enum PutawayCreationPolicy
    {
        DIRECT, EVAL_EACH_PPBL_LINE, EVAL_ALL_PBL_LINES_ONCE
    }

    /// <summary>
    /// Holds putaway lines keyed by pallet entry, together with the creation policy, which starts
    /// as DIRECT.
    /// </summary>
    public sealed class PutAwayClassContainer
    {
        /// <summary>
        /// Maps a pallet entry to its putaway lines. A key can exist with an empty list.
        /// </summary>
        public Dictionary<int, List<PutAwayModelLine>> PalletEntriesToPutAwayModelmapping;

        public PutawayCreationPolicy PutawayPolicy;

        public PutAwayClassContainer()
        {
            PutawayPolicy = PutawayCreationPolicy.DIRECT;

            PalletEntriesToPutAwayModelmapping = new Dictionary<int, List<PutAwayModelLine>>();
        }

        public void UpdatePPBLEntries(int palletEntry)
        {
            // Adds an empty list only for a new pallet entry, so repeated calls for the same entry
            // leave its lines untouched.
            if (!PalletEntriesToPutAwayModelmapping.Keys.Contains(palletEntry))
            {
                PalletEntriesToPutAwayModelmapping.Add(palletEntry, new List<PutAwayModelLine>());
            }
        }

        public int NumberOfPPBLEntries()
        {
            // Counts pallet entries, including ones that have no lines yet.
            return PalletEntriesToPutAwayModelmapping.Keys.Count;
        }

        /// <summary>
        /// Sums the lines over all pallet entries. For example, {1: 3 lines, 5: 0 lines} gives 3
        /// here and 2 from NumberOfPPBLEntries.
        /// </summary>
        public int NumberOfPutAwayLines()
        {
            int count = 0;
            foreach (var key in PalletEntriesToPutAwayModelmapping.Keys)
            {
                count += PalletEntriesToPutAwayModelmapping[key].Count();
            }

            return count;
        }
    }

    #endregion
}
