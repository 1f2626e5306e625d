/*
 * Validates serial numbers and batch (distribution) numbers for a goods receipt against
 * user-defined tables through parameterised queries run with the connection's token. The serial
 * check compares a lookup row with the receipt's warehouse and bin. The batch lookups return the
 * base document entry linked to a batch, or -1 when none is found. Errors are thrown as exceptions
 * whose text goes through the connection's translator.
 */
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using Hangfire;
using System;
using System.Linq;
using BaseLayer = CylaLia.BaseLayer;
using CylaLia.SAP;
using CylaLia.Core2.DI.Database;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        #region GoodsReceipt

        public partial class GoodsReceipt
        {
            /// <summary>
            /// Returns the stored Code of a known serial, or an empty string when no row matches,
            /// so the caller can tell a known serial from a new one.
            /// </summary>
            public string ValidateSerialAndGetCode(WMSConnection conn, BusinessItem from, SubBusinessItemContainer subItem, string serialNumber)
            {
                // The duplicate check on the sub-lines runs before the query, so a repeated scan
                // fails without a database round trip; the match is an exact, case-sensitive
                // string comparison.
                if (subItem.SubLines.Any(w => w.GetValue<string>("SerialNumber").Equals(serialNumber)))
                    throw new Exception(conn.Translator().Translate("This serial number entry already exists"));

                QueryManager queryManager = new QueryManager();
                queryManager.CommandText = @"select ""Code"",""U_LStatus"",""U_WhsCode"",""U_BinCode"" from ""@CT_SR_OSMD"" where ""U_SN"" = @SerialNumber";
                queryManager.AddParameter("SerialNumber", serialNumber);
                using (var recordSet = queryManager.Execute(conn.Token))
                {
                    // Only the first returned row is inspected, even if several rows share the
                    // serial.
                    if (recordSet.RecordCount > 0)
                    {
                        // Field indexes follow the select list: 0 is Code, 1 U_LStatus, 2
                        // U_WhsCode, 3 U_BinCode.
                        if (recordSet.Fields.Item(1).Value == 5)
                            throw new Exception(conn.Translator().Translate("This serial number is already in DB"));
                        if (recordSet.Fields.Item(2).Value != from["WhsCode"])
                            throw new Exception(conn.Translator().Translate(string.Format("This serial number should be in Whs {0}", recordSet.Fields.Item(2).Value)));
                        // The bin comparison is applied only when the source item reports bins as
                        // enabled; otherwise any stored bin is accepted.
                        if (from["BinEnabled"] && recordSet.Fields.Item(3).Value != subItem["Location"])
                            throw new Exception(conn.Translator().Translate(string.Format("This serial number should be in BinCode {0}", recordSet.Fields.Item(3).Value)));

                        return recordSet.Fields.Item(0).Value.ToString();
                    }
                }
                return string.Empty;
            }
            /// <summary>
            /// Passes silently when at least one row pairs the serial with the batch; status,
            /// warehouse and bin are not checked here.
            /// </summary>
            public void ValidateSerialAndBatch(WMSConnection conn, string serialNumber, string distNumber)
            {
                QueryManager queryManager = new QueryManager();
                queryManager.CommandText = @"select ""Code"",""U_LStatus"",""U_WhsCode"",""U_BinCode"" from ""@CT_SR_OSMD"" where ""U_SN"" = @SerialNumber and ""U_DistNumber"" = @DistNumber";
                queryManager.AddParameter("SerialNumber", serialNumber);
                queryManager.AddParameter("DistNumber", distNumber);
                using (var recordSet = queryManager.Execute(conn.Token))
                {
                    if (recordSet.RecordCount == 0)
                    {
                        throw new Exception(conn.Translator().Translate(string.Format("Serial number and batch not match")));
                    }
                }
            }
            public int GetExistingOpenBatch(WMSConnection conn, string distNumber)
            {
                QueryManager queryManager = new QueryManager();
                // The same lock hint text is placed after each table alias, so both tables in the
                // join are read the same way.
                string withNolock = conn.GetWithNoLock();
                queryManager.CommandText = $@"select ""T0"".""U_BaseEntry"" from ""@CT_SR_OSDB"" ""T0"" {withNolock}"
                    + $@" join ""@CT_SR_OSDO"" ""T1"" {withNolock} on ""T0"".""U_BaseEntry""=""T1"".""DocEntry"" "
                    + $@"where ""U_DistNumber"" = @distNumber and ""T1"".""U_Status"" != 'CL'";
                queryManager.AddParameter("distNumber", distNumber);
                using (var recordSet = queryManager.Execute(conn.Token))
                {
                    // Exactly one open match yields its U_BaseEntry. For example, two documents
                    // not in status 'CL' that carry the same batch trigger the exception, and no
                    // match falls through to -1.
                    if (recordSet.RecordCount == 1)
                    {
                        return (int)recordSet.Fields.Item(0).Value;
                    }
                    else if (recordSet.RecordCount > 1)
                        throw new Exception(conn.Translator().Translate(string.Format("Multi Open DistNumber is not allowed")));
                }
                return -1;
            }
            public int GetExistingBatch(WMSConnection conn, string distNumber)
            {
                QueryManager queryManager = new QueryManager();
                string withNolock = conn.GetWithNoLock();
                // Unlike the open-batch lookup, this query has no status filter, so closed
                // documents also match.
                queryManager.CommandText = $@"select ""T0"".""U_BaseEntry"",""T1"".""U_Status"" from ""@CT_SR_OSDB"" ""T0"" {withNolock}"
                    + $@" join ""@CT_SR_OSDO"" ""T1"" {withNolock} on ""T0"".""U_BaseEntry""=""T1"".""DocEntry"" "
                    + $@"where ""U_DistNumber"" = @distNumber";
                queryManager.AddParameter("distNumber", distNumber);
                using (var recordSet = queryManager.Execute(conn.Token))
                {
                    // With several matching rows, the first row's U_BaseEntry is returned without
                    // any error.
                    if (recordSet.RecordCount > 0)
                    {
                        return (int)recordSet.Fields.Item(0).Value;
                    }
                }
                return -1;
            }
        }
    }
    #endregion GoodsReceipt
}
