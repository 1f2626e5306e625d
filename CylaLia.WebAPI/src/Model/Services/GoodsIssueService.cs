/*
 * Builds the goods issue browse list by wrapping IndexSql as a derived table X, so the count and
 * the page apply the same optional WHERE text to its aliased columns. The filter text is appended
 * as SQL, and its parameter values are read from SearchArgs, which must be filled before the count
 * or page call. A null or empty filter leaves the list unfiltered. Rows come back as
 * SimpleBusinessItems, which PreparePrefsBatch copies value by value into BusinessItem forms;
 * GetIndexColumnList names the columns the client shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Services
{
    /// The goods issue browse list (api/GI/Browse): the ERP goods issues with their first item, customer and production order.
    public class GoodsIssueService
    {
        private const string IndexSql = "SELECT CAST(T0.\"DocEntry\" AS VARCHAR(20)) AS \"Id\", T0.\"DocNum\", T0.\"DocDate\", T0.\"CardCode\" AS \"CCode\", " +
            "T1.\"ItemCode\" AS \"ICode\", W.\"DocNum\" AS \"PPMN\" FROM \"OIGE\" T0 LEFT JOIN \"IGE1\" T1 ON T1.\"DocEntry\" = T0.\"DocEntry\" AND T1.\"LineNum\" = 0 " +
            "LEFT JOIN \"OWOR\" W ON T1.\"BaseType\" = 202 AND W.\"DocEntry\" = T1.\"BaseEntry\"";

        private readonly WMSConnection conn;

        /// The values of the browse filter's parameters (filled by SearchHelper.GetSearchQuery).
        public readonly Dictionary<string, object> SearchArgs = new Dictionary<string, object>();

        public GoodsIssueService(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// A client works with this server when both have the same major version.
        public bool CheckServerCompatibility(string clientVersion) =>
            Version.TryParse(clientVersion ?? "", out var client) && client.Major == Assembly.GetExecutingAssembly().GetName().Version.Major;

        public int GetResultsCount(string search) => conn.ExecuteScalar<int>("SELECT COUNT(*) FROM (" + IndexSql + ") X" + Where(search), SearchArgs);

        /// <summary>
        /// A negative limit or offset becomes 0. Example: limit 20 and offset 40 give the third
        /// page of 20, highest DocNum first.
        /// </summary>
        public List<SimpleBusinessItem> GetIndexTable(int limit, int offset, string search) =>
            conn.ExecuteList("SELECT * FROM (" + IndexSql + ") X" + Where(search) + string.Format(" ORDER BY X.\"DocNum\" DESC LIMIT {0} OFFSET {1}", Math.Max(limit, 0), Math.Max(offset, 0)), SearchArgs, out _);

        public List<BusinessItem<BusinessProperty>> PreparePrefsBatch(List<SimpleBusinessItem> rows) => rows.Select(row =>
        {
            var form = new BusinessItem<BusinessProperty>();
            foreach (var p in row.Header) form[p.Name] = (object)p.Value;
            return form;
        }).ToList();

        public List<IndexColumnDef> GetIndexColumnList() => new List<IndexColumnDef>
        {
            new IndexColumnDef { Field = "DocNum", Caption = "Document number", Type = "int" },
            new IndexColumnDef { Field = "DocDate", Caption = "Posting date", Type = "date" },
            new IndexColumnDef { Field = "PPMN", Caption = "Production order", Type = "int" },
            new IndexColumnDef { Field = "CCode", Caption = "Customer", Type = "string" },
            new IndexColumnDef { Field = "ICode", Caption = "Item", Type = "string" }
        };

        private static string Where(string search) => string.IsNullOrEmpty(search) ? "" : " WHERE " + search;
    }
}
