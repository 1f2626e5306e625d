using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WMS.API.BusinessObjects.InventoryCounting.Header;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// The WMS stock counting headers (@CT_WMS_OSCH: Code, Name, U_Status).
    public class StockCountingHeaderService
    {
        private static WMSConnection Conn(string token) => ConnectionManager.Manager.GetConnection(token);

        public static string StatusCode(StatusType status) => status == StatusType.Closed ? "C" : "I";

        public bool CheckIfHeaderNameExists(string token, bool isHana, string name) =>
            Conn(token).ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSCH\" WHERE \"Name\" = @p0", WMSConnection.Args(name)) > 0;

        /// Adds a header under the next free number; the message of the failure, null when added.
        public string CreateNewStockCountingHeader(string token, bool isHana, string name, StatusType status, Translator translator)
        {
            // A duplicate name gets the translated message, and nothing is inserted.
            if (CheckIfHeaderNameExists(token, isHana, name))
                return translator.Translate("Stock counting with that name already exists");
            var conn = Conn(token);
            // Codes are cast to int: with codes 1 and 7 the next is 8, and with none it is 1.
            var code = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(CAST(\"Code\" AS int)), 0) + 1 FROM \"@CT_WMS_OSCH\"");
            conn.ExecuteNonquery("INSERT INTO \"@CT_WMS_OSCH\" (\"Code\", \"Name\", \"U_Status\") VALUES (@p0, @p1, @p2)", WMSConnection.Args(code.ToString(), name, StatusCode(status)));
            return null;
        }
    }
}
