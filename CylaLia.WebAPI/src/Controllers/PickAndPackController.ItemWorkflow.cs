/*
 * Rebuilds one picked line of a pick list from the stored quantities and answers with the whole
 * pick list while a print runs in the background. ProcessItemWorkflow finds the line by WMSLineNum
 * and overwrites its quantities with the stored pick list row's values. It then lets the pick list
 * manager rebuild the line's sub-lines and sets the display and completion fields from the picked
 * quantity. A print failure is only logged, because the answer does not wait for the print.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        /// Pick list (BusinessItems[0]) answered with the processed item's line (BusinessItems[1], by WMSLineNum) refilled from the stored pick list; printed in the background as UpdatePickList does.
        private HttpResponseMessage ProcessItemWorkflow(BusinessItemPlaceholder items, string printerName, string documentNbr = "")
        {
            var conn = Connection;
            BusinessItem bip = items.BusinessItems[0];
            // If the second item has no WMSLineNum, the -1 default matches only lines that also
            // lack one.
            int wmsLineNum = items.BusinessItems[1].GetValue<int>("WMSLineNum", -1);
            var line = bip.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum", -1) == wmsLineNum);
            if (line == null)
                return ResponseTools.GetErrorResponse(Translator.Translate("Line was not found"));

            // As the pick list details build a line: Quantity and OpenQuantity are the stored picked and released quantities.
            int pickAbs = line.GetValue<int>("PickAbsEntry"), pickLine = line.GetValue<int>("PickLineNum");
            bool salesUoM = line.GetValue("SalesUoMFromBaseDocument", false);
            // The stored quantities are divided by NumPerMsr only for a sales-UoM line, which
            // turns, for example, a PickQtty of 24 with NumPerMsr 12 into 2; otherwise the divisor
            // is 1.
            double numPerMsr = salesUoM ? line.GetValue("NumPerMsr", 1d) : 1d;
            // The pick list row is looked up by the pick list's AbsEntry and the line's PickEntry,
            // both taken from the line itself.
            var stored = conn.ExecuteMultiFieldQuery("SELECT \"PickQtty\", \"RelQtty\" FROM \"PKL1\" WHERE \"AbsEntry\" = @p0 AND \"PickEntry\" = @p1", WMSConnection.Args(pickAbs, pickLine));
            double picked = stored.Header.GetValue("PickQtty", 0d) / numPerMsr;
            line["OpenQuantity"] = stored.Header.GetValue("RelQtty", 0d) / numPerMsr;
            line["Quantity"] = picked;
            // Clearing first means FillLineDetails rebuilds the sub-lines instead of adding to the
            // old ones.
            line.SubLines.Clear();
            DocumentsTools.PickAndPack.Manager.FillLineDetails(conn, line, salesUoM, bip.GetValue("AllowPickListWithEmptyBinLocations", false), out _);
            // Each rebuilt sub-line takes its LineId as its WMSLineNum, so it can be addressed
            // like a line.
            line.SubLines.ForEach(z => z["WMSLineNum"] = z["LineId"]);
            // Gives "picked/ordered", with both rounded to the configured quantity precision, for
            // example 2.5/10.
            line["DisplayQty"] = $"{Math.Round(picked, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round(line.GetValue("Ordered", 0d), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
            line["Completed"] = picked >= line.GetValue("Ordered", 0d) ? "1" : "0";

            // The print is not awaited, so the answer does not wait for it and its errors never
            // reach the caller.
            Task.Run(() =>
            {
                try
                {
                    new Model.Printer.Printer("PickAndPack", conn, printerName, false, Model.Printer.PrinterDataType.Xml, null).PrintAfterAddDoc(pickAbs, documentNbr, 1, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            });
            // The whole pick list is returned with its updated line, not the line alone.
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ObjectContent<BusinessItem>(bip, new JsonMediaTypeFormatter()) };
        }
    }
}
