/*
 * Closes sales order lines whose deliveries have used up the ordered quantity.
 * CloseSalesOrdersLines turns a comma-separated list of order DocEntry values into integers and
 * runs one SQL query that finds the open lines meeting that condition. It then groups those lines
 * by order, and each order is loaded, marked and updated once through the business object API. A
 * query exception is caught and logged, and a failed update is logged and reported only through
 * CloseSalesOrderLines' return value.
 */
#region

using CylaLia.Connection;
using NLog.Fluent;
using System;
using System.Collections.Generic;

#endregion

namespace CylaLia.WebAPI.Tools.SAPCloseDocumentHelper
{
    using CylaLia.BaseLayer.DI;
    using CylaLia.Core2.DI.Database;
    using System.Linq;

    public static class SAPCloseDocumentHelper
    {
        public static void CloseSalesOrdersLines(WMSConnection conn, string salesOrdersDocEntries)
        {
            List<NumberPair> linesToClose = GetLinesToClose(conn, salesOrdersDocEntries);

            // Nothing matched, which also covers a failed query, so no order is loaded.
            if (linesToClose.Count == 0)
            {
                return;
            }

            var output = linesToClose.GroupBy(x => x.DocEntry).ToList();
            output.ForEach(x => CloseSalesOrderLines(conn, x.Key, x.ToList()));
        }

        private class NumberPair
        {
            public int DocEntry { get; set; }
            public int LineNum { get; set; }
        }

        /// <summary>
        /// Keeps only the comma-separated parts that parse as integers after trimming, so " 12,
        /// abc,7" becomes "12,7". Null or empty input returns an empty string. The result is
        /// inserted directly into both IN clauses of the query.
        /// </summary>
        private static string ToSafeDocEntryList(string docEntries)
        {
            var entries = new List<int>();

            if (string.IsNullOrEmpty(docEntries))
            {
                return string.Empty;
            }

            foreach (var part in docEntries.Split(','))
            {
                int docEntry;
                if (int.TryParse(part.Trim(), out docEntry))
                {
                    entries.Add(docEntry);
                }
            }

            return string.Join(",", entries);
        }

        private static List<NumberPair> GetLinesToClose(WMSConnection conn, string salesOrdersDocEntries)
        {
            List<NumberPair> return_list = new List<NumberPair>();
            string docEntries = ToSafeDocEntryList(salesOrdersDocEntries);
            // A line qualifies when it is not closed ('C') and the summed quantity of delivery
            // lines (DLN1) based on it, matched by BaseEntry/BaseLine, is at least its ordered
            // quantity. For example, ordered 10 with deliveries of 4 and 6 gives 10 - 10 = 0,
            // which is <= 0. Lines with no delivery drop out through the inner join.
            string query = $@"
WITH DeliveredQuantities AS (
    SELECT 
        T1.""BaseEntry"" AS ""SalesOrderEntry"",
        T1.""BaseLine"" AS ""SalesOrderLine"",
        SUM(T1.""Quantity"") AS ""TotalDelivered""
    FROM ""DLN1"" T1
    INNER JOIN ""RDR1"" T2 
        ON T1.""BaseEntry"" = T2.""DocEntry"" 
        AND T1.""BaseLine"" = T2.""LineNum""
    WHERE T2.""LineStatus"" <> 'C'
        AND T1.""BaseEntry"" in({docEntries})
    GROUP BY T1.""BaseEntry"", T1.""BaseLine""
)
SELECT 
    T2.""DocEntry"", 
    T2.""LineNum""
FROM ""RDR1"" T2
INNER JOIN DeliveredQuantities DQ
    ON T2.""DocEntry"" = DQ.""SalesOrderEntry"" 
    AND T2.""LineNum"" = DQ.""SalesOrderLine""
WHERE T2.""LineStatus"" <> 'C'
    AND T2.""DocEntry"" in ({docEntries})
    AND (T2.""Quantity"" - DQ.""TotalDelivered"") <= 0";

            QueryManager qryMngr = new QueryManager();
            qryMngr.CommandText = query;

            try
            {
                using (CTRecordset recordset = qryMngr.Execute(conn.Token))
                {
                    while (!recordset.EoF)
                    {
                        // The casts assume both columns come back as boxed Int32 values.
                        var docEntry = (int)recordset.Fields.Item("DocEntry").Value;
                        var lineNum = (int)recordset.Fields.Item("LineNum").Value;

                        return_list.Add(new NumberPair { DocEntry = docEntry, LineNum = lineNum });

                        recordset.MoveNext();
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, whether from execution or from reading, is logged with the full
                // query text and swallowed. Rows read before it stay in the returned list.
                Log.Error().Message($"Error while getting list with query - {query}").Write();
            }

            return return_list;
        }

        private static bool CloseSalesOrderLines(WMSConnection conn, int salesOrderDocEntry, List<NumberPair> linesToClose)
        {
            var oSalesOrder = (Documents)conn.Company.GetBusinessObject(BoObjectTypes.oOrders);

            if (!oSalesOrder.GetByKey(salesOrderDocEntry))
            {
                Console.WriteLine("Sales Order not found.");
                return false;
            }

            // Lines are walked by position i but matched on the LineNum value the query returned,
            // not on the position.
            for (int i = 0; i < oSalesOrder.Lines.Count; i++)
            {
                oSalesOrder.Lines.SetCurrentLine(i);
                if (linesToClose.Any(l => l.LineNum == oSalesOrder.Lines.LineNum))
                {
                    oSalesOrder.Lines.LineStatus = BoStatus.bost_Close;
                }
            }

            // All status changes are sent in a single Update call. A non-zero result is logged
            // with the company's last error text and reported as false.
            int result = oSalesOrder.Update();

            if (result != 0)
            {
                Log.Error().Message($"Sales Order Error closing lines: {conn.Company.GetLastErrorDescription()}").Write();
                return false;
            }

            return true;
        }
    }
}
