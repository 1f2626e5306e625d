/*
 * Reads, for one line of a stored document, the serials, batches or bins that can be picked for a
 * return, as SimpleBusinessItem rows sharing the columns ItemCode, WhsCode, DistNumber, OnHandQty
 * and BinAbsEntry. Each method builds one SQL text with the document entry, line number and
 * warehouse written into it, and runs it through WMSConnection.ExecuteList. For serials, and for
 * batches held in bins, it then replaces the SQL quantity with a figure from another call and
 * drops rows at zero or below. The binEnabled flag chooses between a query that splits stock per
 * bin and one that sums per warehouse with BinAbsEntry fixed to 0.
 */
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;


namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class ReturnPO
        {
            /// <summary>
            /// Lists the serials logged on one line of an open OPDN document whose stock in whsCode
            /// sums above zero. It then overwrites each OnHandQty with
            /// GetRealAvailableQtyForSerialAndBin or GetRealAvailableQtyForSerialAndWhs, passing
            /// false, so the SQL sum only preselects the rows.
            /// </summary>
            public List<SimpleBusinessItem> GetListSerialForDocumentAndLineFromGRPO(WMSConnection conn, int docEntry, int lineNum, string whsCode, bool binEnabled)
            {
                string sqlSerialWhs = "";

                // With bins, stock comes from OSBQ joined to OBIN, giving one row per serial and
                // bin. Without bins, it comes from OSRQ per warehouse.
                if (binEnabled)
                {
                    // docEntry and lineNum are ints and go in as bare numbers. whsCode has each
                    // single quote doubled, and a null whsCode prints as nothing, so it is
                    // compared against N''. All rows share one DocEntry, so MAX(CreateDate) is
                    // equal on each and does not fix the row order.
                    sqlSerialWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""OnHandQty"") AS ""OnHandQty"",
    T7.""AbsEntry"" AS ""BinAbsEntry""
FROM ""OPDN"" T0
    INNER JOIN ""PDN1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '20'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OSRN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OSBQ"" T6 ON T6.""SnBMDAbs"" = T5.""AbsEntry""
    INNER JOIN ""OBIN"" T7 ON T7.""AbsEntry"" = T6.""BinAbs""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{whsCode?.Replace("'", "''")}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T7.""AbsEntry"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""OnHandQty"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }
                else
                {
                    sqlSerialWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""Quantity"") AS ""OnHandQty"",
    0 ""BinAbsEntry""
FROM ""OPDN"" T0
    INNER JOIN ""PDN1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '20'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OSRN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OSRQ"" T6 ON T6.""MdAbsEntry"" = T5.""AbsEntry""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{whsCode?.Replace("'", "''")}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""Quantity"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }

                int recordCount;
                var serialList = conn.ExecuteList(sqlSerialWhs, out recordCount);

                // The recheck uses the row's own bin or its warehouse. The false argument here,
                // against true in the request variant, is with the tables and the log type code
                // the only difference between the two serial methods.
                serialList.ForEach(item =>
                {
                    if (binEnabled)
                        item.Header["OnHandQty"] = ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndBin(conn, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<int>("BinAbsEntry"), false);
                    else
                        item.Header["OnHandQty"] = ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndWhs(conn, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<string>("WhsCode"), false);
                });

                // Rows whose rechecked quantity is zero or negative are removed, so the list can
                // come back shorter than the SQL result, or empty.
                serialList.RemoveAll(prp => prp.Header["OnHandQty"] <= 0);


                return serialList;
            }

            /// <summary>
            /// Batch rows for one line of an open return request. The quantity is the summed
            /// AllocQty from the transaction log, not warehouse stock; with bins it is shared out
            /// over the batch's bins, each up to its stock there.
            /// </summary>
            public List<SimpleBusinessItem> GetListBatchForDocumentAndLineFromRequest(TransactionWMS transactionWMS, WMSConnection conn, int docEntry, int lineNum, string whsCode, bool binEnabled)
            {
                string sqlBatchWhs = "";

                if (binEnabled)
                {
                    sqlBatchWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T4.""AllocQty"") AS ""OnHandQty"",
    T7.""AbsEntry"" AS ""BinAbsEntry""
FROM ""OPRR"" T0
    INNER JOIN ""PRR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '234000032'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OBTN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OBBQ"" T6 ON T6.""SnBMDAbs"" = T5.""AbsEntry""
    INNER JOIN ""OBIN"" T7 ON T7.""AbsEntry"" = T6.""BinAbs""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{whsCode?.Replace("'", "''")}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T7.""AbsEntry"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T4.""AllocQty"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }
                else
                {
                    // Without bins, whsCode takes no part in the query. OnHandQty stays the plain
                    // AllocQty sum, since the sharing loop below runs only with bins.
                    sqlBatchWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T4.""AllocQty"") AS ""OnHandQty"",
    0 ""BinAbsEntry""
FROM ""OPRR"" T0
    INNER JOIN ""PRR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '234000032'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OBTN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T4.""AllocQty"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }

                int recordCount;
                var serialList = conn.ExecuteList(sqlBatchWhs, out recordCount);

                // The bin join repeats the batch's whole allocated quantity on each of its bins, so
                // it is shared out over them instead, each bin taking no more than it holds.
                var allocatedLeft = new Dictionary<string, double>();
                // Bins are served in the order the query returns them, which MAX(CreateDate) does
                // not fix within one document, so which bin is filled first can vary.
                if (binEnabled)
                    serialList.ForEach(item =>
                    {
                        var distNumber = item.Header.GetValue<string>("DistNumber");
                        // The first row of a batch starts from its SQL sum, and later rows from
                        // what earlier bins left. For example, with 10 allocated, bin X holding 6
                        // and bin Y holding 8: X gets min(10,6)=6 and leaves 4, Y gets min(4,8)=4
                        // and leaves 0, and any further bin gets 0 and is removed.
                        var left = allocatedLeft.ContainsKey(distNumber) ? allocatedLeft[distNumber] : item.Header.GetValue<double>("OnHandQty");
                        // BatchOnHandQuantityForBinsWithSU, called with transactionWMS, gives the
                        // batch's quantity in this bin, and the smaller of that and the balance is
                        // kept.
                        item.Header["OnHandQty"] = Math.Min(left, conn.BatchOnHandQuantityForBinsWithSU(transactionWMS, distNumber, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<int>("BinAbsEntry")));
                        // This reads back the value just written, so the balance falls by exactly
                        // what this bin was given.
                        allocatedLeft[distNumber] = left - item.Header.GetValue<double>("OnHandQty");
                    });
                // With bins, this drops the bins the balance no longer reaches. Without bins,
                // HAVING has already kept only positive sums.
                serialList.RemoveAll(prp => prp.Header["OnHandQty"] <= 0);

                return serialList;
            }

            /// <summary>
            /// Follows the same steps as the OPDN serial method, but on an open OPRR document with
            /// its own log type code, and passes true as the last recheck argument.
            /// </summary>
            public List<SimpleBusinessItem> GetListSerialForDocumentAndLineFromRequest(WMSConnection conn, int docEntry, int lineNum, string whsCode, bool binEnabled)
            {
                string sqlSerialWhs = "";

                if (binEnabled)
                {
                    sqlSerialWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""OnHandQty"") AS ""OnHandQty"",
    T7.""AbsEntry"" AS ""BinAbsEntry""
FROM ""OPRR"" T0
    INNER JOIN ""PRR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '234000032'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OSRN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OSBQ"" T6 ON T6.""SnBMDAbs"" = T5.""AbsEntry""
    INNER JOIN ""OBIN"" T7 ON T7.""AbsEntry"" = T6.""BinAbs""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{whsCode?.Replace("'", "''")}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T7.""AbsEntry"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""OnHandQty"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }
                else
                {
                    sqlSerialWhs = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""Quantity"") AS ""OnHandQty"",
    0 ""BinAbsEntry""
FROM ""OPRR"" T0
    INNER JOIN ""PRR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '234000032'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OSRN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OSRQ"" T6 ON T6.""MdAbsEntry"" = T5.""AbsEntry""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{whsCode?.Replace("'", "''")}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""Quantity"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }

                int recordCount;
                var serialList = conn.ExecuteList(sqlSerialWhs, out recordCount);

                serialList.ForEach(item =>
                {
                    if (binEnabled)
                        item.Header["OnHandQty"] = ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndBin(conn, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<int>("BinAbsEntry"), true);
                    else
                        item.Header["OnHandQty"] = ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndWhs(conn, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<string>("WhsCode"), true);
                });

                serialList.RemoveAll(prp => prp.Header["OnHandQty"] <= 0);


                return serialList;
            }

            /// <summary>
            /// Lists the bins in which OILM movement rows of this document place the given line
            /// within whsCode, with the movement quantity as OnHandQty. ItemCode is copied into
            /// DistNumber so the rows have the shape of the serial and batch lists. There is no
            /// open-status check or recount here, and rows go back as the query returns them.
            /// </summary>
            public List<SimpleBusinessItem> GetListAlocatedBinsFromGRPO(WMSConnection conn, int docEntry, int lineNum, string whsCode, bool binEnabled)
            {
                // COALESCE(AbsEntry, -1) not in (-1) removes rows with no bin match, so the LEFT
                // JOINs to OBTL and OBIN act as inner joins. PDN1 is not limited by line; GROUP BY
                // folds its repeated rows, and it also folds movement rows equal in item,
                // warehouse, bin and quantity into one.
                var sql = $@"
SELECT
tOILM.""ItemCode""          
,tOILM.""LocCode"" AS ""WhsCode""       
,tOBIN.""BinCode"" AS ""BinCode"" 
,tOBIn.""AbsEntry"" AS ""BinAbsEntry""   
,tOILM.""Quantity"" AS ""OnHandQty""
,tOILM.""ItemCode"" AS ""DistNumber""
FROM 
""OPDN"" tOPDN
INNER JOIN ""PDN1"" tPDN1 on tPDN1.""DocEntry"" = tOPDN.""DocEntry"" 
LEFT JOIN ""OILM"" tOILM on tOILM.""TransType"" = tOPDN.""ObjType"" and tOILM.""DocEntry"" = tOPDN.""DocEntry""
LEFT JOIN ""OBTL"" tOBLN ON tOILM.""MessageID"" = tOBLN.""MessageID""
LEFT JOIN ""ILM1"" tILM1 ON (tOILM.""MessageID"" = tILM1.""MessageID"")
LEFT JOIN ""OBIN"" tOBIN ON tOBLN.""BinAbs"" = tOBIN.""AbsEntry""

WHERE tOPDN.""DocEntry"" = {docEntry} and tOILM.""DocLineNum"" = {lineNum} and tOILM.""LocCode"" = N'{whsCode?.Replace("'", "''")}' and COALESCE(tOBIn.""AbsEntry"", -1) not in (-1)
GROUP BY tOILM.""ItemCode"", tOILM.""LocCode"",tOBIN.""BinCode"",tOBIn.""AbsEntry"",tOILM.""Quantity""
";

                List<SimpleBusinessItem> resultList = conn.ExecuteList(sql, out int recordsCount);
                return resultList;
            }
        }
    }
}
