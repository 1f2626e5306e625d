using System.Collections.Generic;
using SAPbobsCOM;

namespace CylaLia.Base
{
    /// Builds a SELECT from its parts; Build gives it as a derived table ("(SELECT ...) "Q"") for an outer query to select from and filter.
    public class SQLQueryBuilder
    {
        private readonly List<string> joins = new List<string>();
        private string columns = "*", table;

        public SQLQueryBuilder(BoDataServerTypes serverType) { ServerType = serverType; }

        public BoDataServerTypes ServerType { get; }

        public SQLQueryBuilder Select(string columns) { this.columns = columns; return this; }
        public SQLQueryBuilder From(string table) { this.table = table; return this; }
        public SQLQueryBuilder InnerJoin(string table, string condition) { joins.Add(" INNER JOIN " + table + " ON " + condition); return this; }

        public string Build() => "(SELECT " + columns + " FROM " + table + string.Concat(joins) + ") \"Q\"";
    }
}
