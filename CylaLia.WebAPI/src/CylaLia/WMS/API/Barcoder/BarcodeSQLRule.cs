using CylaLia.Connection;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CylaLia.WMS.API.Barcoder
{
    /// A rule that replaces the scan by the first value of a query; the query names the scan @Barcode and may name the values of the current item.
    public class BarcodeSQLRule : IBarcodeProcessingRule
    {
        public string SQL { get; set; }
        public string TestValue { get; set; }
        public string TestResult { get; set; }
        public string Token { get; set; }
        [JsonIgnore]
        public BusinessItem Item { get; set; }

        public string Process(string data)
        {
            var conn = ConnectionManager.Manager.GetConnection(Token);
            var sql = SQLTools.Manager.GetSQLQuery(conn, SQL, new Dictionary<string, object> { { "Barcode", data } }, Item);
            return conn.ExecuteScalar<string>(sql) ?? data;
        }

        public void RunTestQuery() => TestResult = Process(TestValue);
    }
}
