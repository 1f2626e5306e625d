/*
 * Serves two Web API endpoints for inventory transfers. The first lists transfer requests from a
 * custom query and, when a configuration flag is set, returns only the first request whose
 * semaphore can be taken. The second swaps the posted business object for its cached version and
 * passes it to Workflow. The listing path gets a WMS connection from the request and builds a
 * fetch-all query for the body's TransactionWMS. It then refreshes the semaphores for that object
 * type and writes an X-Pagination header plus a JSON array of results.
 */
using CylaLia.Base.CustomQuery;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.WebAPI.Tools;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WMS.API.BOCache;
using CylaLia.Base.HttpTools;
    using CylaLia.Base.Tools;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {

        [HttpGet]
        [HttpPut]
        [Route("api/Inventorytransfers/ListTransferRequests", Name = "ListTransferRequests")]
        public HttpResponseMessage GetListTransferRequests(BusinessItem value, int page = 0, int pageSize = 10)
        {


            var response = new HttpResponseMessage();
            var connection = Request.GetWMSConnection(true);
            // The entry is read as dynamic, so the assignment below converts it to TransactionWMS
            // at runtime.
            dynamic tr = value["TransactionWMS"];
            {
                CylaLia.Tools.Documents.TransactionWMS t = tr;
                var Query = CustomQueryManager.Manager.GetQuery(connection, Request, t, QueryTypeEnum.FetchAll, value, null, null, value.UserFields, false);
                SemaphorTools.Manager.RefreshSemaphor(connection, ((Tools.DocumentsTools.Common.Manager.GetSAPObjectType(t))));
                int recordsTotal = 0, recordsFiltered = 0;
                List<SimpleBusinessItem> result;

                // With the flag off, paging is zero-based: page 2 with pageSize 10 skips 20 rows
                // and takes 10.
                if (!CustomConfiguration.ReadBoolValue("ManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest"))
                    result = Connection.ExecuteList(Query, out recordsTotal, out recordsFiltered, (page) * pageSize, pageSize);
                else
                {
                    bool passedBySemaphor = false;
                    bool hasAnyRecord;
                    int docEntryIt = 0;
                    // Fetches the query one row at a time at offsets 0, 1, 2 and so on, trying the
                    // semaphore on each row's DocEntry. It stops at the first row that passes or
                    // when a fetch returns no single row.
                    do
                    {
                        result = Connection.ExecuteList(Query, out recordsTotal, out recordsFiltered, docEntryIt++, 1);
                        hasAnyRecord = result.Count == 1;
                        if (hasAnyRecord)
                        {
                            try
                            {
                                // Set before the call, so a call that returns without throwing
                                // counts as a pass; any exception marks the row as unavailable and
                                // the loop tries the next offset.
                                passedBySemaphor = true;
                                SemaphorTools.Manager.ToPassBySemaphorWithValidation(connection, Base.Tools.Http.RequestTools.GetAddressIPv4(Request), Base.Tools.Http.RequestTools.GetUserNameWMS(Request), "1250000001", result[0].Header["DocEntry"]);
                            }
                            catch (Exception)
                            {
                                passedBySemaphor = false;
                            }
                        }
                    } while (!passedBySemaphor & hasAnyRecord);
                    // If no row passed, result holds whatever the last fetch returned, and both
                    // counts report zero.
                    if (passedBySemaphor & hasAnyRecord )
                    {
                        recordsFiltered = 1;
                        recordsTotal = 1;
                    }
                    else
                    {
                        recordsFiltered = 0;
                         recordsTotal = 0;

                    }
                }
                // In the one-free-request mode, page and pageSize still go into the header
                // unchanged, although at most one row is fetched.
                response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ListTransferRequests", page, pageSize, recordsFiltered, recordsTotal));
                response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), result.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            return response;
        }

        [HttpGet]
        [HttpPut]
        [Route("api/Inventorytransfers/Workflow/{id}")]
        public HttpResponseMessage WorkflowEntryPoint(BusinessItem value, string id, string itemCode = "",
         double quantity = 0, double quantityBaseUnits = 0, string cardCode = "", string whsCode = "", string toWhsCode = "",
         double openQty = 0, double openQtyBaseUnits = 0, string binCode = "", string distNumber = "", double scanQuantity = 0,
         int wmsLineNum = -1, string steps = "", string serialNumber = "", bool scannerSource = false)
        {
            // The body is replaced by the cache service's version of the business object before
            // the workflow runs.
            var cache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            value = cache.GetCachedBO(value);

            // Every route and query parameter is forwarded in the same order.
            return Workflow(value, id, itemCode, quantity, quantityBaseUnits, cardCode, whsCode, toWhsCode, openQty, openQtyBaseUnits, binCode, distNumber, scanQuantity, wmsLineNum, steps, serialNumber, scannerSource);
        }

    }
}
