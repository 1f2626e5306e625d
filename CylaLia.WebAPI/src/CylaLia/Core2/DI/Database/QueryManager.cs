using System.Collections.Generic;
using CylaLia.Connection;

namespace CylaLia.Core2.DI.Database
{
    /// A query with named parameters (@name), run on the connection registered under a token.
    public class QueryManager
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public string CommandText { get; set; }

        public void AddParameter(string name, object value) => parameters[name] = value;

        public SAPbobsCOM.Recordset Execute(string token) => ConnectionManager.Manager.GetConnection(token).ExecuteQuery(CommandText, parameters);
    }
}
