/*
 * Builds the inventory transfer request screens. The Workflow endpoint uses the route id to pick a
 * workflow XML file and a business object template. It fills the template's header defaults from
 * the posted document and from warehouse queries, binds the template into the deserialized
 * workflow, translates the workflow and returns it as JSON. AddNewItem passes the posted document,
 * item code and unit to a shared manager that adds the item. The two serializers are static, so
 * every request reuses them.
 */
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;
using CylaLia.Tools.Documents;
using CylaLia.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.Translations;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : BaseController
    {
        #region Workflow

        /// <summary>
        /// Created once per type and reused by all requests. Deserialize is safe to call from
        /// several request threads at once.
        /// </summary>
        static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));
        static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));

        [HttpGet, HttpPut]
        [Route("api/InventoryTransferRequest/Workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string whscode = null)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Request.GetWMSConnection(true);
            string wfpath = "";
            string msmpath = "";
            BusinessObject bo = null;
            Workflow wf = new Workflow();
            // Every branch starts from TransactionWMS and adds its own keys. A key only takes
            // effect if the template header has a property with that name.
            var inputOverrides = new Dictionary<string, Object> { { "TransactionWMS", (TransactionWMS)value["TransactionWMS"] } };

            // The id is compared case-insensitively. For any other id both paths stay empty.
            if (id.Equals("AddNewItem", StringComparison.InvariantCultureIgnoreCase))
            {
                wfpath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransferRequest\\AddNewItem.xml");
                msmpath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOaddItemToDocumentWorkflow.xml");
                // A whscode in the query string takes precedence over the document's WhsCode.
                if (string.IsNullOrEmpty(whscode))
                    inputOverrides["WhsCode"] = value["WhsCode"];
                else
                    inputOverrides["WhsCode"] = whscode;
            }
            else if (id.Equals("PutAwayItem", StringComparison.InvariantCultureIgnoreCase))
            {
                wfpath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransferRequest\\PutAwayItem.xml");
                msmpath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "InventoryTransferRequest\\BOPutAwayItem.xml");
                // Precondition: wmsLineNum must equal the WMSLineNum of a line in the first child
                // collection. The default of -1 is not meant to match one.
                var lines = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["WMSLineNum"] == wmsLineNum);
                string itemCode = lines.Properties["ItemCode"];
                inputOverrides["WMSLineNum"] = wmsLineNum;
                inputOverrides["ItemCode"] = itemCode;
            }
            else if (id.Equals("InvReqDetails", StringComparison.InvariantCultureIgnoreCase))
            {
                wfpath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransferRequest\\InvReqDetails.xml");
                msmpath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "InventoryTransferRequest\\BOInvReqDetails.xml");
                var lines = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["WMSLineNum"] == wmsLineNum);
                string itemCode = lines.Properties["ItemCode"];
                string whsCode = lines.Properties["WhsCode"];
                // This transaction context is passed to the on-hand stock query below.
                var bItem = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(value);

                inputOverrides["ItemCode"] = itemCode;
                inputOverrides["ItemName"] = lines.Properties["ItemName"];
                inputOverrides["WhsCode"] = whsCode;
                inputOverrides["ToWhsCode"] = lines.Properties["ToWhsCode"];
                inputOverrides["Quantity"] = lines.Properties["Quantity"];
                inputOverrides["QuantityBaseUnits"] = lines.Properties["QuantityBaseUnits"];
                inputOverrides["UoM"] = lines.Properties["UoM"];
                double numPerMsr = lines.Properties["NumPerMsr"];
                inputOverrides["NumPerMsr"] = numPerMsr;
                double stockQty = connection.ItemOnHandQuantityForWhs(bItem, itemCode, whsCode);

                // On-hand stock is in base units, so it is divided by the line's NumPerMsr to
                // express it in the line's unit. The result is rounded to the configured quantity
                // precision, with midpoints rounded away from zero. Example: 25 on hand, NumPerMsr
                // 12, precision 2 gives 2.0833, shown as 2.08.
                inputOverrides["StockQuantity"] = ((Math.Round(stockQty / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero)));

                inputOverrides["WMSLineNum"] = wmsLineNum;
                inputOverrides["Type"] = connection.GetManageTypeWMS(itemCode);
                
                // This runs after the line values are set, so the manual-quantity option sees the
                // complete override set.
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, inputOverrides, value, Request);

                // The UDF button setting depends on the workflow. Requests started from a MOR also
                // get ObjectCode MOR.
                if (value.WorkflowID.Equals("InventoryTransferRequestFromMor", StringComparison.InvariantCultureIgnoreCase))
                {
                    inputOverrides["ObjectCode"] = "MOR";
                    inputOverrides["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.sdcttInventoryTransferRequestMor);
                } 
                else
                    inputOverrides["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.attStockTransferRequest);
            }

            // bo is still null here, so the template is always read from msmpath.
            if (bo == null)
            {
                using (XmlReader reader = XmlReader.Create(msmpath))
                {
                    bo = serializerBusinessobject.Deserialize(reader) as BusinessObject;
                }
            }
            if (inputOverrides.Count > 0)
            {
                foreach (var item in inputOverrides)
                {
                    // Header names are matched case-insensitively. Overrides without a matching
                    // header property are silently dropped.
                    var property = bo.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (property != null)
                        property.DefaultValue = item.Value;
                }
            }

            using (XmlReader reader = XmlReader.Create(wfpath))
            {
                wf = (Workflow)serializerWorkflow.Deserialize(reader);
                // The template must receive its defaults before it is wrapped here. The workflow
                // then carries the prefilled object as its data binding.
                wf.DataBinding.Object = new BusinessItem(bo);
            }
            // Translation happens before JSON serialization, so the client receives the translated
            // workflow.
            WorkflowTranslator.TranslateWorkflow(wf, Translator);
            result.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
        [HttpPut]
        [Route("api/InventoryTransferRequest/AddNewItem")]
        public BusinessItem AddNewItem(BusinessItem value, string itemCode, string uom)
        {
            // The warehouse comes from the document's WhsCode, not from a query parameter. The uom
            // is passed through unchanged.
            return ControllerTools.InventoryTransferRequest.Manager.AddNewItem(Request, value, itemCode, value["WhsCode"], Connection, uom);
        }

        #endregion
    }
}
