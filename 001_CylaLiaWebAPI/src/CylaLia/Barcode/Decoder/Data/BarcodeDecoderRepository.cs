using System.Collections.Generic;
using CylaLia.WMS.API.Barcoder;
using CylaLia.WMS.API.JsonTools;
using Newtonsoft.Json;
using Npgsql;

namespace CylaLia.Barcode.Decoder.Data
{
    /// The decoders (@CT_WMS_OBDC) of the company database named by a connection string and its owner (schema).
    public class BarcodeDecoderRepository
    {
        private readonly string connectionString;
        private readonly string owner;

        public BarcodeDecoderRepository(string connectionString, string owner)
        {
            this.connectionString = connectionString;
            this.owner = owner;
        }

        public List<BarcodeDecoderEntry> GetDecoders()
        {
            var list = new List<BarcodeDecoderEntry>();
            using (var db = new NpgsqlConnection(connectionString))
            {
                db.Open();
                string table = (string.IsNullOrEmpty(owner) ? "" : "\"" + owner.Replace("\"", "\"\"") + "\".") + "\"@CT_WMS_OBDC\"";
                using (var cmd = new NpgsqlCommand("SELECT \"Code\", \"Name\", \"U_Definition\" FROM " + table + " ORDER BY \"Code\"", db))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var def = JsonConvert.DeserializeObject<BarcodeDecoderHeader>(r.IsDBNull(2) ? "{}" : r.GetString(2), BarcoderJsonSettings.GetJsonSettings());
                        list.Add(new BarcodeDecoderEntry { Id = (BarcodeTypeEnum)def.Type, Code = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1), Prefix = def.Prefix, Suffix = def.Suffix });
                    }
            }
            return list;
        }
    }
}
