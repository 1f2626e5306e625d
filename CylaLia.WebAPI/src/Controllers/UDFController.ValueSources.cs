/*
 * Serves HTTP endpoints for user-defined fields: saving inventory-counting header or line values,
 * listing a field's valid values, and running a configured SQL query to build a value list. A save
 * takes an item to update and a source object carrying values and schema. It keeps only the
 * properties the schema marks as UDFs, persists them, refreshes the business-object cache and
 * returns a thinned item. Both lookup endpoints build SimpleBusinessItem lists and send them as
 * JSON with a pagination header built from the list count. A private helper orders custom fields
 * either by a configured display selection or by name.
 */
namespace CylaLia.WebAPI.Controllers
{
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using CylaLia.Base;
    using CylaLia.Base.CustomConfig;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Base.Extensions.Warehouse;
    using CylaLia.Base.UDF;
    using CylaLia.Connection;
    using CylaLia.Core2.DI.Setup.UDO.Model;
    using CylaLia.Tools.SQL;
    using CylaLia.Tools.UDF;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WMS.API.BOCache;
    using CylaLia.WMS.API.Services.InventoryCounting.UDF;
    using Model.TimeActionFilter;
    using Newtonsoft.Json.Linq;
    using OpenNETCF.IoC;

    public partial class UDFController : Base.BaseController
    {
        [HttpPut]
        [Route("api/udf/saveSC/{id}", Name = "saveudfSC")]
        public IHttpActionResult SaveUdfSC(string id, BusinessItemPlaceholder items, int wmsLineNum = -1, string printerName = "")
        {
            WMSConnection conn = this.Request.GetWMSConnection(true);
            // BusinessItems must hold at least two entries: index 0 is the item to update, index 1
            // is the object carrying the UDF values and schema.
            BusinessItem bi = items.BusinessItems[0];
            IBOCacheService boCache = RootWorkItem.Services.Get<IBOCacheService>();
            // The posted item is replaced by what the cache returns, so later reads of Code,
            // ItemCode, WhsCode and BinAbsEntry come from that result.
            bi = boCache.GetCachedBO(bi);
            BusinessItem fromBO = items.BusinessItems[1];

            string objectType = fromBO["ObjectCode"];
            string tableName = UDFConfigReader.Manager.GetUDFTransactionConfigType(fromBO["Table"], fromBO["ObjectCode"]);

            // Both validations run before either branch saves anything.
            HelperUDF.Manager.CheckRequiredUDFSave(conn, fromBO, tableName);
            UDFChecking.Manager.CheckingValidData(conn, fromBO);

            // An id matching neither "ICHeader" nor "ICLine" saves nothing but still updates the
            // cache and returns the item.
            if (id.EqualsICIC("ICHeader"))
            {
                string docEntry = bi["Code"];
                // Keeps a posted property only if some schema header property has the same name,
                // ignoring case, and is flagged IsUdf; for example, a posted "U_Note" is kept only
                // when the schema has "u_note" marked as a UDF.
                var udfsToSave = fromBO.Header.Where(pr => fromBO.BusinessObject.Header.Count(boP => boP.Name.Equals(pr.Name, System.StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) > 0);
                InventoryCountingUDFManager.SaveHeaderUDF(conn, udfsToSave, docEntry);

            }
            else if (id.EqualsICIC("ICLine"))
            {
                string docEntry = bi["Code"];
                string itemCode = bi["ItemCode"];
                string whsCode = bi["WhsCode"];
                // When the warehouse has no bins, "-1" is passed instead of a bin entry.
                string binAbsEntry = conn.BinEnabled(whsCode) ? bi["BinAbsEntry"].ToString() : "-1";
                var udfsToSave = fromBO.Header.Where(pr => fromBO.BusinessObject.Header.Count(boP => boP.Name.Equals(pr.Name, System.StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) > 0);
                InventoryCountingUDFManager.SaveLineUDF(conn, udfsToSave, docEntry, itemCode, whsCode, binAbsEntry);
            }
            boCache.UpdateBO(bi);
            bi = boCache.ThinnerBO(bi);
            return Ok(bi);
        }

        [HttpGet]
        [Route("api/udf/validvalues/{tableID}/{fieldID}", Name = "validvaluesforudf")]
        public IHttpActionResult GetFieldValidValues(string tableID, string fieldID)
        {
            // The prefix check is case-sensitive: "Color" becomes "U_Color", "U_Color" stays as it
            // is, but "u_Color" becomes "U_u_Color".
            if (!fieldID.StartsWith("U_"))
                fieldID = "U_" + fieldID;

            CylaLia.BaseLayer.DI.SBObob boBridge = Connection.Company.GetBusinessObject(CylaLia.BaseLayer.DI.BoObjectTypes.BoBridge);
            CylaLia.BaseLayer.DI.Recordset rec = boBridge.GetFieldValidValues(tableID, fieldID);
            var fields = rec.Fields;
            CylaLia.BaseLayer.DI.Field f1 = null;
            CylaLia.BaseLayer.DI.Field f2 = null;
            var list = new System.Collections.Generic.List<SimpleBusinessItem>();
            // Each recordset row becomes one item, with FldValue taken from column 0 and Desc from
            // column 1.
            while (!rec.EoF)
            {
                f1 = fields.Item(0);
                f2 = fields.Item(1);
                var item = new SimpleBusinessItem();
                item.Header.Add(new BusinessProperty() { Name = "FldValue", Value = f1.Value });
                item.Header.Add(new BusinessProperty() { Name = "Desc", Value = f2.Value });
                list.Add(item);
                rec.MoveNext();
            }
            boBridge.Dispose();
            System.Net.Http.HttpResponseMessage responseMsg = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // All rows go out in a single response, and the header is built from the list count.
            var paginationHeaderString = ResponseTools.GetPaginationHeaderString(Request, "validvaluesforudf", 0, list.Count, 1, list.Count);
            responseMsg.AddPaginationHeader(paginationHeaderString);

            responseMsg.Content = new System.Net.Http.ObjectContent<SimpleBusinessItem[]>(list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return ResponseMessage(responseMsg);

        }

        [HttpPut]
        [HttpGet]
        [Route("api/udf/SQLValues/{transactionType}/{name}/{wmsLineNum}/{parentId}", Name = "GetSQLValues")]
        public IHttpActionResult GetSQLValues(BusinessItemPlaceholder bi, string transactionType, string name, int wmsLineNum, string parentId)
        {
            System.Net.Http.HttpResponseMessage responseMsg = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection conn = Connection;
            // parent is the item whose WorkflowID matches parentId. child is the first item whose
            // ParentWorkflowID header matches it, and either can be null.
            BusinessItem parent = bi.BusinessItems.FirstOrDefault(prp => prp.WorkflowID.Equals(parentId, System.StringComparison.InvariantCultureIgnoreCase));
            BusinessItem child = bi.BusinessItems.FirstOrDefault(prp => prp.Header.Exists(p => p.Name.Equals("ParentWorkflowID")) && prp.Header["ParentWorkflowID"].Equals(parentId, System.StringComparison.InvariantCultureIgnoreCase));

            SubBusinessItemContainer line = new SubBusinessItemContainer();
            // The line is looked up only for a real line number, using the child's ItemCode and
            // WhsCode.
            if (wmsLineNum != -1)
                line = HelperUDF.Manager.GetLineFromParent(Request, parent, conn, wmsLineNum, child["ItemCode"], child["WhsCode"], Session);

            // For line -1, or when the lookup returns null, the parent's custom fields fill the
            // query.
            BusinessProperties userFields = (wmsLineNum == -1 || line == null) ? parent.UserFields : line.UserFields;
            // The SQL text is read from custom configuration under a key derived from
            // transactionType and name.
            string query = CustomConfigurationManager.GetReader(conn).ReadValue(UDFConfigReader.Manager.GetConfigUDFTypeSQL(transactionType, name));
            int count = 0;
            // Placeholders in the query are filled from parent, line and the chosen user fields.
            query = SQLTools.Manager.GetSQLQuery(conn, query, parent, null, line, userFields, Request);
            System.Collections.Generic.List<SimpleBusinessItem> list = conn.ExecuteList(query, ref count);

            // The header here is added directly under "X-Pagination" rather than through
            // AddPaginationHeader.
            responseMsg.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetSQLValues", 0, list.Count, 1, list.Count));
            responseMsg.Content = new System.Net.Http.ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return ResponseMessage(responseMsg);
        }

        private System.Collections.Generic.List<ICustomField> GetSortedListSourceUDF(UDFManagerModel _UDFManagerModel, System.Collections.Generic.List<ICustomField> udfSourceList)
        {

            // When enabled, the result follows the SelectedColumnDisplay order, names are matched
            // case-sensitively, and unmatched or unselected fields are dropped; for example,
            // selection [B, A] over source [A, B, C] returns [B, A]. Otherwise every field is
            // sorted by name, so [C, A] becomes [A, C].
            if (_UDFManagerModel.Enabled)
            {
                System.Collections.Generic.List<ICustomField> UdfList = new System.Collections.Generic.List<ICustomField>();
                foreach (string udfName in _UDFManagerModel.SelectedColumnDisplay)
                {
                    ICustomField udf = udfSourceList.FirstOrDefault(prp => prp.GetName().Equals(udfName));
                    if (udf != null)
                        UdfList.Add(udf);
                }
                return UdfList;
            }
            else
                return udfSourceList.OrderBy(prp => prp.GetName()).ToList();
        }

    }
}
