/*
 * Produces batch and serial numbers from a configurable stored procedure on the WMS connection,
 * falling back to local timestamps when no connection is set. Both methods read an optional
 * procedure-name override from custom configuration, double any embedded quotes, and issue CALL on
 * HANA or EXEC otherwise. When ProcessForce is installed, serials come from its company object
 * instead. Assign Connection before use, or both methods use the timestamp fallback.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessItem;
using System;

namespace PrilaVex
{
    public class CylaLiaGenerator : IGenerator
    {
        private WMSConnection _connection;

        public BusinessItem GenerateBatchNumber(BusinessItem bi)
        {
            // A null input is replaced so the header can still be written and returned.
            if (bi == null) { bi = new BusinessItem(); }

            // Stays true unless the procedure returns a non-empty value, so a null or empty result
            // also takes the date fallback.
            bool WMSgenerator = true;
            if (Connection != null)
            {
                string procedure = "CT_WMS_BatchGenerator";
                string configuredProcedure = CustomConfigurationManager.GetReader(Connection).ReadValue("BatchGeneratorSP");
                if (!string.IsNullOrEmpty(configuredProcedure)) { procedure = configuredProcedure; }
                // Doubling quotes keeps the name inside the quoted identifier, e.g. a"b is sent as
                // "a""b".
                procedure = procedure.Replace("\"", "\"\"");

                string command = Connection.IsHana ? "CALL \"" + procedure + "\"" : "EXEC \"" + procedure + "\"";
                string batchNumber = Connection.ExecuteScalar<string>(command);
                if (!string.IsNullOrEmpty(batchNumber))
                {
                    bi.Header["BatchNumber"] = batchNumber;
                    WMSgenerator = false;
                }
            }
            if (WMSgenerator)
            {
                // The format is date-only, so batches generated on the same day get the same
                // value.
                bi.Header["BatchNumber"] = DateTime.Now.ToString("yyyy-MM-dd");
            }
            return bi;
        }

        public string GenerateSerialNumber(string itemCode, string classification = "")
        {
            if (_connection != null)
            {
                if (_connection.IsPFInstalled)
                {
                    string id = ""; string error = "";
                    // The id and error outputs are discarded; only the returned serial is used.
                    return (_connection.PFCompany as IProcessForceCompany).GenerateSerial(itemCode, classification, out id, out error);
                }
                else
                {
                    string procedure = "CT_WMS_SerialGenerator";
                    string configuredProcedure = CustomConfigurationManager.GetReader(_connection).ReadValue("SerialGeneratorSP");
                    if (!string.IsNullOrEmpty(configuredProcedure)) { procedure = configuredProcedure; }
                    procedure = procedure.Replace("\"", "\"\"");

                    if (_connection.IsHana)
                    {
                        // Unlike batch generation, a null or empty result is returned unchanged,
                        // with no timestamp fallback.
                        return _connection.ExecuteScalar<string>("CALL \"" + procedure + "\"");
                    }
                    else
                    {
                        return _connection.ExecuteScalar<string>("EXEC \"" + procedure + "\"");
                    }
                }
            }
            else
            {
                // A 14-digit local timestamp to the second, so two calls within one second repeat
                // a value.
                return DateTime.Now.ToString("yyyyMMddHHmmss");
            }
        }

        public WMSConnection Connection { get => _connection; set => _connection = value; }
    }
}
