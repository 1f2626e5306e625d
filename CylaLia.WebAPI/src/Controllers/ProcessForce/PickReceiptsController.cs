/*
 * Serves the pick receipt endpoints of a Web API: it builds scanner workflows from XML business
 * object and workflow files, lists open pick receipts, returns pick receipt lines, and adds
 * manufacturing orders to pick receipts. The workflow path reads the business object file, fills
 * it with default and SQL values, then binds it to the deserialized workflow. The PickItem step
 * also gets user fields, storage unit options, UDF auto-select, the workflow builder and an
 * optional scan replay. AddNewMor creates or extends a pick receipt under a per-request lock and
 * then answers through GetPickReceiptDetails. The two detail endpoints enrich each row in the same
 * order: UDFs, first location, extra fields, then quantities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Base.Resources;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.SQL;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using static CylaLia.Base.UDF.UDFConfigReader;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    /// <summary>
    ///     Controller for ProcessForce Pick Receipts
    /// </summary>
    /// 
    [TimeActionFilter]
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Both serializers are static, so every request to this controller reuses the same two
        /// instances.
        /// </summary>
        private static readonly XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));
        private static readonly XmlSerializer serBusinessobject = new XmlSerializer(typeof(BusinessObject));

        /// <summary>
        ///     Get Pick Receipt workflow for ProcessForce Manufacturing Order
        /// </summary>
        [System.Web.Http.AcceptVerbs("GET", "PUT")]
        [System.Web.Http.Route("api/PickReceipts/Workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string suSSCC = "", string scanValueRawData = "", bool enableTimer = false)
        {

            // Passes a null preferred decoder, so any scan replayed from this route gets no
            // preferred decoder.
            return Workflow(value, id, null, wmsLineNum, suSSCC, scanValueRawData, enableTimer);
        }

        private HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder,
            int wmsLineNum = -1, string suSSCC = "", string scanValueRawData = "", bool enableTimer = false)
        {
            Workflow wf = new Workflow();
            
            var connection = this.Connection;
            // The id becomes part of both file names. For example, id "PickItem" reads
            // BOPFPickReceiptPickItem.xml and PFPickReceiptPickItem.xml from the PFPickReceipt
            // subfolders.
            string boFolder = Path.Combine(FileTools.GetBusinessObjectsFolder(), "PFPickReceipt");
            string wfFolder = Path.Combine(FileTools.GetWorkflowFolder(), "PFPickReceipt");
            string boFile = Path.Combine(boFolder, $"BOPFPickReceipt{id}.xml");
            string wfFile = Path.Combine(wfFolder, $"PFPickReceipt{id}.xml");
            // An id with "..\" segments that resolves outside either folder throws an
            // ArgumentException before any file is opened.
            if (!IsInsideFolder(boFolder, boFile) || !IsInsideFolder(wfFolder, wfFile))
                throw new ArgumentException("Invalid workflow id.", nameof(id));
            
            BusinessObject bo = null;
            // Starts empty and is filled only in the PickItem branch by MapUserFieldToMain.
            List<BusinessProperty> userFields = new List<BusinessProperty>();
            using (XmlReader reader = XmlReader.Create(boFile))
            {
                bo = serBusinessobject.Deserialize(reader) as BusinessObject;
            }
            
            
            var wmsLineNumVAl = value.GetValue<int>("WMSLineNum", -1);
            // The query argument wins unless it is -1. For example, wmsLineNum -1 with a posted
            // WMSLineNum of 3 uses 3. If neither is given, the value stays -1.
            if (wmsLineNum == -1) wmsLineNum = wmsLineNumVAl;
            
            var values = CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.GetBusinessObjectDefaultValues(value, connection, id, wmsLineNum);
      
            
            // Gets the default values before they are copied into bo, so any change it makes to
            // them reaches the business object.
            CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, values, value, Request);
            BusinessObjectTool.FillPropertiesFromDefaultValues(bo, values);
            
            // SQL-backed properties are filled after the defaults, so they can use the values just
            // set.
            BusinessObjectTool.FillSqlProperties(bo, connection);
            using (XmlReader reader = XmlReader.Create(wfFile))
            {
                wf = (Workflow)serWorkflow.Deserialize(reader);
                BusinessItem itemBinding = new BusinessItem(bo);
                // Later steps read and change the bound item through wf.DataBinding.Object, not
                // bo.
                wf.DataBinding.Object = itemBinding;
            }

            // The match ignores case. Every other step id skips straight to translation.
            if (id.Equals("PickItem", StringComparison.InvariantCultureIgnoreCase))
            {
              
                CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.FillUserFields(wf.DataBinding.Object, connection);
                var scanerResponse = SetSUOptions(wf, value, suSSCC);
                // A failed storage unit response is returned as is, so that response is never
                // translated.
                if (!scanerResponse.IsSuccessStatusCode)
                    return scanerResponse;
                // Finds the posted line whose WMSLineNum matches; if none matches, the request
                // is answered with a bad request.
                SubBusinessItemContainer line = value.Childs[0].Properties.FirstOrDefault(p=>p.GetValue<int>("WMSLineNum") == wmsLineNum);
                if (line == null)
                    return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                CylaLia.WebAPI.Tools.UDF.UDFControllerTools.MapUserFieldToMain(connection, ConfigTransactionType.PF_PickReceipt, userFields, line);
                // The mapped user fields are added to the workflow header before the builder runs,
                // so the builder sees them.
                wf.DataBinding.Object.Header.AddRange(userFields);
                // Auto-select runs only while the matched line has no sub-lines yet.
                if(line.SubLines.Count==0)
                UDFAutoSelectManager.Manager.Execute(Request,
                                   connection, value, ConfigTransactionType.PF_PickReceipt, line,
                                   showType: UDFAutoSelectManager.ConfigShowType.Nothing);

                WorkflowBuilder wfBuilder = new WorkflowBuilder(wf, TransactionWMS.PFPickReceipt, connection);
                wfBuilder.Execute();

                CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.SetExtraField(wf, connection);
                
                // IndexOf returns 0 only when the URI starts with the text, and an absolute URI
                // starts with its scheme. The scan replay therefore runs only when this method is
                // reached from a route other than api/PickReceipts/Workflow, and only when raw
                // scan data was given.
                if (!(this.Request.RequestUri.AbsoluteUri.IndexOf("api/PickReceipts/Workflow", StringComparison.InvariantCultureIgnoreCase) > 0))
                    if (!string.IsNullOrEmpty(scanValueRawData))
                    {
                        BusinessItemPlaceholder placeHolder = new BusinessItemPlaceholder();
                        // The placeholder holds the posted item first and the workflow's bound
                        // item second.
                        placeHolder.BusinessItems.Add(value);
                        placeHolder.BusinessItems.Add(wf.DataBinding.Object);
                        ScannerNewSubLine(new ScannerPlaceholder { PlaceHolder = placeHolder, ScannerData = new ScannerData { RawData = scanValueRawData.ToCharArray() } },preferredDecoder);
                    }
            }
           
            // Runs for every step id as the last change before the response is built.
            WorkflowTranslator.TranslateWorkflow(wf, this.Translator);
            
            return ResponseTools.GetWorkflowResponse(wf);
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // Normalizes the folder and ends it with exactly one separator. For example, "C:\BO\"
            // and "C:\BO" both become "C:\BO\", so a path under "C:\BO2\" does not match.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // The comparison ignores case, and the path is resolved with GetFullPath first, so
            // relative segments are collapsed before the check.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        ///     Get Open Pick Receipt List
        /// </summary>
        [System.Web.Http.AcceptVerbs("GET", "PUT")]
        [System.Web.Http.Route("api/PickReceipts/GetOpenPickReceiptList", Name = "OpenPickReceiptList")]
        public HttpResponseMessage GetOpenPicReceiptList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            // The query is chosen per transaction and query type and also gets the posted item's
            // user fields. Paging is applied by GetListResponse.
            string query = CustomQueryManager.Manager.GetQuery(Connection, Request, TransactionWMS.PFPickReceipt,
                QueryTypeEnum.OpenPickReceipts, value,
                userFields: value.UserFields);

            return ResponseTools.GetListResponse(Request, "OpenPickReceiptList", query, pageSize, page);
        }

        /// <summary>
        /// Gest Pick Receipt Details (Workflow=Scanner on Pick Receipt)
        /// </summary>
        [System.Web.Http.AcceptVerbs("PUT")]
        [System.Web.Http.Route("api/PickReceipts/Details", Name = "PickReceiptDetails")]
        public HttpResponseMessage GetPickReceiptDetails(BusinessItem value, string id)
        {
            var conn = Connection;
            // A non-empty id overwrites the posted DocEntry. An empty id keeps the DocEntry
            // already in the item.
            if (!string.IsNullOrEmpty(id))
                value["DocEntry"] = id;

            string query = QueryResourceManager.GetResource("PickReceiptDetails");
            // Placeholders in the resource query are filled from the posted item, then the
            // final-good-item filter for alias T0 is appended as text.
            query = SQLTools.Manager.GetSQLQuery(conn, query, value);
            query += QueryBuilder.PFPickReceiptShowOnlyFinalGoodItem(conn, "T0");
            
            var newItem = new SubBusinessItem
            {
                Id = "Items",
            };
            // The posted children are dropped so the response holds only the single Items child
            // built below.
            value.Childs.Clear();
            value.Childs.Add(newItem);
            List<SimpleBusinessItem> summaryItems;
            int _ = 0;
            
            // The row count returned by reference is not used.
            summaryItems = conn.ExecuteList(query, ref _);

            // A single cache serves every row of this request, so repeated warehouses share one
            // bin lookup.
            BinEnabledCached binEnabledCached = new BinEnabledCached();
            summaryItems.ForEach(item =>
            {
                var businessPropertie = CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.GetBusinessPropertiesFromItem(item, conn);
                newItem.Properties.Add(new SubBusinessItemContainer
                {
                    Properties = businessPropertie  
                });

                // Last() is the container added just above. UDFs come from the base document line
                // keyed by DocEntry and LineNum.
                newItem.Properties.Last().UserFields.AddRange(CylaLia.Base.UDF.UDFLoading.Manager.GetUDFBaseDocLine(conn, ConfigTransactionType.PF_PickReceipt, item.Header["DocEntry"], item.Header["LineNum"]).Header);
                BusinessItemTools.AddFirstLocationProperty(TransactionWMS.PFPickReceipt, newItem.Properties.Last(), conn, item.Header["ItemCode"], item.Header["WhsCode"],
                    binEnabledCached.BinEnabled(conn, item.Header["WhsCode"]));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PFPickReceipt, value, newItem.Properties.Last(), conn);
                // Sets the quantity property on the row's property list from the posted item, item
                // code and WMS line number.
                var quantityOnPickAndOpenQuantitys = new HelperQty(typeof(HelperQty), value, businessPropertie, conn, item.Header["ItemCode"], item.Header["WMSLineNum"]);
                quantityOnPickAndOpenQuantitys.SetQuantityProperty();
            });
            return ResponseTools.GetResponse(value);
        }

        /// <summary>
        ///     Add new Manufacturing Order to existing or new Pick Receipt
        /// </summary>
        [System.Web.Http.AcceptVerbs("PUT")]
        [System.Web.Http.Route("api/PickReceipts/AddNewMor")]
        public HttpResponseMessage AddNewMor(BusinessItem value, int morDocEntry, bool createNewPick = false)
        {
            var connection = this.Connection;
            string pickDocEntry = "";
            // With createNewPick set, pickDocEntry stays empty, which forces a new pick receipt
            // below.
            if(!createNewPick)
                pickDocEntry = value.GetValue<string>("DocEntry", null);
            // Creating or extending the receipt runs while holding the lock object returned for
            // this request.
            lock (BaseController.LockObject(this.Request))
            {
                ICreatePickReceiptForProductionReceipt createPickAction =
                    (connection.PFCompany as IProcessForceCompany).CreatePFAction(ActionType.CreatePickReceiptForProductionReceipt);
                createPickAction.ReceiptType = PickOrderdReceiptType.AddNewManufacturingOrder;
                createPickAction.AddManufacturingOrderDocEntry(morDocEntry);
                // A new pick receipt is created when there is no DocEntry or when the
                // PFPickReceiptCreateNewPickListWhenAddNewMOR setting is true. Otherwise the
                // manufacturing order is added to the existing one.
                if (string.IsNullOrEmpty(pickDocEntry) || (this.CustomConfiguration.ReadBoolValue("PFPickReceiptCreateNewPickListWhenAddNewMOR")))
                {
                    object newDocEntry;
                    createPickAction.DoAction(out newDocEntry);
                    // The new document's key becomes the DocEntry used for the details response.
                    pickDocEntry = newDocEntry.ToString();
                }
                else
                {
                    CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.AddNewManufacturingOrderToPickReceipt(createPickAction, connection, morDocEntry, pickDocEntry);
                    
                }
            }
            
            // Runs after the lock is released. It overwrites DocEntry in value with pickDocEntry
            // and replaces its children with the receipt's lines.
            return GetPickReceiptDetails(value, pickDocEntry);
        }

        /// <summary>
        ///     Gest Pick Receipt Details (Workflow=Scanner on Pick Receipt)
        /// </summary>
        [System.Web.Http.AcceptVerbs("GET", "PUT")]
        [System.Web.Http.Route("api/PickReceipts/OpenPickReceiptsDetails", Name = "OpenPickReceiptsDetails")]
        public HttpResponseMessage OpenPickReceiptsDetails(BusinessItem value, bool lineWasPressed = false,int page = 0, int pageSize = 10)
        {
            var connection = this.Connection;
         
            string query = QueryResourceManager.GetResource("OpenPickReceiptsDetails");
            // Both filters are appended to the resource query for alias T0 before either branch
            // runs.
            query += QueryBuilder.PFPickReceiptShowOnlyPickedItems(connection, "T0");
            query += QueryBuilder.PFPickReceiptShowOnlyFinalGoodItem(connection, "T0");
            if (lineWasPressed)
            {
                // A pressed row is answered by its own method with the filtered query, without the
                // paging below.
                return GetPickReceiptDetailsForAllOpenAfterRowPressed(value, query);
            }
            List<SimpleBusinessItem> summaryItems;
            int count = 0, __ = 0;
            // The offset is pageSize times page. For example, page 2 with pageSize 10 skips 20
            // rows. Both values returned by reference are passed on to the list response.
            summaryItems = connection.ExecuteList(query, ref count, ref __,pageSize*page, pageSize);
            
            BinEnabledCached binEnabledCached = new BinEnabledCached();
            summaryItems.ForEach(item =>
            {
                var businessPropertie = new SubBusinessItemContainer { Properties = CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.GetBusinessPropertiesFromItem(item, connection) };
                // UDFs are keyed by the row's DocEntry and LineNum, as in GetPickReceiptDetails.
                businessPropertie.UserFields.AddRange(CylaLia.Base.UDF.UDFLoading.Manager.GetUDFBaseDocLine(connection, ConfigTransactionType.PF_PickReceipt, item.Header["DocEntry"], item.Header["LineNum"]).Header);

                BusinessItemTools.AddFirstLocationProperty(TransactionWMS.PFPickReceipt, businessPropertie, connection, item.Header["ItemCode"], item.Header["WhsCode"],
                    binEnabledCached.BinEnabled(connection, item.Header["WhsCode"]));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PFPickReceipt, value, businessPropertie, connection);
                var quantityOnPickAndOpenQuantitys = new HelperQty(typeof(HelperQty), value, businessPropertie.Properties, connection, item.Header["ItemCode"], item.Header["WMSLineNum"]);
                quantityOnPickAndOpenQuantitys.SetQuantityProperty();
            });
            // The list response receives the already fetched rows together with both counts from
            // ExecuteList.
            return ResponseTools.GetListResponse(Request, "OpenPickReceiptsDetails", query, pageSize, page, summaryItems, __, count);
            
        }
    }
}
