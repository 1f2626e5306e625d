using System;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.UDF
{
    /// Reads the values of the user fields the UDF manager lists for a transaction from the ERP rows they belong to.
    public class UDFLoading
    {
        public static UDFLoading Manager { get; } = new UDFLoading();

        /// The transaction's listed user fields (U_...) with their values on the base document line, the manufacturing add-on's
        /// pick receipt line (@CT_PF_PRE1 by DocEntry and U_LineNum); an empty Header when none are listed or the line is not there.
        public SimpleBusinessItem GetUDFBaseDocLine(WMSConnection conn, UDFConfigReader.ConfigTransactionType type, object docEntry, object lineId)
        {
            var result = new SimpleBusinessItem();
            var fields = conn.Config().ReadValue(UDFConfigReader.Manager.GetConfigKey(type.ToString())).Split(';')
                .Where(f => f.StartsWith("U_", StringComparison.OrdinalIgnoreCase)).Select(f => "\"" + f.Replace("\"", "\"\"") + "\"").ToList();
            if (fields.Count == 0) return result;
            var line = conn.ExecuteList("SELECT " + string.Join(", ", fields) + " FROM \"@CT_PF_PRE1\" WHERE \"DocEntry\" = @p0 AND \"U_LineNum\" = @p1",
                WMSConnection.Args(Convert.ToInt32(docEntry), Convert.ToInt32(lineId)), out int count).FirstOrDefault();
            if (line != null) result.Header.AddRange(line.Header);
            return result;
        }
    }
}
