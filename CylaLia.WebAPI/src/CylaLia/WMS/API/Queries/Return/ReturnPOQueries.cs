using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Queries.Return
{
    /// Queries of the return to supplier.
    public class ReturnPOQueries
    {
        private readonly bool isHana;

        public ReturnPOQueries(bool isHana)
        {
            this.isHana = isHana;
        }

        /// The storage units a goods receipt PO (object type 20) put into stock, from the inventory register of that document.
        public List<string> GetListOfSUFormBaseDoc(string token, int docEntry)
        {
            var conn = ConnectionManager.Manager.GetConnection(token);
            var sql = @"SELECT DISTINCT T1.""U_LplCode"" FROM ""@CT_WMS_OIRG"" T0 INNER JOIN ""@CT_WMS_IRG1"" T1 ON T0.""Code"" = T1.""Code""
WHERE T0.""U_TrgDocEnt"" = @p0 AND T0.""U_TrgDocType"" = 20 AND COALESCE(T1.""U_LplCode"", '') <> ''";
            return conn.ExecuteList(sql, WMSConnection.Args(docEntry), out _).Select(r => r.GetValue<string>("U_LplCode")).ToList();
        }
    }
}
