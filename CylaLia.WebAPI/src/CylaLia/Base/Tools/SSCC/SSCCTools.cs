using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools.SSCC
{
    /// GS1 serial shipping container codes of the storage units: extension digit 0, the company prefix (custom configuration
    /// "SSCCCompanyPrefix", digits), a serial not given before (the next of the sequence "CT_WMS_SSCCSerial", at least one past the
    /// highest of that prefix in "@CT_WMS_OSTU"), and the mod-10 check digit.
    public class SSCCTools
    {
        /// The one SSCC definition there is (the company prefix).
        public string DefaultSSCCTemplateCode => "Default";

        /// An SSCC can be made: the company prefix is configured.
        public bool ExistSSCCDefinition(WMSConnection conn, string templateCode) =>
            (CustomConfigurationManager.GetReader(conn).ReadValue("SSCCCompanyPrefix") ?? "").Any(char.IsDigit);

        public string GenerateSSCC(WMSConnection conn, string templateCode) => GenerateSSCC(conn, null, null, null, null);

        public string GenerateSSCC(WMSConnection conn, string docType, object baseEntry, string cardCode, string whsCode)
        {
            string prefix = "0" + new string((CustomConfigurationManager.GetReader(conn).ReadValue("SSCCCompanyPrefix") ?? "").Where(char.IsDigit).ToArray());
            if (prefix.Length > 16) throw new SSCCException("SSCC - Invalid company prefix");
            string last = conn.ExecuteScalar<string>("SELECT MAX(\"U_SSCC\") FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" LIKE @p0 AND LENGTH(\"U_SSCC\") = 18", Args(prefix + "%"));
            long serial = string.IsNullOrEmpty(last) ? 1 : long.Parse(last.Substring(prefix.Length, 17 - prefix.Length)) + 1;
            serial = conn.ExecuteScalar<long>("SELECT CASE WHEN n >= @p0 THEN n ELSE setval('\"CT_WMS_SSCCSerial\"', @p0) END FROM (SELECT nextval('\"CT_WMS_SSCCSerial\"') AS n) s", Args(serial));
            string body = prefix + serial.ToString().PadLeft(17 - prefix.Length, '0');
            if (body.Length > 17) throw new SSCCException("SSCC - No free serial for the company prefix");
            return body + CheckDigit(body);
        }

        /// The GS1 mod-10 check digit: weights 3 and 1 from the right.
        public static int CheckDigit(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++) sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            return (10 - sum % 10) % 10;
        }
    }
}
