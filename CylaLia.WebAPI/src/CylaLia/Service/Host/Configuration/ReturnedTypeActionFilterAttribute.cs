/*
 * Post-processes a Web API response after the action runs, adjusting the payload before it is
 * serialized. A 204 response loses its content. Workflow payloads get an uppercased Uid,
 * translation into the user's language, customization and UI flags read from custom configuration
 * and the query string. Business-item payloads, whether an array or list of SimpleBusinessItem or
 * a single BusinessItem, get a default Highlighted flag, and a single item also gets numbered
 * child lines and a clamped stock quantity.
 */
#region Using
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools.Workflows;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
#endregion

namespace CylaLia.Service.Host.Configuration
{
    public class ReturnedTypeActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);
            if (actionExecutedContext.Response != null)
            {
                if (actionExecutedContext.Response.StatusCode == HttpStatusCode.NoContent)
                {
                    // With Content set to null, both casts below yield null, so a 204 response
                    // skips all the later processing.
                    actionExecutedContext.Response.Content = null;
                }

                ObjectContent<Workflow> workflowObject = actionExecutedContext.Response.Content as ObjectContent<Workflow>;

                if (workflowObject != null)
                {
                    ICustomConfigReaderDB customconfigreader = CustomConfigurationManager.GetReader(actionExecutedContext.Request.GetWMSConnection(true));

                    // The header is added only when absent, so a value the action already set is
                    // not duplicated.
                    if (!actionExecutedContext.Response.Headers.Contains("WMSContentType")) actionExecutedContext.Response.Headers.Add("WMSContentType", "Workflow");

                    Workflow workflow = ((ObjectContent)workflowObject).Value as Workflow;
                    // The Uid is uppercased with a null-safe call and copied into the data
                    // binding, so both carry the same ID.
                    workflow.Uid = workflow.Uid?.ToUpperInvariant();
                    workflow.DataBinding.Object.WorkflowID = workflow.Uid;
                    var conn = actionExecutedContext.Request.GetWMSConnection(true);
                    string lang = CylaLia.Configuration.WMSConfigurationHelper.Manager.GetUserLanguager(conn.ServerName, conn.DatabaseName, conn.WMSUserName);

                    var translator = TranslatorFactory.GetTranslator(lang);
                    // Translation runs first, and customization is then loaded onto the translated
                    // workflow.
                    WorkflowTranslator.TranslateWorkflow(workflow, translator);

                    WorkflowTools wt = new WorkflowTools();
                    wt.LoadCustomization(workflow);

                    // This flag is always overwritten and is the inverse of the SUHideContinueSU
                    // setting.
                    workflow.DataBinding.Object["ShowContinueSU"] = !customconfigreader.ReadBoolValue("SUHideContinueSU");

                    IEnumerable<KeyValuePair<string, string>> queryNVP = actionExecutedContext.Request.GetQueryNameValuePairs();

                    // ShowSUOptions is set only when the action did not supply it, so a value from
                    // the action wins.
                    if (!workflow.DataBinding.Object.Header.Exists(prp => prp.Name.Equals("ShowSUOptions", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        workflow.DataBinding.Object["ShowSUOptions"] = !customconfigreader.ReadBoolValue("HideSUOptions");
                    }
                    // ShowPrintButton works the other way round. It is written only when the
                    // header already has it, with configuration replacing the action's value, and
                    // it is never added.
                    if (workflow.DataBinding.Object.Header.Exists(prp => prp.Name.Equals("ShowPrintButton", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        workflow.DataBinding.Object["ShowPrintButton"] = customconfigreader.ReadBoolValue("CommonShowPrintngButtons");
                    }
                    // ShowScaleButton comes only from the query string, matched
                    // case-insensitively. For example, "?showscalebutton=True" gives true, while
                    // "?ShowScaleButton=yes" fails TryParse and gives false.
                    if(queryNVP.Count(kvp => kvp.Key.Equals("ShowScaleButton",StringComparison.InvariantCultureIgnoreCase))>0)
                    { 
                    bool scaleButton = false;
                    bool.TryParse(queryNVP.FirstOrDefault(kvp => kvp.Key.Equals("ShowScaleButton",StringComparison.InvariantCultureIgnoreCase)).Value, out scaleButton);
                                            workflow.DataBinding.Object["ShowScaleButton"] = scaleButton;
                    }
                    


                    workflow.DataBinding.Object["WorkflowID"] = workflow.Uid;

                }

                ObjectContent responseObject = actionExecutedContext.Response.Content as ObjectContent;
                if (responseObject != null)
                {
                    if (responseObject.Value is SimpleBusinessItem[])
                    {
                        SimpleBusinessItem[] rows = responseObject.Value as SimpleBusinessItem[];
                        foreach (var row in rows)
                        {
                            // Each row lacking a Highlighted property, by a case-insensitive name
                            // match, gets one defaulting to false.
                            if (row.Header.Count(prp => prp.Name.Equals("Highlighted", StringComparison.InvariantCultureIgnoreCase)) == 0)
                            {
                                row.Header.Add(new BusinessProperty() { DataType = PropertyDataType.pdtBool, Name = "Highlighted", Value = "false" });
                            }
                        }
                    }
                    else if (responseObject.Value is BusinessItem)
                    {
                        BusinessItem bi = responseObject.Value as BusinessItem;

                        if (bi.Header.Exists(prp => prp.Name.Equals("StockQuantity", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // A negative stock quantity is reset to 0, unless the item's Type is
                            // "None". In that case it is reset only when the connection blocks
                            // negative inventory. For example, -3 with Type "Batch" becomes 0, and
                            // -3 with Type "None" stays -3 when nothing is blocked. The comparison
                            // is made through dynamic because the header value is untyped.
                            if ((dynamic)bi.Header["StockQuantity"] < 0 && (!(bi.Header.Exists(k => k.Name.EqualsICIC("Type")) && bi.Header.GetValue<string>("Type").EqualsICIC("None")) || actionExecutedContext.Request.GetWMSConnection(true).IsBlockNegativeInventoryBy()))
                                bi.Header["StockQuantity"] = 0;
                        }

                        if (bi.Childs != null && bi.Childs.Count > 0)
                        {
                            // Only groups that contain lines are visited.
                            IEnumerable<SubBusinessItem> groups = bi.Childs.Where(c => c.Properties.Count > 0);
                            foreach (SubBusinessItem group in groups)
                            {
                                // Numbering restarts at 0 for each group. The counter advances for
                                // every line, even one that already has WMSLineNum, so three lines
                                // with none set get 0, 1 and 2.
                                int wmsLineNum = 0;
                                group.Properties.ForEach((SubBusinessItemContainer line) =>
                                {
                                    if (line.Properties.Count(pr => pr.Name.Equals("Highlighted", StringComparison.InvariantCultureIgnoreCase)) == 0)
                                    {
                                        line.Properties.Add(new BusinessProperty() { DataType = PropertyDataType.pdtBool, Name = "Highlighted", Value = false });
                                    }
                                    if (line.Properties.Count(pr => pr.Name.Equals("WMSLineNum", StringComparison.InvariantCultureIgnoreCase)) == 0)
                                    {
                                        line.Properties.Add(new BusinessProperty() { DataType = PropertyDataType.pdtLong, Name = "WMSLineNum", Value = wmsLineNum });
                                    }

                                    wmsLineNum++;
                                });
                            }
                        }
                    }
                    else if (responseObject.Value is List<SimpleBusinessItem>)
                    {
                        List<SimpleBusinessItem> rows = responseObject.Value as List<SimpleBusinessItem>;
                        // The list form gets the same default Highlighted flag as the array form.
                        rows.ForEach((SimpleBusinessItem row) =>
                        {
                            if (row.Header.Count(pr => pr.Name.Equals("Highlighted", StringComparison.InvariantCultureIgnoreCase)) == 0)
                            {
                                row.Header.Add(new BusinessProperty() { DataType = PropertyDataType.pdtBool, Name = "Highlighted", Value = false });
                            }
                        });
                    }
                }
            }
        }
    }
}
