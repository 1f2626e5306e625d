// Stand-in for the maker's web API process manager (CtApiProcessManager) and its client of the manufacturing add-on's web API
// (PF_WEB_API_R), a server that can't be had: its queries run on the company database through the ERP stand-in.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SAPbobsCOM;

namespace CylaLia
{
    /// The web API providers for one company.
    public class CtApiProcessManager
    {
        public CtApiProcessManager(Company company)
        {
            ManufacturingOrderAPIProvider = new PF_WEB_API_R.ManufacturingOrderAPIProvider(company);
        }

        public PF_WEB_API_R.ManufacturingOrderAPIProvider ManufacturingOrderAPIProvider { get; }
    }
}

namespace PF_WEB_API_R
{
    /// The add-on's manufacturing order API.
    public class ManufacturingOrderAPIProvider
    {
        public ManufacturingOrderAPIProvider(Company company)
        {
            Components = new Components(company);
        }

        public Components Components { get; }
    }

    /// The API's components; DoQuery answers a query as its rows (column name to value).
    public class Components
    {
        private readonly Company company;

        public Components(Company company) { this.company = company; }

        /// A query as the API takes it: SQL Server style, names in [brackets], which it quotes for the company's database.
        public class GenericQuery
        {
            public GenericQuery(string sql) { Sql = sql; }

            public string Sql { get; }

            internal string ForDatabase() => Regex.Replace(Sql, @"\[([^\]]+)\]", "\"$1\"");
        }

        public List<Dictionary<string, object>> DoQuery(GenericQuery query)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(query.ForDatabase());
            var rows = new List<Dictionary<string, object>>();
            for (; !rs.EoF; rs.MoveNext())
                rows.Add(Enumerable.Range(0, rs.Fields.Count).ToDictionary(i => rs.Fields.Item(i).Name, i => (object)rs.Fields.Item(i).Value));
            return rows;
        }
    }
}
