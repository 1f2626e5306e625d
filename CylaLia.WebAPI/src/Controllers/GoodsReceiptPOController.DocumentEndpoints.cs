/*
 * Serves the Goods Receipt PO HTTP endpoints: creating an SU, validating a receipt, printing
 * labels and expanding GS1 data into receipt lines. Validate closes any existing draft before the
 * validation run and always reopens the document SU afterwards. Printer first lets ManageWaits
 * short-circuit the request while delayDictionary holds wait counters. It then prints each success
 * line through a registered print strategy or through the label helpers below. When an SU record
 * is found for a line's SU code, its own document label is printed; otherwise the label is built
 * from BarcodeTools templates named in the custom configuration.
 */
using CylaLia.Base;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Results;
using System.Web.SessionState;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns 400 for a missing body; otherwise it passes the item to
        /// LicensePlateManager.CreateSU and returns whatever that produces.
        /// </summary>
        [Route("Document/GoodsReceiptPO/CreateSU")]
        [HttpPost]
        [BasicAuthenticationCustom()]
        public IHttpActionResult CreateSu(BusinessItem businessItem)
        {
            CylaLia.Connection.WMSConnection conn = Connection;
            if (businessItem == null)
                return new BadRequestResult();

            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.CreateSU(conn, businessItem);
            return Ok(su);
        }
        [Route("Document/GoodsReceiptPO/Validate")]
        [HttpPost]
        [BasicAuthenticationCustom()]
        public IHttpActionResult Validate(BusinessItem businessItem)
        {
            CylaLia.Connection.WMSConnection conn = Connection;
            if (businessItem == null)
                return new BadRequestResult();

            // The manager is created before the try block so that the finally block can reopen the
            // document SU whether validation succeeds or throws.
            Tools.DocumentsTools.GoodsReceiptPO.Manager manager = new Tools.DocumentsTools.GoodsReceiptPO.Manager(conn, businessItem, Request);

            CloseDraftIfExists(businessItem);
            try
            {
                // TargetSum is only recomputed when plates are present, so with no plates any
                // incoming TargetSum value is kept. Each U_TargetSum row contributes U_Quantity
                // times the number of plates with the same SU code. Example: rows (A, 5) and (B,
                // 2) with plates A, A, B give 5*2 + 2*1 = 12.
                if (businessItem.LicensePlates.Count > 0)
                {
                    businessItem.Main["TargetSum"] = businessItem.Main.SubBusinessItemContainers("U_TargetSum").Sum(i => ((double)i["U_Quantity"]) * businessItem.LicensePlates.Where(s => ((string)s["SUCode"]) == ((string)i["U_SUCode"])).Count());
                }

                // The validation manager works on the item, and the item it returns replaces the
                // request copy. CheckErrorsThrow turns any collected errors into an exception,
                // which is caught below and returned as 409 Conflict with the message.
                Tools.DocumentsTools.GoodsReceiptPO.ValidationManager poManager = new Tools.DocumentsTools.GoodsReceiptPO.ValidationManager(businessItem, conn, Request);

                businessItem = poManager.GetBusinessItem();
                businessItem.CheckForErrorsThrow();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return Content(HttpStatusCode.Conflict, new OperationResultModel() { Exception = ex.Message });
            }
            finally
            {
                // Runs after both the success and the failure path, including after the Conflict
                // result has been built.
                manager.OpenDocumentSU();
            }
            return Ok(businessItem);

        }
        [Route("Document/GoodsReceiptPO/Print")]
        [HttpPost]
        [BasicAuthenticationCustom()]
        public IHttpActionResult Printer(BusinessItem item, string printerName)
        {

            // The per-request lock and the wait handling only apply while delayDictionary has
            // entries. A non-null result from ManageWaits ends the request without printing
            // anything.
            if (delayDictionary.Count > 0)
            {
                lock (LockObject(Request))
                {
                    IHttpActionResult ret = ManageWaits(item);
                    if (ret != null)
                        return ret;
                }
            }

            // The branch taken here depends on CheckErrors. In this branch, SU containers are also
            // saved and printed after the success lines.
            if (item.CheckErrors())
            {
                var instance = GenericFlowManager<IPrintGoodsFlow>.Instance;
                foreach (var success in item.SubBusinessItemContainers("WMSSuccesses"))
                {
                    int wmsLineNum = int.Parse(success["WMSLineNum"].ToString());
                    IPrintGoodsStrategy goodsStrategy;


                    // When a flow strategy is registered, it receives only the first success line
                    // and the loop stops, so the strategy is responsible for all labels.
                    instance.GetBaseOrDefaultFlowStrategy("", out goodsStrategy);
                    if (goodsStrategy != null)
                    {
                        goodsStrategy.PrintGoodsLabels(success, printerName);
                        break;
                    }
                    else
                    {
                        // The item line is matched on WMSLineNum plus either the same ItemCode or
                        // a PrintedSU flag set to false. If no line matches, itm is null and the
                        // access below throws into the empty catch. The empty catch, like any
                        // failed SU lookup, falls through to the plain item label.
                        var itm = item.SubBusinessItemContainers("WMSItemList").FirstOrDefault(k => k["WMSLineNum"] == success["WMSLineNum"] && (k["ItemCode"] == success["ItemCode"] || k.Properties.ContainsKey("PrintedSU") && (bool)k["PrintedSU"] == false));

                        try
                        {
                            if (itm.Properties.ContainsKey("SUCode"))
                            {
                                if (!string.IsNullOrEmpty((string)itm["SUCode"]))
                                {
                                    // Looks up the SU record whose U_Code equals the line's SU
                                    // code; its DocEntry selects the document-based label.
                                    BusinessItem suItem = Connection.GetObjectsBy("SU", new CylaLia.Base.RuleManagers.Groups.RuleGroupManager(new CylaLia.Base.RuleManagers.Rules.RuleEqual("U_Code", itm["SUCode"])));
                                    if (suItem.Main.Exists == ExistsEnum.EXISTS)
                                    {
                                        PrinterItemLabel(printerName, success, (int)suItem.Main["DocEntry"]);
                                        continue;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        PrinterItemLabel(printerName, success);
                        continue;
                    }
                }
                // Each SU container is saved as a license plate without a document and then
                // printed. A failure on one SU is logged and the loop moves on to the next.
                foreach (var suSU in item.SubBusinessItemContainers("SU"))
                {
                    BusinessItem baseSU = new BusinessItem(suSU);
                    try
                    {
                        CylaLia.Connection.WMSConnection conn = Connection;
                        CylaLia.Base.SU.SUManager tools = new CylaLia.Base.SU.SUManager(Request.GetWMSConnection(true));

                        var suList = new List<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>();
                        suList.Add(baseSU);

                        // Unless the configuration asks to keep it, the SU is saved with an empty
                        // CardCode.
                        if (!this.CustomConfiguration.ReadBoolValue("SUCopyCardCodeEveryTimeNewGRPOIsAdded"))
                            baseSU["CardCode"] = "";

                        CylaLia.WebAPI.LicensePlates.LicensePlateManager.SaveLplWithoutDocument(conn, suList, "CR"); //tworzony jest tutaj SU

                        // Marks the SU as stored before PrintSU receives it.
                        baseSU["InDB"] = true;
                        PrintSU(baseSU, printerName);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Printer Messsage log || PrinterItemLabel - {ex.Message}");
                    }
                }
            }
            else
            {
                foreach (var success in item.SubBusinessItemContainers("WMSSuccesses"))
                {

                    int wmsLineNum = int.Parse(success["WMSLineNum"].ToString());

                    var instance = GenericFlowManager<IPrintGoodsFlow>.Instance;
                    IPrintGoodsStrategy goodsStrategy;
                    instance.GetBaseOrDefaultFlowStrategy("", out goodsStrategy);
                    if (goodsStrategy != null)
                    {
                        goodsStrategy.PrintGoodsLabels(success, printerName);
                        break;
                    }
                    else
                    {
                        // Defaults to printing item labels when the print_labels setting cannot be
                        // read.
                        bool print_labels = true;
                        try
                        {
                            print_labels = CustomConfiguration.ReadBoolValue("print_labels");
                        }
                        catch
                        {
                        }
                        if (print_labels == true)
                        {
                            // Unlike the other branch, only a line with the same WMSLineNum and
                            // ItemCode matches here.
                            var itm = item.SubBusinessItemContainers("WMSItemList").FirstOrDefault(k => k["WMSLineNum"] == success["WMSLineNum"] && k["ItemCode"] == success["ItemCode"]);

                            try
                            {
                                if (itm.Properties.ContainsKey("SUCode"))
                                {
                                    if (!string.IsNullOrEmpty((string)itm["SUCode"]))
                                    {
                                        BusinessItem suItem = Connection.GetObjectsBy("SU", new CylaLia.Base.RuleManagers.Groups.RuleGroupManager(new CylaLia.Base.RuleManagers.Rules.RuleEqual("U_Code", itm["SUCode"])));
                                        if (suItem.Main.Exists == ExistsEnum.EXISTS)
                                        {
                                            PrinterItemLabel(printerName, success, (int)suItem.Main["DocEntry"]);
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            PrinterItemLabel(printerName, success);
                        }
                        else
                        {
                            // With print_labels off, labels are built on the whole request item
                            // rather than on the success line. This means every property of the
                            // success line is copied onto the item before each copy is rendered.
                            string itemLabel = CustomConfiguration.ReadValue("ItemLabel");
                            BarcodeTools tools = new BarcodeTools();
                            int copies = int.Parse(success["Copies"].ToString());
                            string[] printData = new string[copies];

                            string documentLabel = CustomConfiguration.ReadValue("DocumentLabel");

                            // Falls back to the GoodsReceiptPO template name when no DocumentLabel
                            // is configured.
                            if (string.IsNullOrEmpty(documentLabel))
                            {
                                documentLabel = "GoodsReceiptPO";
                            }

                            foreach (var x in item.SubBusinessItemContainers("WMSItemList"))
                            {
                                if (x["WMSLineNum"].ToString() == success["WMSLineNum"].ToString())
                                {
                                    for (int i = 0; i < copies; i++)
                                    {
                                        // IteratorNumber gives each rendered copy its 1-based
                                        // position, for example 1, 2, 3 for Copies = 3.
                                        item["IteratorNumber"] = i + 1;

                                        foreach (var property in success.PropertiesNames)
                                        {
                                            // The SSCC fields are filled from the matched item
                                            // line only when the success line carries a license
                                            // plate property and the item codes agree.
                                            if ((property == ("LicensePlateOut") || property == ("LicensePlate")) && x["ItemCode"].Equals(success["ItemCode"]))
                                            {
                                                // Builds an ISO/IEC 15434 style envelope: the "[)>"
                                                // header with a record separator and format 06, then
                                                // group-separated fields for SU code, item code,
                                                // quantity and DistNumber, ending with an
                                                // end-of-transmission character.
                                                item["SSCCFormat"] = $"[)>{(char)0x1E}06{(char)0x1D}94{x["SUCode"]}{(char)0x1D}1P{x["ItemCode"]}{(char)0x1D}Q{x["Qty"]} {(char)0x1D}10K{x["DistNumber"]}{(char)0x04}";
                                                item["DSSCCFormat"] = $"23{item["SSCCFormat"]}";
                                                // ESSCCFormat is the decimal sum of the character
                                                // codes of DSSCCFormat. For the text "23A" it would
                                                // be 50 + 51 + 65 = 166.
                                                item["ESSCCFormat"] = $"{((string)item["DSSCCFormat"]).ToArray().Aggregate<char, int>(0, (k, j) => k + (int)j)}";
                                            }

                                            item[property] = success[property];
                                        }
                                        // Only sets a default code page when the item has none, so
                                        // a code page supplied by the caller is kept.
                                        if (!item.Properties.ContainsKey("Codepage"))
                                            item["Codepage"] = Codepages.Unicode;
                                        printData[i] = tools.PrepareDocument(documentLabel, item);
                                    }

                                    // All rendered copies go into one label file. Copies is reset
                                    // to the number of rendered entries, and sending to a printer
                                    // is skipped when no printer name is given.
                                    item["LabelFile"] = tools.GenerateTextFile(itemLabel, printData.ToList());
                                    item["Copies"] = printData.Count();
                                    if (!string.IsNullOrEmpty(printerName))
                                        tools.Print(printerName, item);
                                    // Stops after the first matching item line, so each success
                                    // line produces at most one print job.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return Ok(item);
        }


        /// <summary>
        /// Echoes the posted item back without doing anything with it.
        /// </summary>
        [Route("Document/GoodsReceiptPO/PrintBatches")]
        [HttpPost]
        [BasicAuthenticationCustom()]
        public IHttpActionResult PrinterBatches(BusinessItem item, string printerName)
        {

            return Ok(item);
        }

        [Route("Document/GoodsReceiptPO/GetInformationFromGS1")]
        [HttpPost]
        [BasicAuthenticationCustom()]
        public IHttpActionResult GetNewLines(BusinessItem item)
        {

            // GS1 expansion only runs when the header has a non-empty U_GS1 value; otherwise the
            // item is returned as posted.
            if (item != null && !string.IsNullOrEmpty((string)item.Main["U_GS1"]))
            {
                CylaLia.Connection.WMSConnection connection;

                connection = Connection;

                ItemTools itemTools = new ItemTools(connection);

                item = itemTools.AddItemsToGRPO(item);

            }
            return Ok(item);
        }


        /// <summary>
        /// Prints the label of an existing SU record identified by docEntry. If that print throws,
        /// it falls back to the plain item label for the success line and then logs the failure.
        /// </summary>
        void PrinterItemLabel(string printerName, BusinessItemGroup success, int docEntry)
        {
            if (!string.IsNullOrEmpty(printerName))
            {
                try
                {
                    Printer printer = new Printer(docEntry, Connection, printerName);
                    printer.Print("", 1);
                }
                catch (Exception ex)
                {
                    PrinterItemLabel(printerName, success);
                    _log.Error($"Printer Messsage log || PrinterItemLabel  docentry: {docEntry} details: {ex.Message}");
                }
            }
        }


        /// <summary>
        /// Builds a plain item label from the success line itself and prints it. It does nothing
        /// when there is no printer name. Any exception is logged and the line is handed to the
        /// generic print flow instead.
        /// </summary>
        void PrinterItemLabel(string printerName, BusinessItemGroup success)
        {
            if (!string.IsNullOrEmpty(printerName))
            {
                try
                {
                    string itemLabel = CustomConfiguration.ReadValue("ItemLabel");
                    BarcodeTools tools = new BarcodeTools();
                    // Copies sets the size of the print data array. With Copies = 0 the loop never
                    // runs, and an empty label file is generated and printed.
                    int copies = int.Parse(success["Copies"].ToString());
                    string[] printData = new string[copies];

                    string documentLabel = CustomConfiguration.ReadValue("DocumentLabel");

                    if (string.IsNullOrEmpty(documentLabel))
                    {
                        documentLabel = "GoodsReceiptPO";
                    }



                    for (int i = 0; i < copies; i++)
                    {
                        success["IteratorNumber"] = i + 1;

                        // These fields are written onto the success line itself, so they remain on
                        // it after the call.
                        success["SSCCFormat"] = $"[)>{(char)0x1E}06{(char)0x1D}94{success["SUCode"]}{(char)0x1D}1P{success["ItemCode"]}{(char)0x1D}Q{success["Qty"]} {(char)0x1D}10K{success["DistNumber"]}{(char)0x04}";
                        success["DSSCCFormat"] = $"23{success["SSCCFormat"]}";
                        success["ESSCCFormat"] = $"{((string)success["DSSCCFormat"]).ToArray().Aggregate<char, int>(0, (k, j) => k + (int)j)}";

                        if (!success.Properties.ContainsKey("Codepage"))
                            success["Codepage"] = Codepages.Unicode;
                        printData[i] = tools.PrepareDocument(documentLabel, success);
                    }

                    success["LabelFile"] = tools.GenerateTextFile(itemLabel, printData.ToList());
                    success["Copies"] = printData.Count();
                    if (!string.IsNullOrEmpty(printerName))
                        tools.Print(printerName, success);
                }
                catch (Exception ex)
                {
                    _log.Error($"Printer Messsage log || PrinterItemLabel {success["ItemCode"]} - {ex.Message}");
                    GenericFlowManager<IPrintGoodsFlow>.Instance.PrintGoodsLabels(success, printerName);
                }

            }
        }



        /// <summary>
        /// Returns the response that should replace normal printing, or null when printing should
        /// go ahead. Counters in delayDictionary are decremented as requests pass, and the keys are
        /// checked in a fixed order.
        /// </summary>
        IHttpActionResult ManageWaits(BusinessItem item)
        {
            // When the item has errors or warnings, any draft is closed and the item is returned
            // as JSON. Every key combination, and the exception path, produces the same JSON
            // result.
            if (item.CheckErrors() || item.CheckWarnings())
            {
                try
                {
                    CloseDraftIfExists(item);
                    // The first check uses the concatenation of all three keys as a single key:
                    // "$waitInfo$waitInfoInActionHandler$waitInfoComplete".
                    var list = new List<string>() { "$waitInfo", "$waitInfoInActionHandler", "$waitInfoComplete" };
                    if (delayDictionary.ContainsKey(list.Aggregate((s, v) => s + v)))
                    {
                        return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
                    }
                    else if (delayDictionary.ContainsKey(list[0] + list[2]))
                    {
                        return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
                    }
                    else if (delayDictionary.ContainsKey(list[1] + list[2]))
                    {
                        return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
                    }
                    else
                        return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
                }
                catch (Exception ex)
                {
                    _log.Error( ex.Message);
                    return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
                }
            }

            // A $waitInfo counter returns the item as JSON on every request. Each request
            // decrements the counter until it reaches zero, after which it stays at zero and the
            // item is still returned.
            if (delayDictionary.ContainsKey("$waitInfo"))
            {
                int kDelay = (int)delayDictionary["$waitInfo"];
                if (kDelay > 0)
                    delayDictionary["$waitInfo"] = --kDelay;

                return new JsonResult(item, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }, System.Text.Encoding.UTF8, this);
            }
            // $waitInfoInActionHandler answers with status 209 and its name as the message. The
            // counter is decremented on each request but stops at zero.
            if (delayDictionary.ContainsKey("$waitInfoInActionHandler"))
            {
                int kDelay = (int)delayDictionary["$waitInfoInActionHandler"];
                if (kDelay > 0)
                    delayDictionary["$waitInfoInActionHandler"] = --kDelay;

                return Content((HttpStatusCode)209, new OperationResultModel() { Exception = "waitInfoInActionHandler" });
            }
            // $waitInfoComplete lets the request through while its counter is positive,
            // decrementing it each time. Once the counter is zero it answers 209. Example: a
            // counter of 2 lets two requests print, and the third gets 209.
            if (delayDictionary.ContainsKey("$waitInfoComplete"))
            {
                int kDelay = (int)delayDictionary["$waitInfoComplete"];
                if (kDelay > 0)
                    delayDictionary["$waitInfoComplete"] = --kDelay;

                else
                    return Content((HttpStatusCode)209, new OperationResultModel() { Exception = "waitInfoComplete" });
            }

            return null;
        }
    }
}
