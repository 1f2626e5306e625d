using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.LicensePlates;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Model.Scanner
{
    /// <summary>
    /// Resolves an SU code from the first step that yields a non-empty value: the decoded SU value,
    /// then the raw scan as an existing SU code, then the raw scan as an SSCC, then the decoded
    /// GS1-128 value as an SSCC.
    /// </summary>
    internal static class ScannerSU
    {
        /// <summary>
        /// Method to get no of SU from number which is zeroed to proper length of SU and is taken by barcode,
        /// </summary>
        /// <param name="decoder">Decoded barcode containing SU value</param>
        /// <param name="conn">Connection to DB</param>
        /// <param name="ignoreStatus">if true status of SU will not be checked</param>
        public static string GetSuCode(BarcodeDecoder decoder, WMSConnection conn, string scannerValue, bool ignoreStatus = false)
        {
            var code = "";
            var nolock = conn.GetWithNoLock();
            if (decoder.HasValue(SupportedApplicationIdentifier.SU))
            {
                code = decoder.GetValue(SupportedApplicationIdentifier.SU);
            }
            if (string.IsNullOrEmpty(code))
            {
                // If decoder hasn't found SU symbology try to find its code 
                if (LicensePlateManager.SUExists(conn, scannerValue))
                {
                    code = scannerValue;
                }
                else
                {
                    var query = "";
                    // Unless ignoreStatus is set, only SUs with status 'O' are matched.
                    if (!ignoreStatus)
                    {
                        query = @"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" {1} WHERE ""U_SSCC"" = '{0}' AND ""U_Status"" = 'O'";
                    }
                    else
                    {
                        //we pass statuses to get proper SU code, even with closed status, so statuses will be checked somewhere else
                        query = @"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" {1} WHERE ""U_SSCC"" = '{0}'";

                    }
                    // Single quotes are doubled so the scan stays inside the SQL string literal;
                    // {1} receives the GetWithNoLock text, placed after the table name.
                    code = conn.ExecuteScalar<string>(string.Format(query, scannerValue?.Replace("'", "''"), conn.GetWithNoLock()));
                }
            }
            // If we got here and still we don't have proper SU we will try to find SU code by GS1-128 AI
            if (string.IsNullOrEmpty(code) && decoder.HasValue(SupportedApplicationIdentifier.GS1_128))
            {
                var query = "";
                if (!ignoreStatus)
                {
                    query = @"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" {1} WHERE ""U_SSCC"" = '{0}' AND ""U_Status"" = 'O'";
                }
                else
                {
                    //we pass statuses to get proper SU code, even with closed status, so statuses will be checked somewhere else
                    query = @"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" {1} WHERE ""U_SSCC"" = '{0}'";

                }
                // Same SSCC lookup as above, keyed on the GS1-128 value instead of the raw scan.
                code = conn.ExecuteScalar<string>(string.Format(query, decoder.GetValue(SupportedApplicationIdentifier.GS1_128)?.Replace("'", "''"), nolock));
            }
            return code;
        }
    }
}
