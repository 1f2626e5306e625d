/*
 * Handles a PUT that loads all stock held in one bin location into the business item. It refuses
 * the request if an open storage unit already sits on the bin, or if the bin has no row with
 * positive on-hand quantity. It then runs three queries against the same bin: two join stock rows
 * to distribution numbers, and a third covers items whose ManBtchNum and ManSerNum flags are both
 * 'N'. Each result row either reuses the first child line with the same item code or appends a new
 * one, then receives a sub-line. The modified item is returned as JSON.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;


namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        #region [Put]

        [HttpPut]
        [Route("api/su/assembly/addallbincontent")]
        public HttpResponseMessage AddAllBinLocationContentToSU(BusinessItem bi)
        {
            var whsCode = bi["WhsCode"];
            var binAbs = bi["BinAbs"];
            // The same transaction object is passed to every AddSubLineFromScan call below.
            var transactionWMS = Base.Tools.BusinessItemTools.GetTransactionWMS(bi);
            string binAbsText = Convert.ToString(binAbs);
            int binAbsEntry;
            // If BinAbs is not an integer, TryParse leaves binAbsEntry at 0, and the checks and
            // queries below then run against 0.
            int.TryParse(binAbsText, out binAbsEntry);
            // Any row in @CT_WMS_OSTU on this bin with status 'O' blocks the whole request before
            // anything is added.
            if (Connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""@CT_WMS_OSTU"" T0 WHERE T0.""U_BinAbs"" = {0} AND T0.""U_Status"" = 'O'", binAbsEntry)) > 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("There are already SUs on this location"));
            // Only rows with OnHandQty above zero count, so a bin holding only zero-quantity rows
            // is reported as empty.
            if (Connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(1) FROM ""OIBQ"" WHERE ""BinAbs"" = {0} AND ""OnHandQty"" > 0", binAbsEntry)) == 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("This location is empty"));
            // totalRecords is filled by reference on each query, but its value is not read
            // afterwards.
            int totalRecords = 0;

            string selectCommand = @"SELECT T0.""ItemCode"", T2.""DistNumber"", T0.""OnHandQty"", T1.""WhsCode"", T1.""BinCode"", T1.""AbsEntry""" +
                " FROM \"OBBQ\" T0 INNER JOIN \"OBIN\" T1 ON T0.\"BinAbs\" = T1.\"AbsEntry\"" +
                " INNER JOIN \"OBTN\" T2 on T0.\"SnBMDAbs\" = T2.\"AbsEntry\" "
                + string.Format(@"WHERE  T1.""AbsEntry"" = {0} AND T0.""OnHandQty"" > 0", binAbsEntry);
            // Each row's Header carries the selected columns, read below by name.
            var lstBatches = Connection.ExecuteList(selectCommand, ref totalRecords);
            foreach (var item in lstBatches)
            {
                // Lines are searched only in the first child collection, so bi.Childs must contain
                // at least one entry. The item code comparison ignores case, so an existing line
                // for "abc" absorbs a row for "ABC".
                var line = bi.Childs[0].Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                var qty = item.Header.GetValue<double>("OnHandQty");
                if (line == null)
                {
                    var itemData = Connection.GetItemDetails(item.Header.GetValue<string>("ItemCode"));
                    // The quantity text is written once, when the line is created; a quantity of 5
                    // gives "5/5". Later rows for the same item reuse this line without changing
                    // that text.
                    line = Base.Tools.BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], itemData.Header["ItemCode"],
                        itemData.Header.GetValue<string>("ItemName"),
                        whsCode, "", "", string.Format("{0}/{0}", qty), itemData.Header["UoM"], "IT", -1, -1, 0, 0, 0, "", "1", itemData.Header["ManageType"]);
                }
                // The sub-line gets the raw BinAbs value from the request, not the parsed
                // binAbsEntry.
                Base.Tools.BusinessItemTools.AddSubLineFromScan(transactionWMS, Connection, line, item.Header["DistNumber"], qty, binAbs);
            }
            // Same matching and line handling as above, now for rows joined through OSBQ and OSRN.
            selectCommand = @"SELECT T0.""ItemCode"", T2.""DistNumber"", T0.""OnHandQty"", T1.""WhsCode"", T1.""BinCode"", T1.""AbsEntry""" +
                " FROM \"OSBQ\" T0 INNER JOIN \"OBIN\" T1 ON T0.\"BinAbs\" = T1.\"AbsEntry\"" +
                " INNER JOIN \"OSRN\" T2 on T0.\"SnBMDAbs\" = T2.\"AbsEntry\" "
                + string.Format(@"WHERE  T1.""AbsEntry"" = {0} AND T0.""OnHandQty"" > 0", binAbsEntry);
            lstBatches = Connection.ExecuteList(selectCommand, ref totalRecords);
            foreach (var item in lstBatches)
            {
                var line = bi.Childs[0].Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                var qty = item.Header.GetValue<double>("OnHandQty");
                if (line == null)
                {
                    var itemData = Connection.GetItemDetails(item.Header.GetValue<string>("ItemCode"));
                    line = Base.Tools.BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], itemData.Header["ItemCode"],
                        itemData.Header.GetValue<string>("ItemName"),
                        whsCode, "", "", string.Format("{0}/{0}", qty), itemData.Header["UoM"], "IT", -1, -1, 0, 0, 0, "", "1", itemData.Header["ManageType"]);
                }
                Base.Tools.BusinessItemTools.AddSubLineFromScan(transactionWMS, Connection, line, item.Header["DistNumber"], qty, binAbs);
            }
            // DistNumber is selected as an empty string, so these sub-lines carry no distribution
            // number.
            selectCommand = @"SELECT T0.""ItemCode"", '' AS ""DistNumber"", T0.""OnHandQty"", T2.""WhsCode"", T2.""BinCode"", T2.""AbsEntry""" +
                " FROM \"OIBQ\" T0 INNER JOIN \"OITM\" T1 ON T0.\"ItemCode\" = T1.\"ItemCode\" "
                + string.Format(@"INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry"" WHERE T0.""BinAbs"" = {0} AND T0.""OnHandQty"" > 0 AND T1.""ManBtchNum"" = 'N' AND T1.""ManSerNum"" = 'N'", binAbsEntry);
            lstBatches = Connection.ExecuteList(selectCommand, ref totalRecords);
            foreach (var item in lstBatches)
            {
                var line = bi.Childs[0].Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                var qty = item.Header.GetValue<double>("OnHandQty");
                if (line == null)
                {
                    var itemData = Connection.GetItemDetails(item.Header.GetValue<string>("ItemCode"));
                    line = Base.Tools.BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], itemData.Header["ItemCode"],
                        itemData.Header.GetValue<string>("ItemName"),
                        whsCode, "", "", string.Format("{0}/{0}", qty), itemData.Header["UoM"], "IT", -1, -1, 0, 0, 0, "", "1", itemData.Header["ManageType"]);
                }
                Base.Tools.BusinessItemTools.AddSubLineFromScan(transactionWMS, Connection, line, item.Header["DistNumber"], qty, binAbs);
            }
            // The request item itself, now extended with lines and sub-lines, is serialized as the
            // response body.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        #endregion
    }
}
