using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Checks of pick and pack requests against the company.
    public class PickAndPackValidator
    {
        private readonly WMSConnection conn;

        public PickAndPackValidator(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// Codes must be given, none empty.
        public static void ValidateCodes(string[] codes)
        {
            if (codes == null || codes.Length == 0 || codes.Any(string.IsNullOrEmpty)) throw new CylaLiaBadRequestException("codes");
        }

        /// Unrelated documents are searched in a warehouse that exists.
        public void ValidateUnrelated(DecodedValues decodedValues, string warehouseCode)
        {
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(warehouseCode)) == 0) throw new CylaLiaBadRequestException("warehouseCode");
        }
    }
}
