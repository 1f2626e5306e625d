/*
 * Returns a paged list of storage-unit locations for GET or PUT requests. Header values in the
 * posted business item pick the WMS transaction. When the PF module is installed, they can also
 * limit results to storage units linked to one MOR document and item. A comma list in suCodes
 * excludes storage units. These filters are written back into the item as SQL fragments, the
 * custom query manager builds the final query from that item, and the rows are returned as JSON
 * with an X-Pagination header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Web.Http;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Base;

using CylaLia.Base.CustomQuery;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        [HttpGet]
        [HttpPut]
        [Route("api/su/GetSULocationsList", Name = "GetSULocationsList")]
        public HttpResponseMessage GetSULocationsList(BusinessItem value, int page = 0, int pageSize = 10, string suCodes = "")
        {
            var responseMessage = new HttpResponseMessage();
            var connection = this.Connection;
            // Without a TransactionWMS header the query is built for the Release transaction.
            var transactionWMS = (TransactionWMS)(value.Header.Exists(h => h.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)) ? (TransactionWMS)value["TransactionWMS"] : TransactionWMS.Release);
            // Any incoming fragment is blanked, so only the fragments built below reach the query.
            if (value.Header.Exists(h => h.Name.Equals("SpecificMORQuery", StringComparison.InvariantCultureIgnoreCase)))
                value["SpecificMORQuery"] = string.Empty;
            if (value.Header.Exists(h => h.Name.Equals("ExcludeSUCodes", StringComparison.InvariantCultureIgnoreCase)))
                value["ExcludeSUCodes"] = string.Empty;
            if (connection.IsPFInstalled)
            {
                bool showForMorOnly = value.Header.Exists(h => h.Name.Equals("ShowForMorOnly", StringComparison.InvariantCultureIgnoreCase)) ? value["ShowForMorOnly"] : false;
                string morDocEntry = value.Header.Exists(h => h.Name.Equals("MorDocEntry", StringComparison.InvariantCultureIgnoreCase)) ? value["MorDocEntry"] : string.Empty;
                dynamic itemCode = value.Header.Exists(h => h.Name.Equals("ItemCode", StringComparison.InvariantCultureIgnoreCase)) ? value["ItemCode"] : string.Empty;
                int morEntry = 0;
                // The MOR filter needs all four conditions; for example, MorDocEntry "12a" fails
                // TryParse and no filter is added.
                if (!string.IsNullOrEmpty(itemCode) && showForMorOnly && !string.IsNullOrEmpty(morDocEntry) && int.TryParse(morDocEntry, out morEntry))
                {
                    // Single quotes in the item code are doubled before being placed into the SQL
                    // literal.
                    value["SpecificMORQuery"] += string.Format(@" AND T0.""Code"" IN (
SELECT DISTINCT T1.""U_LplCode"" FROM ""@CT_WMS_OIRG"" T0
INNER JOIN ""@CT_WMS_IRG1"" T1 ON T0.""Code"" = T1.""Code"" AND T1.""U_ItemCode"" = '{0}'
WHERE ""U_TrgDocType"" = -3 AND ""U_TrgDocEnt"" IN (
SELECT ""U_OperEntry"" FROM ""{1}""
WHERE ""DocEntry"" = {2} AND ""U_OperType"" = 999000003
)
)", Convert.ToString(itemCode).Replace("'", "''"), connection.MOR5TableName, morEntry);
                }
            }


            if (!string.IsNullOrEmpty(suCodes))
            {
                // Codes are not trimmed. For example, "A,B'C" yields NOT IN(N'A', N'B''C'), while
                // "A, B" keeps the leading space in " B".
                string[] codes = suCodes.Split(',');
                string s = " AND T0.\"U_Code\" NOT IN(";
                for (int i = 0; i < codes.Length; i++)
                {
                    s += string.Format("N'{0}'", codes[i].Replace("'", "''"));
                    if (i < codes.Length -1)
                        s += ", ";
                }
                s += ") ";
                value["ExcludeSUCodes"] = s;
            }

            string query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.GetSULocationsList, value, null, null, value.UserFields, false);
            int queryCount = 0;
            int count = 0;
            // The row offset is page times pageSize, so page 2 with size 10 skips 20 rows.
            // ExecuteList fills queryCount and count, which feed the pagination header.
            List<SimpleBusinessItem> items = connection.ExecuteList(query, ref queryCount, ref count, page * pageSize, pageSize);
            responseMessage.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetSULocationsList", page, pageSize, count, queryCount));
            responseMessage.Content = new ObjectContent(typeof(SimpleBusinessItem[]), items.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return responseMessage;
        }

        
    }
}
