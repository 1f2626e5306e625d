/*
 * Builds the dispatch-control workflow for one line of a business item, and pages the list of
 * deliveries awaiting dispatch verification. Workflow finds the row by WMSLineNum and collects
 * item, warehouse, quantity and configuration values into a dictionary. It writes those values as
 * defaults into a business object read from XML and binds that object to a workflow, also read
 * from XML. It then adds VDA fields to the step conditioned on ShowCatalogNo, translates the
 * workflow and returns it as JSON. GetDeliveryList adds configuration-derived filter values to the
 * incoming item, runs the dispatch-control custom query and returns one page with a pagination
 * header.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.Translations;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class DispatchControlController : BaseController
    {
        /// <summary>
        /// Created once per type and reused by every request, so the workflow and business object
        /// XML files are deserialized without building a serializer each time.
        /// </summary>
        private static readonly XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));
        private static readonly XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));
        [HttpGet]
        [HttpPut]
        [Route("api/dispatchcontrol/Workflow")]
        public HttpResponseMessage Workflow([FromBody] BusinessItem value, int wmsLineNum = -1)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            Workflow wf = new Workflow();

            string itemCode = "";
            string baseDir = FileTools.GetApplicationDirectory();
            string wfDir = "";
            string boDir = "";
            BusinessObject boWiz;
            Dictionary<string, object> dynamicProperties = new Dictionary<string, object>();
            SubBusinessItem subBusinessItem = null;

            var connection = Connection;

            // Only the first child's rows are searched, and the row must have a matching
            // WMSLineNum. With no match, row is null and the next line throws. Without the query
            // parameter, only a row numbered -1 can match.
            SubBusinessItemContainer row = value.Childs.First().Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            itemCode = row.GetValue<string>("ItemCode");
            var whsCode = row.GetValue<string>("WhsCode");
            var quantity = row.GetValue<double>("Quantity");
            var isLicencePlate = connection.IsLicensePlate(itemCode);

            // License plate codes end the request with NotSupportedException, so everything below
            // handles plain items only.
            if (isLicencePlate)
            {
                throw new NotSupportedException();
            }
            else
            {
                // A row without sub lines returns an error response with an empty message before
                // any file is read. This also guarantees that First on the sub lines further down
                // has an element.
                if (row.SubLines.Count == 0)
                {
                    return ResponseTools.GetErrorResponse("");
                }

                wfDir = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "DispatchControl\\itemDispatchControl.xml");
                boDir = Path.Combine(FileTools.GetBusinessObjectsFolder(), "DispatchControl\\BOItemDispatchControl.xml");
                // When this setting is true, both the batch and the serial branch are bypassed, so
                // every item goes through the sub-line branch.
                bool isCheckOnlyProductsSap = CustomConfiguration.ReadBoolValue("DispatchControlCheckOnlyForItem");

                dynamicProperties["WhsCode"] = whsCode;
                dynamicProperties["TransactionWMS"] = value["TransactionWMS"];

                var item = connection.GetItemDetails(itemCode);
                var manageType = item.Header.GetValue<string>("ManageType");

                dynamicProperties["ItemCode"] = itemCode;
                dynamicProperties["ItemName"] = item.Header.GetValue<string>("ItemName");
                dynamicProperties["WhsCode"] = whsCode;
                dynamicProperties["BinEnabled"] = false;
                dynamicProperties["ShowBinSelection"] = false;
                dynamicProperties["Type"] = "None";
                // This is the row's quantity; in the sub-line branch it is replaced by the first
                // sub line's quantity.
                dynamicProperties["Quantity"] = quantity;
                dynamicProperties["UoM"] = item.Header.GetValue<string>("UoM");
                dynamicProperties["WMSLineNum"] = wmsLineNum;
                dynamicProperties["SAPQty"] = 0;
                dynamicProperties["ShowVDAFields"] = true;
                dynamicProperties["CardCode"] = row["CardCode"];
                dynamicProperties["BaseDocLineNum"] = row.Properties["BaseDocLineNum"].ToString();
                dynamicProperties["ManageType"] = manageType;
                dynamicProperties["ShowCatalogNo"] = true;
                dynamicProperties["CheckQty"] = CustomConfiguration.ReadBoolValue("DispatchControlCheckQuantity");
                var cardCode = (string)row["CardCode"];
                // Manage type is compared case-insensitively, so "b" and "B" both show batch info.
                // "S" throws. Any other type, or any item when check-only is on, copies the sub
                // lines.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase) && !isCheckOnlyProductsSap)
                {
                    dynamicProperties["ShowBatchInfo"] = true;
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase) && !isCheckOnlyProductsSap)
                {
                    throw new NotSupportedException();
                }
                else
                {
                    subBusinessItem = new SubBusinessItem();
                    foreach (var o in row.SubLines)
                    {
                        subBusinessItem.Properties.Add(o);
                    }

                    // The label is translated and the number uses the quantity number format. For
                    // example, a first sub line of 5 becomes the translated "Quantity" followed by
                    // ": 5".
                    dynamicProperties["DisplayQty"] = string.Format("{0}: {1}", Translator.Translate("Quantity"), subBusinessItem.Properties.First().Properties["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    dynamicProperties["Quantity"] = subBusinessItem.Properties.First().Properties["Quantity"];
                    dynamicProperties["CheckQuantity"] = 0;
                }

                //VDAExtraFields

                var VDAExtraFieldOfScan = CustomConfiguration.ReadValue("DispatchControlExtraVieldOfScan");
                // An extra scan field is added only when configured. Its description is read from
                // CUFD for that alias under the fixed table ID. Single quotes in the name are
                // doubled so it stays inside the N'' literal.
                if (!string.IsNullOrEmpty(VDAExtraFieldOfScan))
                {
                    dynamicProperties["ExtraFieldName"] = VDAExtraFieldOfScan;
                    dynamicProperties["ExtraFieldDesc"] = connection.ExecuteScalar<string>($"SELECT \"Descr\" FROM \"CUFD\" WHERE \"AliasID\" = N'{VDAExtraFieldOfScan.Replace("'", "''")}' AND \"TableID\" = N'{"@CT_WMS_OVDA"}'");
                }

                using (XmlReader reader = XmlReader.Create(boDir))
                {
                    boWiz = serializerBusinessobject.Deserialize(reader) as BusinessObject;
                }

                // Each dictionary key is matched case-insensitively to a header property of the
                // business object and becomes its default value. Keys without a matching property
                // are silently ignored, so adding a value here needs a matching property in the BO
                // XML.
                if (dynamicProperties.Count > 0)
                {
                    foreach (var defaultValue in dynamicProperties)
                    {
                        PropertyInfo property = boWiz.Header.FirstOrDefault(pp => pp.Name.Equals(defaultValue.Key, StringComparison.InvariantCultureIgnoreCase));
                        if (property != null)
                        {
                            property.DefaultValue = defaultValue.Value;
                        }
                    }
                }

                using (XmlReader reader = XmlReader.Create(wfDir))
                {
                    wf = (Workflow)serializerWorkflow.Deserialize(reader);

                    // The business item is built after the defaults were written, so it starts
                    // from the values collected above. It becomes the workflow's data binding
                    // object.
                    var bi = new BusinessItem(boWiz);
                    wf.DataBinding.Object = bi;

                    // tworzenie subbusiness itemu
                    if (subBusinessItem != null)
                    {
                        // Only the sub-line branch creates subBusinessItem, so batch items get no
                        // child here.
                        bi.Childs.Add(subBusinessItem);
                    }
                }


                List<Step> steps = wf.Steps.ToList();

                // First throws InvalidOperationException if the workflow XML has no step
                // conditioned on ShowCatalogNo. That step receives both the VDA fields and the
                // extra scan field.
                var catalogNoStep = steps.First(st => st.Condition != null && st.Condition.Field.Equals("ShowCatalogNo", StringComparison.InvariantCultureIgnoreCase));
                VDATool.SetVDAFields(CustomConfiguration, catalogNoStep, wf.DataBinding.Object, "DispatchControlItem");
                VDATool.SetVDAExtraFieldScan(CustomConfiguration, catalogNoStep, wf.DataBinding.Object);

                // Translation runs last, after the bound object and VDA fields are in place, and
                // just before the workflow is serialized as JSON.
                WorkflowTranslator.TranslateWorkflow(wf, Translator);
                result.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            return result;
        }

        [HttpGet]
        [HttpPut]
        [Route("api/DispatchControl/GetDeliveryList", Name = "DispachControlDeliveryList")]
        public HttpResponseMessage GetDeliveryList(BusinessItem value
            , int page = 0, int pageSize = 10)
        {
            var result = new HttpResponseMessage();

            var con = Connection;
            var dispatchAllCustomers = CustomConfiguration.ReadBoolValue("DispatchControlVerificationAllBusinessPartners");

            TransactionWMS transaction = (TransactionWMS)value["TransactionWMS"];
            // When all business partners are verified, an empty string is passed; otherwise
            // "false". The custom query reads this value from the item.
            value["DispatchAllCustomers"] = dispatchAllCustomers ? "" : "false";

            var partNumbersCustomers = CustomConfiguration.ReadValue("DispatchControlVerifyPartNumbersCardCodes");
            var packageNumbersCustomers = CustomConfiguration.ReadValue("DispatchControlVerifyPackageNumbersCardCodes");

            // Both card code lists are joined with a separator. An empty setting leaves empty
            // entries: "C1;C2" with an empty second list gives C1, C2 and "".
            var allCustomers = (partNumbersCustomers + ";" + packageNumbersCustomers).Split(new[] { ';' }).ToList();

            value["DispatchCardCodes"] = allCustomers.PrepatingInQuery();

            // The query depends on the transaction, the enriched item and its user fields, so the
            // values added above must be set before this call.
            var query = CustomQueryManager.Manager.GetQuery(con, Request, transaction, QueryTypeEnum.mtDispatchControl, value, null, null, value.UserFields);
            var total = 0;
            var totalDocumentsCount = 0;
            // The offset is page times pageSize; page 2 with size 10 skips 20 rows. Both counters
            // are filled by reference for the pagination header.
            var docs = Connection.ExecuteList(query, ref totalDocumentsCount, ref total, page * pageSize, pageSize);
            // The route name given in the Route attribute is passed so the header's page links
            // point back to this action.
            result.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "DispachControlDeliveryList", page, pageSize, total, totalDocumentsCount));
            result.Content = new ObjectContent(typeof(SimpleBusinessItem[]), docs.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
