/*
 * Turns an inventory transfer request into a transfer business item and returns it as JSON. The
 * PUT action first asks the client whether to load an existing storage unit pick list. It then
 * queries the open request lines and passes each one to AddTransferLine, together with FIFO bin
 * data and configuration flags. All lines collect in one "Items" child. After that it optionally
 * loads storage units, recomputes quantities, sorts lines, stores the full item in the cache
 * service and returns a thinned copy.
 */
using OpenNETCF.IoC;
using CylaLia.WMS.API.Queries.Items;
#region Using

using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [CylaLia.Base.HttpTools.SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/inventorytransfers/GetDetailsDocFromRequest/{docEntry}", Name = "inventoryRequestgetdetailsdocfromrequest")]
        public HttpResponseMessage GetDetailsDocFromRequest(
           [FromBody] BusinessItem value,
           [FromUri] int docEntry = 0)
        {
            // A missing or zero docEntry gives 204 No Content with no body, before any connection
            // or cache work.
            if (docEntry == 0)
                return new HttpResponseMessage(HttpStatusCode.NoContent);

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            IBOCacheService srv = RootWorkItem.Services.Get<IBOCacheService>();

            var conn = Request.GetWMSConnection(true);

            var irManager = new IRManager(conn);

            var transactionWMS = value.GetTransactionWMS();

            string questionQuery = Request.GetQueryString("ignoreQuestion");

            bool directDocument = false;

            // The question is returned only when ignoreQuestion is absent and an opened pick list
            // exists for the request with type -5. The client then resends with ignoreQuestion set
            // to "true", "false" or "-1". For example, "true" parses to directDocument = true,
            // "-1" ends with 204, and an absent value with no open list fails TryParse and stays
            // false.
            if (string.IsNullOrEmpty(questionQuery) && irManager.ExistsOpenedIR(docEntry, -5))
            {
                return ResponseTools.GetOptionsResponse(Translator.Translate("SU Pick List exists. Would you like to load it?"), "ignoreQuestion",
                    new KeyValuePair<string, string>("true", Translator.Translate("Yes")),
                    new KeyValuePair<string, string>("false", Translator.Translate("No")),
                    new KeyValuePair<string, string>("-1", Translator.Translate("Cancel")));
            }
            else if (questionQuery == "-1")
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            else if (!bool.TryParse(questionQuery, out directDocument))
            {
                directDocument = false;
            }

            // Clears lines and license plates carried in the request body so they are rebuilt from
            // the database rather than duplicated.
            value.Childs.Clear();
            value.LicensePlates.Clear();

            // Container for all transfer lines. It is added after the other children are cleared,
            // so later code reaches it as Childs[0].
            var from = new SubBusinessItem();
            from.Id = "Items";

            bool isPFInstalled = conn.IsPFInstalled;
            var hideSUOptions = CustomConfigurationManager.GetReader(conn).ReadBoolValue("HideSUOptions");

            var managerExtraFieldSQLInMainListItemOnTransaction = CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            var StockTransferSkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("chbStockTransferSkipSAPAllocationQuantity");
            var DeliverySkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliverySkipSAPAllocationQuantity");

            int exists = 0;

            // The revision column is selected only when PF is installed; it fills placeholder {0}
            // of the query.
            var isPFInstalledAdd = isPFInstalled ? ",T1.\"U_Revision\"" : string.Empty;

            // The text returned here is placed after every table reference, in placeholders {1} to
            // {5}.
            var dbName = Connection.GetWithNoLock();

            var extraFieldConfigReader = new CylaLia.Base.Managers.ExtraFieldConfigReader();
            var sqlQueryOne = extraFieldConfigReader.GetSQLQueryForTransaction(conn, CylaLia.Tools.Documents.TransactionWMS.InventoryTransfer, 1);

            // Empty configured queries are turned into null before they reach AddTransferLine.
            if (string.IsNullOrEmpty(sqlQueryOne))
                sqlQueryOne = null;

            var sqlQueryTwo = extraFieldConfigReader.GetSQLQueryForTransaction(conn, CylaLia.Tools.Documents.TransactionWMS.InventoryTransfer, 2);

            if (string.IsNullOrEmpty(sqlQueryTwo))
                sqlQueryTwo = null;

            // Selects only lines of this request with non-zero open inventory quantity, ordered by
            // LineNum. ManageType is B for batch, S for serial and otherwise N. CatchWeightItem is
            // Y only when the item flag is Y and UgpEntry is -1. docEntry is an int, so only a
            // number is formatted into the WHERE clause.
            string query = string.Format(@" 
SELECT T0.""CardCode"", T1.""ItemCode"",T1.""Dscription"" AS ""ItemDescription"",T1.""UseBaseUn"" as ""UseBaseUnits"",T1.""NumPerMsr"" as ""UnitsOfMeasurment"", T1.""WhsCode"" as ""ToWarehouseCode"", T1.""FromWhsCod"" as ""FromWarehouseCode"", T1.""LineNum"", T1.""unitMsr"" as ""UoM"" 
,T1.""OpenQty"" AS ""RemainingOpenQuantity"",T1.""OpenInvQty"" AS ""RemainingOpenInventoryQuantity""
,CASE WHEN ""ManBtchNum"" = 'Y' THEN 'B' WHEN ""ManSerNum"" = 'Y' THEN 'S' ELSE 'N' END as ""ManageType""
,T5.""BinActivat"" as ""ToWarehouseCodeBinEnabled"",T6.""BinActivat"" as ""FromWarehouseCodeBinEnabled""
,T1.""U_ToBinCode"",T1.""U_FromBinCode"" {0}, T2.""NumInSale""
,CASE WHEN T2.""U_CTCatchWeight"" = 'Y' AND ""UgpEntry"" = -1 THEN 'Y' ELSE 'N' END as ""CatchWeightItem""
FROM ""WTQ1"" T1 {1}
INNER JOIN ""OITM"" T2 {2} ON T1.""ItemCode"" = T2.""ItemCode""
LEFT JOIN ""OWHS"" T5 {3} ON T1.""WhsCode"" = t5.""WhsCode""
LEFT JOIN ""OWHS"" T6 {4} ON T1.""FromWhsCod"" = t6.""WhsCode""
LEFT JOIN ""OWTQ"" T0 {5} ON T1.""DocEntry"" = t0.""DocEntry""
WHERE T1.""DocEntry"" = {6} and T1.""OpenInvQty"" <> 0
ORDER BY T1.""LineNum"" ", isPFInstalledAdd, dbName, dbName, dbName, dbName, dbName, docEntry);

            var data = Connection.ExecuteList(query, ref exists);

            var first = data.FirstOrDefault();

            // Header fields come from the first line. When no open lines exist, the item is still
            // returned with an empty "Items" list.
            if (first != null)
            {
                value["BaseDocEntry"] = docEntry;
                value["CardCode"] = first.Header["CardCode"];
                value["WhsCode"] = first.Header["FromWarehouseCode"];
                value["ToWhsCode"] = first.Header["ToWarehouseCode"];

                value["FilterText"] = "";

                // Bin stock is fetched in one call, only for lines whose source warehouse has bins
                // enabled and that have no fixed source bin.
                var itemFIFOBinsWitnOnHandQty = ItemsQueries.GetItemFIFOBinsWitnOnHandQtyBatches(conn, data.Where(z => z.Header["FromWarehouseCodeBinEnabled"] == "Y" && string.IsNullOrEmpty(z.Header.GetValue<string>("U_FromBinCode"))).Select(k => new ItemWhsManage() { ItemCode = k.Header["ItemCode"], WhsCode = k.Header["FromWarehouseCode"], ManageType = k.Header["ManageType"] }).ToList());

                // Passed by reference, so each AddTransferLine call continues from the value the
                // previous call left.
                int i = 0;

                data.ForEach(l =>
                    {
                        var lineHeader = l.Header;

                        if (lineHeader["ManageType"] == "B")
                        {
                        }
                        AddTransferLine(l, ref i, itemFIFOBinsWitnOnHandQty, value, from, conn, docEntry, isPFInstalled, transactionWMS, StockTransferSkipSAPAllocationQuantity, DeliverySkipSAPAllocationQuantity, managerExtraFieldSQLInMainListItemOnTransaction, sqlQueryOne, sqlQueryTwo);
                    }
                );

            }

            value["UseDrafts"] = true;

            value.Childs.Add(from);

            string baseDocType = value.Header["BaseDocType"];

            // Runs after the lines are built and before storage units are loaded. It passes the
            // client IPv4 address, WMS user name, the base document type from the incoming header
            // and docEntry.
            CylaLia.Base.Tools.SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, RequestTools.GetAddressIPv4(Request), RequestTools.GetUserNameWMS(Request), baseDocType, docEntry);
            value["ShowDismiss"] = CustomConfiguration.ReadBoolValue("DismissInventoryTransferRequestBeforeCloseDocument");
            value["EnableAddItem"] = !CustomConfiguration.ReadBoolValue("StockTransferBlockedAddingNewItemWhenUseBaseDocument");
            value["ShowPrintButtonBatch"] = CustomConfiguration.ReadBoolValue("CommonShowPrintngButtons");

            // Storage units are loaded only after "Items" has been added, and they use the
            // request's DocEntry with pick list type -5.
            if (directDocument)
            {
                var suPickAndPackTools = new SUPickAndPackTools(this.Connection);
                suPickAndPackTools.LoadSUsToDelivery(value, docEntry, CustomConfiguration.ReadBoolValue("DeliverySUHideScannedOnItemList"), -5);
                // Uses the first license plate, or null when none was loaded.
                DocumentsTools.ChangeUoMsToExisting(conn, value, value.LicensePlates.FirstOrDefault());
                value["SUPickAndPackLoaded"] = true;
            }

            // Quantities are recomputed for every line after storage units may have added license
            // plates, so the result reflects them.
            foreach (var location in value.Childs[0].Properties)
            {
                HelperQty helper_details = new HelperQty(value, location.Properties, Connection, location.Properties["ItemCode"], -1, value.LicensePlates);
                helper_details.SetQuantityProperty();
            }

            var fromLine = value.Childs[0];

            // Sorting is optional and runs after quantities, and so Completed, are set.
            var moveFullyPickedLinesToTheBottom = CustomConfigurationManager.GetReader(conn).ReadBoolValue("StockTransferMoveFullyPickedLinesToTheBottomOfTheList");
            if (moveFullyPickedLinesToTheBottom)
                SortLines(fromLine);

            DocumentsTools.SetTitleInfo(value);

            // The cache keeps the full item, while the client receives the thinned copy returned
            // by ThinnerBO.
            srv.UpdateBO(value);
            value = srv.ThinnerBO(value);

            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Orders lines by their Completed value, then by WMSLineNum parsed as an integer, so "9"
        /// comes before "10" rather than after it as in string order. OrderBy and ThenBy are
        /// stable. int.Parse throws if a WMSLineNum is not an integer.
        /// </summary>
        private static void SortLines(SubBusinessItem lines)
        {
            var lineSorted = lines.Properties.OrderBy(prp => prp.Properties["Completed"]).ThenBy(prp => int.Parse(prp.Properties["WMSLineNum"].ToString())).ToList();

            // The existing list is refilled rather than replaced, so the item keeps the same list
            // instance.
            lines.Properties.Clear();
            lines.Properties.AddRange(lineSorted);
        }
    }
}
