/*
 * Two PUT endpoints for inventory transfers. The first rebuilds an incoming BusinessItem from a
 * pick list. It runs a resource SQL query for the pick list rows, copies header values from the
 * first row, and turns each row into a line of a single "Items" child. It then passes the
 * semaphore check, loads SUs, drops zero-quantity sublines and bin allocations, and recalculates
 * quantities. Finally it stores the full object in the cache and returns a thinned copy as JSON.
 * The second returns a quick-look workflow bound to the first license plate in status "CR", or 204
 * when there is none.
 */
using CylaLia.Core;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using System.Xml.Serialization;

using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut,
        Route("api/inventorytransfers/GetDetailsDocFromPickList/{docEntry}", Name = "inventoryRequestGetDetailsDocFromPickList")]
        public HttpResponseMessage GetDetailsDocFromPickList([FromBody] BusinessItem value, [FromUri] int docEntry = 0)
        {
            // A missing docEntry binds as 0 and returns 204 before any connection, cache or
            // semaphore work.
            if (docEntry == 0) return new HttpResponseMessage(HttpStatusCode.NoContent);
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            IBOCacheService cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();

            var conn = Request.GetWMSConnection();
            var iRepo = new CylaLia.Base.SU.IRManager(conn);
            TransactionWMS transactionWMS = value.GetTransactionWMS();
            var ignoreQuestion = Request.GetQueryString("ignoreQuestion");

            bool supressBaseDocment = false;

            // Children and license plates are cleared so the document holds only what the pick
            // list supplies, and the "Items" child added below is the one this method adds.
            value.Childs.Clear();

            value.LicensePlates.Clear();

            SubBusinessItem from = new SubBusinessItem();
            from.Id = "Items";
            bool isPFInstalled = conn.IsPFInstalled;
            bool hideSUOptions = CustomConfigurationManager.GetReader(conn).ReadBoolValue("HideSUOptions");
            bool managerExtraFieldSQLInMainListItemOnTransaction = CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            bool stockTransferSkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("chbStockTransferSkipSAPAllocationQuantity");
            bool deliverySkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliverySkipSAPAllocationQuantity");

            int i = 0;
            var additionalColumnsPF = string.Empty;
            // With PF installed, Revision is the first non-null U_Revision among the T3, T5 and T7
            // aliases, else ''; otherwise Revision is always ''. The text replaces the
            // ADDITIONAL_PF_COLUMNS token in the query.
            if (isPFInstalled) additionalColumnsPF = ", COALESCE(T3.\"U_Revision\", T5.\"U_Revision\", T7.\"U_Revision\", '') AS \"Revision\" ";
            else additionalColumnsPF = ", '' AS \"Revision\" ";
            var sql = CylaLia.Base.Resources.QueryResourceManager.GetResource("InventoryTransferPickListData");
            sql = sql.Replace("ADDITIONAL_PF_COLUMNS", additionalColumnsPF);
            // The pick list entry is written into the SQL as its decimal text in place of the
            // parameter token.
            sql = sql.Replace("@PickListAbsEntry", docEntry.ToString());
            var items_additional = Connection.ExecuteList(sql, ref i);
            // Header fields are set only when the query returns at least one row, and they all
            // come from that first row.
            var firstLine = items_additional.FirstOrDefault();
            if (firstLine != null)
            {
                value["PickAbsEntry"] = firstLine.Header["PickListAbsEntry"];
                value["CardCode"] = firstLine.Header["CardCode"];
                value["WhsCode"] = firstLine.Header["WhsCode"];
                // ToWhsCode is optional in the result set. The column name is matched
                // case-insensitively, and an empty string is used when it is absent.
                value["ToWhsCode"] = firstLine.Header.Exists(k => k.Name.EqualsICIC("ToWhsCode")) ? firstLine.Header["ToWhsCode"] : string.Empty;
                value["BaseDocType"] = 156;
                // The base document entry mirrors the pick list entry just stored.
                value["BaseDocEntry"] = value["PickAbsEntry"];

                value["FilterText"] = "";
                // The counter is reset after the query so the rows get zero-based indexes 0, 1, 2
                // and so on in query order.
                i = 0;
                items_additional.ForEach(item =>
                {
                    from.Add(new BusinessProperties(item, value, i));
                    i++;
                });
            }

            value["UseDrafts"] = true;

            value.Childs.Add(from);
            // The semaphore session key is the text of BaseDocType, so locking is keyed by that
            // type plus docEntry.
            string sessionKey = Convert.ToString((object)value["BaseDocType"]);

            SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, RequestTools.GetAddressIPv4(Request), RequestTools.GetUserNameWMS(Request), sessionKey, docEntry);

            value["ShowDismiss"] = CustomConfiguration.ReadBoolValue("DismissInventoryTransferRequestBeforeCloseDocument");
            value["EnableAddItem"] = !CustomConfiguration.ReadBoolValue("StockTransferBlockedAddingNewItemWhenUseBaseDocument");
            SUActionControllerTools suActionTools = new SUActionControllerTools(Connection);
            suActionTools.LoadSUsToDocument(value, TransactionWMS.InventoryTransferRequest, docEntry, false, true);



            value["EnableArea"] = false;

            // Index 0 is expected to be the "Items" child built from the pick list rows.
            foreach (var l in value.Childs[0].Properties)
            {
                // Sublines and bin allocations with zero quantity are removed and then renumbered.
                // The quantity property is then recomputed per line from its ItemCode, WMSLineNum
                // and the document's license plates.
                l.SubLines.RemoveAll(x => x["Quantity"] == 0);
                l.BinAllocations.RemoveAll(x => x["Quantity"] == 0);
                l.SubLines.RenumerateLines();
                l.BinAllocations.RenumerateLines();
                var helperQty = new HelperQty(value, l.Properties, Connection, l.Properties["ItemCode"], l.Properties["WMSLineNum"], value.LicensePlates);
                helperQty.SetQuantityProperty();
            }


            DocumentsTools.SetTitleInfo(value);

            // The cache receives the full object, while the response carries the thinned version
            // returned by ThinnerBO.
            cacheService.UpdateBO(value);
            value = cacheService.ThinnerBO(value);


            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;


        }
        [HttpPut,
        Route("api/inventorytransfers/lplquicklook", Name = "itLplQL")]
        public HttpResponseMessage Workflow2([FromUri] string id, [FromBody] BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            // Only license plates whose Status equals "CR" (ignoring case) count. With none, the
            // response is 204 and no workflow file is read.
            var qty_cr = value.LicensePlates.Count(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            if (qty_cr == 0)
            {
                response.StatusCode = HttpStatusCode.NoContent;
                return response;
            }


            Workflow workflow = new Workflow();
            string directory = FileTools.GetApplicationDirectory();
            string workflowResultFilePath = "";
            Dictionary<string, object> additionalBindData = new Dictionary<string, object>();

            var conn = Request.GetWMSConnection();
            // The workflow definition is read from InventoryTransfer/AddLplQuickLook.xml in the
            // workflow folder and deserialized with the controller's serWorkflow serializer.
            workflowResultFilePath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "InventoryTransfer/AddLplQuickLook.xml");
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(workflowResultFilePath))
            {
                workflow = (Workflow)serWorkflow.Deserialize(reader);
                // The workflow binds to the first "CR" plate, which exists because the count above
                // is non-zero.
                workflow.DataBinding.Object = value.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            }
            // Workflow texts are translated with the controller's translator before serialization.
            WorkflowTranslator.TranslateWorkflow(workflow, this.Translator);
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
