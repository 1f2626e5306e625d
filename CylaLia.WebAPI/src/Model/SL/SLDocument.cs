/*
 * Read runs the given queries with the request's DocEntry (0 when absent) as @p0. The header query
 * runs first, and only when it returns a row do the serial, batch and bin queries run, each
 * skipped and empty when its SQL is null, followed by the lines query. Each line row becomes a
 * SubBusinessItemContainer that gets a DisplayQty text from the display callback, the values of
 * the request line with the same WMSLineNum that the row lacks, and the serial, batch and bin rows
 * whose LineNum matches. Header values read from the document overwrite request header values of
 * the same name.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Requests;

namespace CylaLia.WebAPI.Model.SL
{
    /// A document of the company (of the request's WMS instance) read as the Service Layer gives it: its header, its lines with their serial
    /// numbers, batches and bins. Values the request's lines carry beyond the document's (e.g. Marked) stay on the lines of the same WMSLineNum.
    internal static class SLDocument
    {
        internal static WMSConnection Connection(BusinessItem.BusinessItem request) =>
            ConnectionManager.Manager.GetConnection(request.WMSInstance) ?? throw new System.Exception("No connection for the WMS instance");

        internal static BusinessItemRequest Read(WMSConnection conn, BusinessItem.BusinessItem request, string headerSql, string linesSql,
            string serialsSql, string batchesSql, string binsSql, System.Func<SubBusinessItemContainer, (double Done, double Of)> display)
        {
            var args = WMSConnection.Args(request.GetValue("DocEntry", 0));
            var document = new BusinessItemRequest { WorkflowID = request.WorkflowID, Lines = new List<SubBusinessItemContainer>() };
            document.Header.AddRange(request.Header);
            var header = conn.ExecuteList(headerSql, args, out int count).FirstOrDefault();
            // Without a header row, the answer keeps only the request's WorkflowID and header
            // values, with an empty line list.
            if (header == null)
                return document;
            header.Header.ForEach(p => document[p.Name] = p.Value);
            var serials = serialsSql == null ? new List<SimpleBusinessItem>() : conn.ExecuteList(serialsSql, args, out count);
            var batches = batchesSql == null ? new List<SimpleBusinessItem>() : conn.ExecuteList(batchesSql, args, out count);
            var bins = binsSql == null ? new List<SimpleBusinessItem>() : conn.ExecuteList(binsSql, args, out count);
            foreach (var row in conn.ExecuteList(linesSql, args, out count))
            {
                var line = new SubBusinessItemContainer { Properties = row.Header };
                var (done, of) = display(line);
                // Example: display giving (2, 5) yields "2/5", with each number formatted by the
                // quantity format settings.
                line["DisplayQty"] = done.ToString(Format) + "/" + of.ToString(Format);
                var lineNum = line.GetValue<int>("WMSLineNum");
                // A request line without WMSLineNum counts as -1, so it merges into no line
                // numbered 0 or more.
                var sent = request.Lines.FirstOrDefault(l => l.GetValue("WMSLineNum", -1) == lineNum);
                sent?.Properties.Where(p => !line.Exists(p.Name)).ToList().ForEach(p => line[p.Name] = p.Value);
                line.SerialNumbers.AddRange(Of(serials, lineNum));
                line.BatchNumbers.AddRange(Of(batches, lineNum));
                line.BinAllocations.AddRange(Of(bins, lineNum));
                document.Lines.Add(line);
            }
            return document;
        }

        private static System.IFormatProvider Format => CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo;

        private static IEnumerable<SubBusinessItemContainer> Of(List<SimpleBusinessItem> rows, int lineNum) =>
            rows.Where(r => r.GetValue<int>("LineNum") == lineNum).Select(r => new SubBusinessItemContainer { Properties = r.Header });
    }
}
