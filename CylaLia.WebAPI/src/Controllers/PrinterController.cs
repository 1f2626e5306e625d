/*
 * Exposes HTTP endpoints that list printers, start label and document printing, and build
 * printing-options workflows for a client. The print endpoints reply 204 No Content at once and do
 * the printing on a thread-pool task, so failures are only logged and never reach the caller. Each
 * print path builds a Printer for a document-type string, may set a template and raw property
 * values on it, and then calls PrintAfterAddDoc. The options endpoints load a business-object
 * definition and a workflow XML and fill a BusinessItem with defaults. They also build
 * ActionParameters whose names match query parameters of the print endpoints, so the resulting
 * workflow can call those endpoints.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
namespace CylaLia.WebAPI.Controllers
{
    [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
    public class PrinterController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns 200 OK with a JSON string-to-string dictionary, where key "0" holds a translated
        /// status text or a "select" prompt and any other keys come from the remote label service.
        /// Exceptions are logged, and whatever entries were collected before the failure are still
        /// returned with 200, so the dictionary can be empty.
        /// </summary>
        [HttpGet]
        [Route(@"api/Printer/GetAllPrinterName")]
        public HttpResponseMessage GetAllPrinterName()
        {
            Dictionary<string, string> dataPrinter = new Dictionary<string, string>();
            try
            {
                CylaLia.Connection.WMSConnection conn = this.Request.GetWMSConnection();
                if (conn == null)
                {
                    dataPrinter.Add("0", Translator.Translate("Please login to server"));
                }
                else
                {
                    // The printer lookup runs only when the first flag is set; when the second
                    // flag is also set, the lookup is skipped and only a fixed message is
                    // returned.
                    bool userSettingsInCTLabelBoatEnabled = CustomConfiguration.ReadBoolValue("CommonCheckWebAdressCTLabel");
                    bool userSettingsInSAPEnabled = CustomConfiguration.ReadBoolValue("CommonPrinterNameForUserSettingsInSAP");
                    if (userSettingsInCTLabelBoatEnabled)
                    {
                        if (userSettingsInSAPEnabled)
                            dataPrinter.Add("0", Translator.Translate("Printer set in SAP"));
                        else
                        {
                            string WebAdressCTLabel = CustomConfiguration.ReadValue("CommonWebAdressCTLabel");
                            // UriKind.Absolute rejects relative or empty values, so a setting of
                            // "" or "labels/api" goes to the else branch.
                            if (Uri.TryCreate(WebAdressCTLabel, UriKind.Absolute, out Uri requestUri))
                            {
                                var httpClient = new HttpClient();
                                httpClient.BaseAddress = requestUri;
                                var responsePrinters = httpClient.GetAsync($"api/LabelPrint/GetLicensedPrinters").Result;
                                // The body must be a flat JSON object of string keys and string
                                // values. The .Result calls block this request thread until the
                                // response and its body have arrived.
                                var strReadPrinterCT = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responsePrinters.Content.ReadAsStringAsync().Result);

                                // The prompt is added first, so if the remote list also contains
                                // key "0", the later Add throws a duplicate-key ArgumentException.
                                // That exception is caught below, and the entries added so far are
                                // kept.
                                dataPrinter.Add("0", Translator.Translate("Select Printer name"));

                                foreach (KeyValuePair<string, string> item in strReadPrinterCT)
                                    dataPrinter.Add(item.Key, item.Value);
                            }
                            else
                                dataPrinter.Add("0", Translator.Translate("Incurrent Web adress"));
                        }
                    }
                    else
                        dataPrinter.Add("0", Translator.Translate("Not available"));
                }
            }
            catch (Exception e)
            { Log.Error(@"SettingsForms || method || loadAllDataPrinterName - " + e.Message); }

            // The status is 200 in every case, including after a logged exception.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<Dictionary<string, string>>(dataPrinter, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Splits the lines of the first child of p1 into batch-managed and serial-managed items
        /// and prints each group with its own document type and template. The response is 204,
        /// returned before the background task has done any work.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/BatchSerialInfo")]
        public HttpResponseMessage PrintBatchSerialInfo(BusinessItem p1, int absEntry, string printerName = "", int numberOfCopies = 1, string printingTemplateBatch = "", string printingTemplateSerial = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            Task.Run(

            () =>
             {
                 try
                 {

                     var conn = this.Request.GetWMSConnection(logHeader: true);

                     // If p1 is null or has no children, this throws inside the task, and the
                     // exception is only logged.
                     var serialProperties = p1.Childs.FirstOrDefault().Properties;
                     // ManageType values "BN" and "B" count as batch and "SN" and "S" count as
                     // serial. Items with any other value belong to neither set and are not
                     // printed. Both sets are lazy queries, evaluated when the helper calls Any
                     // and ToList.
                     var batchItems = serialProperties.Where(k => k.GetValue<string>("ManageType").EqualsICIC("BN") || k.GetValue<string>("ManageType").EqualsICIC("B"));
                     var serialItems = serialProperties.Where(k => k.GetValue<string>("ManageType").EqualsICIC("SN") || k.GetValue<string>("ManageType").EqualsICIC("S"));

                     // The same connection and copy count serve both groups. The helper's template
                     // parameter is named PrintingTemplateSerial but receives the batch template
                     // on this call.
                     PrintBatchsOrSerials(absEntry: -1, printerName: printerName, numberOfCopies: numberOfCopies, documentType: "BatchSerialInfoSAP", PrintingTemplateSerial: printingTemplateBatch, conn: conn, serialItems: batchItems);
                     PrintBatchsOrSerials(absEntry: -1, printerName: printerName, numberOfCopies: numberOfCopies, documentType: "SerialInfoSAP", PrintingTemplateSerial: printingTemplateSerial, conn: conn, serialItems: serialItems);
                 }
                 catch (Exception e)
                 {
                     Log.Error(@"Printer || BatchSerialInfoSAP || " + e.Message);
                 }
             });

            return response;
        }

        /// <summary>
        /// Prints one label per sub-line of every item, and does nothing when the template is null
        /// or empty or there are no items. A single Printer is reused, and its template and raw
        /// values are set again before each print. Example: two items with 3 and 1 sub-lines and
        /// numberOfCopies 2 give four PrintAfterAddDoc calls, each asking for 2 copies.
        /// </summary>
        private static void PrintBatchsOrSerials(int absEntry, string printerName, int numberOfCopies, string documentType, string PrintingTemplateSerial, WMSConnection conn, IEnumerable<SubBusinessItemContainer> serialItems)
        {
            if (!string.IsNullOrEmpty(PrintingTemplateSerial) && serialItems.Any())
            {
                var printer = new CylaLia.WebAPI.Model.Printer.Printer(documentType: documentType, conn: conn, printerName: printerName);
                serialItems.ToList().ForEach(item =>
                {
                    // Items whose SubLines is null are skipped by the null-conditional call.
                    item.SubLines?.ForEach(subLine =>
                    {
                        // A new collection is built for each sub-line so that values from the
                        // previous sub-line are not carried over. Sub-line properties are added
                        // first, followed by the parent item's properties.
                        BusinessProperties properties = new BusinessProperties();
                        properties.AddRange(subLine.Properties);
                        properties.AddRange(item.Properties);

                        printer.SetTemplate(PrintingTemplateSerial);
                        printer.SetRawValues(properties);
                        // Unlike the single-label endpoints below, this passes
                        // dontConsiderSettings as true.
                        printer.PrintAfterAddDoc(docEntry: absEntry, numberOfCopies: numberOfCopies, dontConsiderSettings: true );
                    }
                    );

                });
            }

        }


        /// <summary>
        /// Prints one batch label from the first property container of the first child of p1, using
        /// the document type also used for batch lines in PrintBatchSerialInfo.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/BatchInfo")]
        public HttpResponseMessage PrintBatchInfo(BusinessItem p1, int absEntry, string printerName = "", int numberOfCopies = 1, string printingTemplate = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            Task.Run(
            () =>
             {
                 try
                 {
                     var conn = this.Request.GetWMSConnection(logHeader: true);
                     // Each ?. turns a missing level (null p1, no children, no containers) into
                     // null rawValues instead of an exception at this point.
                     var properties = p1?.Childs?.FirstOrDefault()?.Properties?.FirstOrDefault()?.Properties;
                     var printer = new CylaLia.WebAPI.Model.Printer.Printer(documentType: "BatchSerialInfoSAP", conn: conn, printerName: printerName, rawValues: properties);
                     printer.SetTemplate(printingTemplate);
                     printer.PrintAfterAddDoc(docEntry: absEntry, numberOfCopies: numberOfCopies, dontConsiderSettings: false);
                 }
                 catch (Exception e)
                 {
                     Log.Error(@"Printer || BatchSerialInfoSAP || " + e.Message);
                 }
             });

            return response;
        }

        /// <summary>
        /// Follows the same flow as PrintBatchInfo, but with the "SerialInfoSAP" document type.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/SerialInfo")]
        public HttpResponseMessage PrintSerialInfo(BusinessItem p1, int absEntry, string printerName = "", int numberOfCopies = 1, string printingTemplate = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            Task.Run(
            () =>
            {
                try
                {
                    var conn = this.Request.GetWMSConnection(logHeader: true);
                    var properties = p1?.Childs?.FirstOrDefault()?.Properties?.FirstOrDefault()?.Properties;
                    var printer = new CylaLia.WebAPI.Model.Printer.Printer(documentType: "SerialInfoSAP", conn: conn, printerName: printerName, rawValues: properties);
                    printer.SetTemplate(printingTemplate);
                    printer.PrintAfterAddDoc(docEntry: absEntry, numberOfCopies: numberOfCopies, dontConsiderSettings: false);
                }
                catch (Exception e)
                {
                    Log.Error(@"Printer || SerialInfoSAP || " + e.Message);
                }
            });

            return response;
        }

        /// <summary>
        /// Needs no request body. The Printer gets its data only from the "PickAndPack" document
        /// type and absEntry, and no template is set.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/PrintPickAndPack")]
        public HttpResponseMessage PrintPickAndPack(int absEntry, string printerName = "", int numberOfCopies = 1, string printingTemplate = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            Task.Run(
            () =>
            {
                try
                {
                    var conn = this.Request.GetWMSConnection(logHeader: true);
                    var printer = new CylaLia.WebAPI.Model.Printer.Printer(documentType: "PickAndPack", conn: conn, printerName: printerName);
                    printer.PrintAfterAddDoc(docEntry: absEntry, numberOfCopies: numberOfCopies, dontConsiderSettings: false);
                }
                catch (Exception e)
                {
                    Log.Error(@"Printer || PickAndPack || " + e.Message);
                }
            });

            return response;
        }

        /// <summary>
        /// Prints item details for itemCode. The document entry is passed as 0, and the item is
        /// identified through itemInfoCode.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/ItemInfoDetails")]
        public HttpResponseMessage PrintItemInfoDetails(BusinessItem p1, string itemCode, string printerName = "", int numberOfCopies = 1, string printingTemplate = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            Task.Run(
            () =>
            {
                try
                {
                    var conn = this.Request.GetWMSConnection(logHeader: true);
                    var properties = p1?.Childs?.FirstOrDefault()?.Properties?.FirstOrDefault()?.Properties;
                    var printer = new CylaLia.WebAPI.Model.Printer.Printer("ItemInfoDetails", conn: conn, printerName: printerName, rawValues: properties);
                    printer.SetTemplate(printingTemplate);
                    printer.PrintAfterAddDoc(0, itemInfoCode: itemCode, numberOfCopies: numberOfCopies, dontConsiderSettings: false);
                }
                catch (Exception e)
                {
                    Log.Error(@"Printer || ItemInfoDetails || " + e.Message);
                }
            });

            return response;
        }

        /// <summary>
        /// Prints a storage-unit label for an SSCC. The document entry comes from
        /// SerializationDocument.Manager.GetStorageUnitOutDocEntry. This path uses the controller's
        /// Connection property instead of a per-request GetWMSConnection, and it always prints one
        /// copy.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/PrintSULabelSerializationInputDoc")]
        public HttpResponseMessage PrintSULabelSerializationInputDoc(string sscc, string printerName = "")
        {
            Task.Run(
            () =>
            {
                var printer = new Printer("SerializationDocStorageUnit", Connection, printerName);
                printer.PrintAfterAddDoc(CylaLia.Base.Serialization.SerializationDocument.Manager.GetStorageUnitOutDocEntry(Connection, sscc), itemInfoCode: "", numberOfCopies: 1, dontConsiderSettings: true);

            });
            // The 204 response is built here and does not wait for the background print.
            return new HttpResponseMessage() { StatusCode = HttpStatusCode.NoContent };
        }

        /// <summary>
        /// Looks up the storage unit's DocEntry by code and prints it with the StorageUnit document
        /// type, with considerPrinterSettings set to true.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/StorageUnitInfo")]
        public HttpResponseMessage PrintStorageUnitInfo(string code, string printerName = "", int numberOfCopies = 1, string printingTemplate = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);

            Task.Run(
            () =>
            {
                try
                {
                    var conn = this.Request.GetWMSConnection(logHeader: true);
                    var printer = new CylaLia.WebAPI.Model.Printer.Printer(Model.Printer.DocumentType.StorageUnit, conn: conn, printerName: printerName, considerPrinterSettings: true);
                    // A row matches when either U_Code or Code equals the argument. Single quotes
                    // are doubled before formatting, so O'Brien becomes 'O''Brien' inside the SQL
                    // literal.
                    var docEntry = Connection.ExecuteScalar<int>(string.Format(@" SELECT ""DocEntry"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{0}' OR ""Code"" = '{0}' ", code?.Replace("'", "''")));
                    printer.PrintAfterAddDoc(docEntry: docEntry, numberOfCopies: numberOfCopies, dontConsiderSettings: false);
                }
                catch (Exception e)
                {
                    Log.Error(@"Printer || StorageUnitInfo || " + e.Message);
                }
            });


            return response;
        }

        /// <summary>
        /// Only the first BusinessItem is used. When values is null or its list is empty, no task
        /// starts and the response is still 204.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route(@"api/Printer/PrintRequest")]
        public HttpResponseMessage PrintRequest(BusinessItemPlaceholder values)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            if (values != null && values.BusinessItems.Count > 0)
                Task.Run(
                () =>
                {
                    try
                    {
                        var conn = this.Request.GetWMSConnection(logHeader: true);
                        BusinessItem value = values.BusinessItems[0];
                        string documentType = value.Header.GetValue<string>("documentType");
                        // The "printerName" header value is preferred; when it is missing or
                        // empty, the value of "printer" is used.
                        string printerName = !string.IsNullOrEmpty(value.Header.GetValue<string>("printerName")) ? value.Header.GetValue<string>("printerName") : value.Header.GetValue<string>("printer");
                        bool dontConsiderPrinterSettings = true;
                        // The flag defaults to true. When a "printAlways" header exists, its value
                        // replaces the default and the entry is removed, so it is not passed on in
                        // the business item given to PrintAfterAddDoc. Exists compares names
                        // case-sensitively, while FindIndex ignores case.
                        if (value.Header.Exists(v => v.Name.Equals("printAlways")))
                        {
                            dontConsiderPrinterSettings = value.Header.GetValue<bool>("printAlways");
                            value.Header.RemoveAt(value.Header.FindIndex(k => k.Name.Equals("printAlways", StringComparison.InvariantCultureIgnoreCase)));
                        }
                        // The printAlways-derived flag is passed as considerPrinterSettings, and
                        // the whole business item is handed on so the Printer can read its other
                        // header values.
                        CylaLia.WebAPI.Model.Printer.Printer printer = new CylaLia.WebAPI.Model.Printer.Printer(documentType: documentType, conn: conn, printerName: printerName, considerPrinterSettings: dontConsiderPrinterSettings);
                        printer.PrintAfterAddDoc(businessItem: value, conn: conn, documentType: documentType, printerName: printerName);
                    }
                    catch (Exception e)
                    {
                        Log.Error(@"Printer || PrintRequest || " + e.Message);
                    }
                });
            return response;
        }

        /// <summary>
        /// Builds a printing-options workflow synchronously and returns it. The header field named
        /// by codeValueFromHeader (matched case-insensitively) is copied into the new item, or -1
        /// when it is absent.
        /// </summary>
        [HttpPut]
        [Route(@"api/Printer/OpenPrintingOptions")]
        public HttpResponseMessage OpenPrintingOptions(BusinessItem value, string codeName, string codeValueFromHeader, string url, string documentType = "")
        {
            string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(WorkFlowType.Starter, WorkflowSurface.Generic), @"Printing\PrintingOptions.xml");
            string businessObjectPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Printing\BOPrintingOptions.xml");
            BusinessObject businessObject = GetBusinessObject(businessObjectPath);
            BusinessItem bi = new BusinessItem(businessObject);
            var conn = this.Request.GetWMSConnection(logHeader: true);
            // This Printer is used only to list templates for documentType, so no printer name is
            // given.
            var printers = new CylaLia.WebAPI.Model.Printer.Printer(documentType: documentType, conn: conn);
            var templates = printers.GetTemplates();

            bi["TransactionWMS"] = TransactionWMS.ReceiptPO;
            bi["NoOfCopies"] = 1;
            bi[codeValueFromHeader] = (value.Header.Exists(k => k.Name.EqualsICIC(codeValueFromHeader)) ? value[codeValueFromHeader] : -1);
            // Exactly one template is preselected through its FldValue; zero templates or several
            // templates give "None".
            if (templates.Count == 1)
                bi["PrintingTemplate"] = templates.FirstOrDefault().Header["FldValue"];
            else
                bi["PrintingTemplate"] = "None";
            bi["DocumentType"] = documentType;
            // Every header field of the incoming item is copied into a single "ItemData" child, so
            // the workflow object carries the source data.
            SubBusinessItem itemSub = new SubBusinessItem();
            itemSub.Id = "ItemData";
            SubBusinessItemContainer cnSub = new SubBusinessItemContainer();
            foreach (var item in value.Header)
            {
                cnSub[item.Name] = item.Value;
            }
            itemSub.Properties.Add(cnSub);
            bi.Childs.Add(itemSub);

            Workflow workflow = GetWorkflow(workflowPath, bi);
            // The "content" parameter sends Workflow.Object as the body p1. Each "uri" parameter
            // maps a header or settings path to a query parameter whose name matches the print
            // endpoints above (numberOfCopies, printerName, printingTemplate). codeName lets the
            // caller choose the query name for the code value, for example absEntry.
            var parameters = new List<ActionParameter>();
            var p1 = new ActionParameter();
            p1.Name = @"p1";
            p1.Type = "content";
            p1.Value = "Workflow.Object";
            parameters.Add(p1);

            var docEntry = new ActionParameter();
            docEntry.Name = codeName;
            docEntry.Type = "uri";
            docEntry.Value = "Header." + codeValueFromHeader;
            parameters.Add(docEntry);

            // This variable holds the numberOfCopies parameter, bound to Header.NoOfCopies, which
            // is set to 1 above.
            var printerName = new ActionParameter();
            printerName.Name = "numberOfCopies";
            printerName.Type = "uri";
            printerName.Value = "Header.NoOfCopies";
            parameters.Add(printerName);

            var printerName2 = new ActionParameter();
            printerName2.Name = "printerName";
            printerName2.Type = "uri";
            printerName2.Value = "Settings.PrinterName";
            parameters.Add(printerName2);

            var printingTemplate = new ActionParameter();
            printingTemplate.Name = "printingTemplate";
            printingTemplate.Type = "uri";
            printingTemplate.Value = "Header.PrintingTemplate";
            parameters.Add(printingTemplate);

            // The editor receives the workflow, the target url and the parameter list, and Edit
            // runs before the workflow is turned into the HTTP response.
            CylaLia.Base.WorkflowStepSettings.Tools.Transaction.PrintingOptions.PrintingOptionsWorkflowEditor workflowEditor = new Base.WorkflowStepSettings.Tools.Transaction.PrintingOptions.PrintingOptionsWorkflowEditor(workflow, url, parameters);
            workflowEditor.Edit();
            return workflow.GetWorkflowResponse();
        }

        /// <summary>
        /// Combined batch-and-serial variant, served on the OpenPrintingOptionsBoth route. The
        /// incoming item is first replaced by the one returned from the IoC-registered BO cache
        /// service, and all later reads use that returned item.
        /// </summary>
        [HttpPut]
        [Route(@"api/Printer/OpenPrintingOptionsBoth")]
        public HttpResponseMessage OpenPrintingOptionsMix(BusinessItem value, string codeName, string codeValueFromHeader, string url, string documentType = "")
        {
            var boservice = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            value = boservice.GetCachedBO(value);
            string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(WorkFlowType.Starter, WorkflowSurface.Generic), @"Printing\PrintingOptionsBoth.xml");
            string businessObjectPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Printing\BOPrintingOptionsBoth.xml");
            BusinessObject businessObject = GetBusinessObject(businessObjectPath);
            BusinessItem bi = new BusinessItem(businessObject);
            var conn = this.Request.GetWMSConnection(logHeader: true);
            // Templates are listed separately for each label kind, so each kind gets its own
            // default.
            var printers = new CylaLia.WebAPI.Model.Printer.Printer(documentType: "CT_WMS_BATCHSERIALINFOSAP", conn: conn);
            var templatesBatch = printers.GetTemplates();
            printers = new CylaLia.WebAPI.Model.Printer.Printer(documentType: "CT_WMS_SERIALINFOSAP", conn: conn);
            var templatesSerial = printers.GetTemplates();
            bi["TransactionWMS"] = TransactionWMS.ReceiptPO;
            bi["NoOfCopies"] = 1;
            bi[codeValueFromHeader] = (value.Header.Exists(k => k.Name.EqualsICIC(codeValueFromHeader)) ? value[codeValueFromHeader] : -1);
            // The one-template-or-"None" rule is applied to batch and serial templates separately.
            if (templatesBatch.Count == 1)
                bi["PrintingTemplateBatch"] = templatesBatch.FirstOrDefault().Header["FldValue"];
            else
                bi["PrintingTemplateBatch"] = "None";

            if (templatesSerial.Count == 1)
                bi["PrintingTemplateSerial"] = templatesSerial.FirstOrDefault().Header["FldValue"];
            else
                bi["PrintingTemplateSerial"] = "None";
            // The first child is attached unchanged, so the workflow object carries the lines that
            // PrintBatchSerialInfo later splits by ManageType.
            bi.Childs.Add(value.Childs[0]);


            Workflow workflow = GetWorkflow(workflowPath, bi);
            var parameters = new List<ActionParameter>();
            var p1 = new ActionParameter();
            p1.Name = @"p1";
            p1.Type = "content";
            p1.Value = "Workflow.Object";
            parameters.Add(p1);
            var docEntry = new ActionParameter();
            docEntry.Name = codeName;
            docEntry.Type = "uri";
            docEntry.Value = "Header." + codeValueFromHeader;
            parameters.Add(docEntry);

            var printerName = new ActionParameter();
            printerName.Name = "numberOfCopies";
            printerName.Type = "uri";
            printerName.Value = "Header.NoOfCopies";
            parameters.Add(printerName);

            var printerName2 = new ActionParameter();
            printerName2.Name = "printerName";
            printerName2.Type = "uri";
            printerName2.Value = "Settings.PrinterName";
            parameters.Add(printerName2);

            // These names match the printingTemplateSerial and printingTemplateBatch query
            // parameters of PrintBatchSerialInfo.
            var printingTemplateSerial = new ActionParameter();
            printingTemplateSerial.Name = "printingTemplateSerial";
            printingTemplateSerial.Type = "uri";
            printingTemplateSerial.Value = "Header.PrintingTemplateSerial";
            parameters.Add(printingTemplateSerial);
            var printingTemplateBatch = new ActionParameter();
            printingTemplateBatch.Name = "printingTemplateBatch";
            printingTemplateBatch.Type = "uri";
            printingTemplateBatch.Value = "Header.PrintingTemplateBatch";
            parameters.Add(printingTemplateBatch);

            CylaLia.Base.WorkflowStepSettings.Tools.Transaction.PrintingOptions.PrintingOptionsWorkflowEditor workflowEditor = new Base.WorkflowStepSettings.Tools.Transaction.PrintingOptions.PrintingOptionsWorkflowEditor(workflow, url, parameters);
            workflowEditor.Edit();
            return workflow.GetWorkflowResponse();
        }

        /// <summary>
        /// Returns the templates for a document type as a JSON array, answering both GET and PUT.
        /// </summary>
        [HttpGet][HttpPut]
        [Route(@"api/Printer/GetPrintingTemplates", Name = "GetPrintingTemplates")]
        public System.Web.Http.IHttpActionResult GetPrintingTemplates(BusinessItem value, string docType="")
        {
            // A non-empty docType query argument takes precedence over the body's DocumentType
            // field. The value is dynamic because the field's type is known only at run time, so
            // the Printer constructor overload is bound at run time.
            dynamic docTypeVal = string.IsNullOrEmpty(docType)  ? value["DocumentType"] : docType;
            var conn = this.Request.GetWMSConnection(logHeader: true);
            CylaLia.WebAPI.Model.Printer.Printer printers = new Printer(docTypeVal, conn, "");
            var templates = printers.GetTemplates();
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // All templates go out in a single page; the pagination header is built from the
            // template count, so with 3 templates all 3 are in the body.
            var links = ResponseTools.GetPaginationHeaderString(this.Request, "GetPrintingTemplates", 0, templates.Count, 1, templates.Count);
            response.AddPaginationHeader(links);
            response.Content = new ObjectContent<SimpleBusinessItem[]>(templates.ToArray(), new JsonMediaTypeFormatter());
            return this.ResponseMessage(response);
        }
    }
}
