/*
 * Stores barcode decoders and their assignments in two user tables of the connection taken from
 * the token at construction. A decoder row keeps Code and Name in columns and the rest of the
 * header as JSON in U_Definition, written and read with BarcoderJsonSettings so that rules
 * round-trip with their classes. Each save deletes the row under its code and inserts it again.
 * NewCode takes the highest number after the prefix, counting codes with a non-numeric tail as 0,
 * and adds one: for example, D1, D2, D7 and DX give "D8", and an empty table gives "D1".
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Barcoder;
using CylaLia.WMS.API.JsonTools;
using Newtonsoft.Json;

namespace CylaLia.WMS.API.Services.Barcoder
{
    /// The company's decoders (@CT_WMS_OBDC, definition as JSON) and assignments (@CT_WMS_BDC1), on the connection of a token.
    public class BarcodeDecoderRepository
    {
        /// <summary>
        /// One connection serves the repository's whole lifetime.
        /// </summary>
        private readonly WMSConnection conn;

        public BarcodeDecoderRepository(string token, bool isHana) { conn = ConnectionManager.Manager.GetConnection(token); }

        /// <summary>
        /// A null code becomes "", which makes the WHERE true for every row; any other code selects
        /// only that row.
        /// </summary>
        public List<BarcodeDecoderHeader> GetDecoders(string code = null) =>
            conn.ExecuteList(@"SELECT ""Code"", ""Name"", ""U_Definition"" FROM ""@CT_WMS_OBDC"" WHERE @p0 = '' OR ""Code"" = @p0 ORDER BY ""Code""", WMSConnection.Args(code ?? ""), out _)
                .Select(r =>
                {
                    // A row without a definition deserializes from "{}". Code and Name then come
                    // from the columns and override any values in the JSON.
                    var header = JsonConvert.DeserializeObject<BarcodeDecoderHeader>(r.GetValue<string>("U_Definition") ?? "{}", BarcoderJsonSettings.GetJsonSettings());
                    header.Code = r.GetValue<string>("Code");
                    header.Name = r.GetValue<string>("Name");
                    return header;
                }).ToList();

        public void SaveDecoder(BarcodeDecoderHeader header)
        {
            // Deleting first lets the same call replace an existing decoder or add a new one.
            DeleteDecoder(header.Code);
            conn.ExecuteNonquery(@"INSERT INTO ""@CT_WMS_OBDC"" (""Code"", ""Name"", ""U_Definition"") VALUES (@p0, @p1, @p2)",
                WMSConnection.Args(header.Code, header.Name, JsonConvert.SerializeObject(header, BarcoderJsonSettings.GetJsonSettings())));
        }

        public void DeleteDecoder(string code) => conn.ExecuteNonquery(@"DELETE FROM ""@CT_WMS_OBDC"" WHERE ""Code"" = @p0", WMSConnection.Args(code));

        public List<BarcodeDecoderAssignment> GetAssignments(string code = null) =>
            conn.ExecuteList(@"SELECT * FROM ""@CT_WMS_BDC1"" WHERE @p0 = '' OR ""Code"" = @p0 ORDER BY ""Code""", WMSConnection.Args(code ?? ""), out _)
                .Select(r => new BarcodeDecoderAssignment { Code = r.GetValue<string>("Code"), Name = r.GetValue<string>("Name"), DecoderCode = r.GetValue<string>("U_DecoderCode"),
                    UserCode = r.GetValue<string>("U_UserCode"), Transaction = r.GetValue<string>("U_Transaction"), FormId = r.GetValue<string>("U_FormId") }).ToList();

        public void SaveAssignment(BarcodeDecoderAssignment a)
        {
            DeleteAssignment(a.Code);
            // Name falls back to the code and the optional fields to "". In BarcoderService an
            // empty field makes the assignment fit every user, transaction or form.
            conn.ExecuteNonquery(@"INSERT INTO ""@CT_WMS_BDC1"" (""Code"", ""Name"", ""U_DecoderCode"", ""U_UserCode"", ""U_Transaction"", ""U_FormId"") VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                WMSConnection.Args(a.Code, a.Name ?? a.Code, a.DecoderCode, a.UserCode ?? "", a.Transaction ?? "", a.FormId ?? ""));
        }

        public void DeleteAssignment(string code) => conn.ExecuteNonquery(@"DELETE FROM ""@CT_WMS_BDC1"" WHERE ""Code"" = @p0", WMSConnection.Args(code));

        /// The next free code of a table: its prefix and the next number ("D1", "D2" ...).
        public string NewCode(string table, string prefix) =>
            prefix + (conn.ExecuteList($@"SELECT ""Code"" FROM ""{table}"" WHERE ""Code"" LIKE @p0", WMSConnection.Args(prefix + "%"), out _)
                .Select(r => int.TryParse(r.GetValue<string>("Code").Substring(prefix.Length), out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1);

        /// <summary>
        /// The connection's WMS user, matched against each assignment's U_UserCode by
        /// BarcoderService.
        /// </summary>
        public string UserName => conn.WMSUserName;
        /// <summary>
        /// Handed to SQL rules by BarcoderService.Calculate.
        /// </summary>
        public string Token => conn.Token;
    }
}
