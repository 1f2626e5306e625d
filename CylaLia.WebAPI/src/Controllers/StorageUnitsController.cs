/*
 * Serves license-plate data for storage units. The workflow, createlpl and savetmpsu routes all
 * act on the first plate whose Status is "O", which marks the plate being edited. The workflow
 * route binds that plate into a quick-look workflow read from XML. The two save routes take the
 * warehouse map as item 0 and the modified storage unit as item 1, then return the map. Get builds
 * one SQL query over top-level storage units, adds filters, and pages the results with an
 * X-Pagination header.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools.Http;
using CylaLia.Tools;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;


namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {

        [HttpPut]
        [Route("api/licenseplates/workflow", Name = "lplworkflow")]
        public HttpResponseMessage Workflow([FromUri] string id, [FromBody] BusinessItem value)
        {
            HttpResponseMessage msg = new HttpResponseMessage();

            // With no open plate there is nothing to bind, so the reply is 204 with no body and no
            // workflow file is read.
            if (value.LicensePlates.Count(l => l["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase)) == 0) {
                msg.StatusCode = HttpStatusCode.NoContent;
                return msg;
            }

            Workflow workflow = new Workflow();
            string appDirectoryPath = FileTools.GetApplicationDirectory();
            var workflowPath = "";
            Dictionary<string, object> extraParameters = new Dictionary<string, object>();

            var wmsConnection = Request.GetWMSConnection(true);

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "Licenseplates/AddLplQuickLook.xml");
            using (XmlReader reader = XmlReader.Create(workflowPath))
            {
                // The object created above is replaced by the deserialized workflow. Its binding
                // uses the same "O" test as the guard, so it gets the plate that the guard found.
                workflow = (Workflow)serWorkflow.Deserialize(reader);
                workflow.DataBinding.Object = value.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase));
            }

            // Translation runs after binding and before serialization, so the client gets captions
            // in its own language.
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);

            msg.StatusCode = HttpStatusCode.OK;

            msg.Content = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return msg;
        }

        [HttpPut]
        [Route("api/licenseplats/createlpl")]
        public HttpResponseMessage Post([FromBody] BusinessItemPlaceholder items)
        {
            // The order is fixed: the map carries the plates, and the second item only supplies
            // the weights copied below.
            BusinessItem whsMap = items.BusinessItems[0];
            BusinessItem modSU = items.BusinessItems[1];

            var wmsConnection = Request.GetWMSConnection(true);

            LicensePlate modLpl = whsMap.LicensePlates.FirstOrDefault(lpl => lpl["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase));


            if (modLpl != null)
            {
                // The plate is saved while its Status is still "O". The status and weight changes
                // after the save reach the client only inside the returned map.
                LicensePlateManager.SaveTmpLpl(wmsConnection, modLpl);
                modLpl["Status"] = "CR";
                modLpl["GrossWgt"] = modSU["GrossWgt"];
                modLpl["NetWgt"] = modSU["NetWgt"];
            }
            // This is set even when no open plate was found.
            whsMap["LplEnabled"] = false;

            HttpResponseMessage msg = new HttpResponseMessage();
            msg.Content = new ObjectContent<BusinessItem>(whsMap, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            msg.StatusCode = HttpStatusCode.OK;

            return msg;
        }

        [HttpPut]
        [Route("api/licenseplats/savetmpsu")]
        public HttpResponseMessage savetmpsu([FromBody] BusinessItemPlaceholder items)
        {
            BusinessItem whsMap = items.BusinessItems[0];
            BusinessItem modSU = items.BusinessItems[1];

            var wmsConnection = Request.GetWMSConnection(true);

            LicensePlate modLpl = whsMap.LicensePlates.FirstOrDefault(lpl => lpl["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase));


            if (modLpl != null)
            {
                LicensePlateManager.SaveTmpLpl(wmsConnection, modLpl);
                // Unlike createlpl, the plate stays open with no weights copied, so a later
                // createlpl can still find it.
                modLpl["Status"] = "O";
            }
            whsMap["LplEnabled"] = false;

            HttpResponseMessage msg = new HttpResponseMessage();
            msg.Content = new ObjectContent<BusinessItem>(whsMap, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            msg.StatusCode = HttpStatusCode.OK;

            return msg;
        }



        [HttpGet]
        [HttpPut]
        [Route("api/licenseplates", Name = "licenseplates")]
        public HttpResponseMessage Get(BusinessItem value, string names = "", int page = 0, int pageSize = 10, int additionalOptions = 0, string status = "", string suCodes = "", string whsCode = "")
        {
            HttpResponseMessage result = new HttpResponseMessage();

            // DISTINCT is needed because the join to the line table gives one row per line. The
            // WhsCode column shows the bin code when there is one, else the warehouse code.
            var query = "SELECT DISTINCT T0.\"Code\" AS \"Cde\", T0.\"U_Code\" AS \"Code\", CASE WHEN COALESCE(T0.\"U_BinCode\", '') <> '' THEN T0.\"U_BinCode\" ELSE T0.\"U_WhsCode\" END AS \"WhsCode\", T0.\"U_SSCC\" AS \"SSCC\" FROM \"@CT_WMS_OSTU\" T0 ";

            CylaLia.Base.Branches.Branches branches = new CylaLia.Base.Branches.Branches(Connection, "T1");
            // The branch join is added only when the branch helper returns a condition, so without
            // branch rules no warehouse row is required.
            if (!string.IsNullOrEmpty(branches.QueryWhereValidateForBranch))
                query += $"INNER JOIN \"OWHS\" T1 ON T1.\"WhsCode\" = T0.\"U_WhsCode\" AND {branches.QueryWhereValidateForBranch} ";

            query += "INNER JOIN \"@CT_WMS_STU1\" T2 ON T2.\"Code\" = T0.\"Code\" ";

            var where = RequestTools.ComposeWhereQuery(Request, "T0");

            string extra_query = "";
            
            var filterValues = CylaLia.Base.Tools.Http.RequestTools.GetFilterValues(Request);
            // Only the first filter value is used. It matches line item codes or distribution
            // numbers and is ORed with the composed where, so a where "A" becomes "(A OR search)"
            // and widens the result.
            if (filterValues.Count > 0 && !String.IsNullOrEmpty(filterValues.First().Value))
            {
                var searchWhere = $"UPPER(T2.\"U_ItemCode\") like UPPER(N'%{filterValues.First().Value.Replace("'", "''")}%') OR UPPER(T2.\"U_DistNumber\") like UPPER(N'%{filterValues.First().Value.Replace("'", "''")}%')";
                where = string.IsNullOrEmpty(where) ? $"({searchWhere})" : $"({where} OR {searchWhere})";
            }

            // The status filter is ANDed around everything built so far.
            if (!string.IsNullOrEmpty(status))
            {
                if (string.IsNullOrEmpty(where))
                {
                    where = $"T0.\"U_Status\" = N'{status.Replace("'", "''")}'";
                }
                else
                {
                    where = $"({where}) AND T0.\"U_Status\" = N'{status.Replace("'", "''")}'";
                }
            }
            // The listed unit codes are excluded from the result, so a client can hide units it
            // already holds.
            if (!string.IsNullOrEmpty(suCodes))
            {
                var sunsCodes = suCodes.Split(',');
                var suCodesWhere = QueryBuilder.BuildNotInQuery("T0.\"U_Code\"", sunsCodes.ToList(), true);
                if (string.IsNullOrEmpty(where))
                {
                    where = suCodesWhere;
                }
                else
                {
                    where = $"{where} AND {suCodesWhere}";
                }
            }

            // Units with a parent are always left out, so only top-level units are listed.
            if (!string.IsNullOrEmpty(where))
                query = $"{query} WHERE COALESCE(\"U_Parent\", '') = '' AND {where}";
            else
                query = $"{query} WHERE COALESCE(\"U_Parent\", '') = ''";
            // This is appended after the WHERE clause is built, so it always joins with AND.
            if (!string.IsNullOrEmpty(whsCode))
                query += $" AND \"U_WhsCode\" = N'{whsCode.Replace("'", "''")}'";


            //APPLY BUSINESS ITEM BIN/BATCH FILTERING (if applicable)
            if (value != null && value.BusinessObject != null)
            {
                var b = value.Header;
                string filter_bin = b["FilterBin"];
                string filter_batch = b["ExtraFields"];

                if(!String.IsNullOrEmpty(filter_bin))
                {
                    // The bin is looked up within whsCode, so an empty whsCode is passed to the
                    // lookup as it stands.
                    int bin_absentry = Connection.BinAbsEntry(filter_bin, whsCode);
                    extra_query = $" AND T0.\"U_BinAbs\" = '{bin_absentry}' ";
                    query += extra_query;
                }

                // ExtraFields is read as "Field,Value". For example, "Batch,B1" adds AND
                // T0."U_Batch" = N'B1'. Parts after the second are ignored, and a value with no
                // comma adds nothing.
                if(!String.IsNullOrEmpty(filter_batch) && filter_batch.Contains(','))
                {
                    var batch_data = filter_batch.Split(new char[] { ','});
                    var batch_condition = $" AND T0.\"U_{batch_data[0].Replace("\"", "")}\" = N'{batch_data[1].Replace("'", "''")}' ";
                    query += batch_condition;
                }
            }

            // A fixed order keeps page boundaries stable between requests.
            query += " ORDER BY T0.\"Code\"";

            int recordCount = 0;
            int pageCount = 0;

            // The offset is page times pageSize, so page 2 with size 10 skips 20 rows. The record
            // and page counts come back through the ref arguments.
            var licenseplates = Connection.ExecuteList(query, ref recordCount, ref pageCount, page * pageSize, pageSize);

            var prevParams = new Dictionary<string, object>();
            // A previous link is offered only past page 0. A next link is offered only below the
            // last page, so with pageCount 3 page 2 gets no next link. The links carry status,
            // suCodes and whsCode but not names or additionalOptions.
            if (page > 0)
            {
                prevParams["page"] = page - 1;
                prevParams["pageSize"] = pageSize;
                prevParams["status"] = status;
                prevParams["suCodes"] = suCodes;
                prevParams["whsCode"] = whsCode;
            }
            var nextParams = new Dictionary<string, object>();
            if (page < (pageCount - 1))
            {
                nextParams["page"] = page + 1;
                nextParams["pageSize"] = pageSize;
                nextParams["status"] = status;
                nextParams["suCodes"] = suCodes;
                nextParams["whsCode"] = whsCode;
            }

            result.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "licenseplates", prevParams, nextParams, pageCount, recordCount));

            result.Content = new ObjectContent(typeof(SimpleBusinessItem[]), licenseplates.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return result;
        }



    }
}
