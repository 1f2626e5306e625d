using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model
{
    /// Finds, reads and saves the storage units of the SU document API over the connection of the request being served.
    public class BOManager
    {
        private static readonly AsyncLocal<HttpRequestMessage> request = new AsyncLocal<HttpRequestMessage>();

        /// Header names of a search and the @CT_WMS_OSTU column each is kept in.
        private static readonly Dictionary<string, string> Columns = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Code", "U_Code" }, { "SUCode", "U_Code" }, { "SSCC", "U_SSCC" }, { "Status", "U_Status" }, { "WhsCode", "U_WhsCode" }, { "Parent", "U_Parent" }, { "Type", "U_Type" }
        };

        public static BOManager Instance { get; } = new BOManager();

        /// The request being served (set as a controller starts on it); its token gives the connection.
        public static HttpRequestMessage Request { get => request.Value; set => request.Value = value; }

        public WMSConnection Connection => Request.GetWMSConnection(true);

        /// One item per stored unit (a page of Count units from Page 1 on, all when Count is 0), made by select from the unit and its content.
        public BusinessItem.BusinessItem[] GetBOSource<T, TCollection>(Func<T, TCollection, BusinessItem.BusinessItem> select, ApiSearchModel search)
            where T : StorageUnit.StorageUnit where TCollection : StorageUnloadingHandler.StorageUnitCollection, new()
        {
            var codes = Connection.ExecuteList("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" ORDER BY \"DocEntry\"", WMSConnection.Args(), out int count).Select(r => r.GetValue<string>("U_Code"));
            if (search != null && search.Count > 0) codes = codes.Skip(Math.Max(0, search.Page - 1) * search.Count).Take(search.Count);
            return codes.Select(StorageUnit.StorageUnit.FindBySUCode).Where(su => su != null).Select(su =>
            {
                var collection = new TCollection();
                collection.Load(su, search?.searchCriteria?.SearchLinesDBTableName ?? "@" + CylaLia.Base.SU.SUManager.LinesTable);
                return select((T)su, collection);
            }).ToArray();
        }

        /// The stored units matching the search (criteria on header names), with the units they belong to as SubElements when asked.
        public IEnumerable<T> FindAll<T>(BOSearch search) where T : BusinessItem.LicensePlate
        {
            var criteria = search.SearchCriteria;
            var args = new Dictionary<string, object>();
            var where = criteria.Criteria.Select((c, i) =>
            {
                args["p" + i] = c.Value;
                return "\"" + (Columns.TryGetValue(c.Name, out string column) ? column : "U_" + c.Name) + "\" = @p" + i;
            }).ToList();
            string sql = "SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\"" + (where.Count > 0 ? " WHERE " + string.Join(criteria.Condition == BOSearchCriteria.BOCondition.Or ? " OR " : " AND ", where) : "")
                + " ORDER BY \"DocEntry\"";
            foreach (var row in Connection.ExecuteList(sql, args, out int count))
            {
                var su = StorageUnit.StorageUnit.FindBySUCode(row.GetValue<string>("U_Code"));
                if (su == null) continue;
                string owner = string.IsNullOrEmpty(su.GetValue<string>("Parent")) ? su.SUCode : su.GetValue<string>("Parent");
                su["StorageUnitID"] = owner;
                if (search.RetriveOptions?.LoadNestedElements == true)
                {
                    var unit = StorageUnit.StorageUnit.FindBySUCode(owner);
                    if (unit != null) su.SubElements.Add(unit);
                }
                yield return su as T;
            }
        }

        /// Saves the unit; gives it as stored.
        public StorageUnit.StorageUnit Update(StorageUnit.StorageUnit su) => su.Update();
    }
}
