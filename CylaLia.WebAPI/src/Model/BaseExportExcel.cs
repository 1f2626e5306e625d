/*
 * Turns a stock transfer's lines into a downloadable workbook: the lines are read by DocEntry,
 * written one row each under a header row of their column names, saved in an export folder beside
 * the assembly's parent directory, and the file's absolute URL is built from the request and the
 * service's virtual root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using ClosedXML.Excel;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model
{
    /// Excel exports, written under the service's static files (wwwroot/export) and reached by their URL.
    public class BaseExportExcel
    {
        /// The stock transfer's lines (WTR1) as a workbook; answers its URL.
        public string CreateStockTransferExcelAndGetURL(ExportStockTransfer export, WMSConnection company, HttpRequestMessage request, HttpConfiguration configuration)
        {
            var rows = company.ExecuteList("SELECT \"LineNum\", \"ItemCode\", \"Dscription\", \"Quantity\", \"FromWhsCod\", \"WhsCode\" FROM \"WTR1\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"",
                WMSConnection.Args(export.DocEntry), out int count);
            // No lines means the document is unknown; this check also keeps rows[0] below from
            // failing.
            if (count == 0)
                throw new CylaLia.Core.CoreException("Cannot find StockTransfer " + export.DocEntry);
            // The tick count keeps names of repeated exports of one transfer apart.
            string name = "StockTransfer_" + export.DocEntry + "_" + DateTime.Now.Ticks + ".xlsx";
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "wwwroot", "export");
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            using (var book = new XLWorkbook())
            {
                var sheet = book.Worksheets.Add("StockTransfer");
                // Column names come from the first row's header, so every row is assumed to carry
                // the same names.
                var columns = rows[0].Header.Select(p => p.Name).ToList();
                for (int c = 0; c < columns.Count; c++)
                {
                    sheet.Cell(1, c + 1).Value = columns[c];
                    // Excel rows are 1-based and row 1 holds the names, so result row 0 lands on
                    // row 2.
                    for (int r = 0; r < count; r++)
                        sheet.Cell(r + 2, c + 1).Value = (object)rows[r].Header[columns[c]];
                }
                book.SaveAs(Path.Combine(folder, name));
            }
            // A root of "/" trims to "", giving "/export/name"; "/app/" gives "/app/export/name";
            // either replaces the request URI's path.
            return new Uri(request.RequestUri, configuration.VirtualPathRoot.TrimEnd('/') + "/export/" + name).ToString();
        }
    }
}
