/*
 * Handles pick-order requests for production issue: resetting an item's quantity-edit state,
 * attaching a manufacturing order to a new or existing pick order, starting the issue workflow for
 * a chosen line, and two scanner entry points. AddNewMor creates or extends the pick order through
 * a ProcessForce action inside a lock, then answers with GetOpenPickOrderDetails for the resulting
 * DocEntry. Both scanner routes hand off to scanner; the newer one first picks a barcoder from the
 * scanned data.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.BaseLayer.DI;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Services.Barcoder;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using NLog;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {
        [HttpPut]
        [Route("api/pickorders/backfromeditqty", Name = "backfromeditqty1")]
        public HttpResponseMessage BackFromEditQty(BusinessItem bi)
        {
            // Clears both edit flags and resets bin, batch/serial number, previous quantity and
            // child line to the sentinel values -1, empty and 0, then echoes the item back as JSON
            // with status 200.
            bi["EditBatchQty"] = false;
            bi["EditSerQty"] = false;
            bi["BinAbsEntry"] = -1;
            bi["DistNumber"] = "";
            bi["PreviousQuantity"] = 0;
            bi["WMSLineNumChild"] = -1;
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/pickorders/addnewmor")]
        public HttpResponseMessage AddNewMor([FromBody] BusinessItem item, int morDocEntry=0)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection wmsConnection = Request.GetWMSConnection(true);

            // An empty header DocEntry selects the branch that creates a new pick order rather
            // than loading one.
            string pickOrderDocEntry = item.Header["DocEntry"].ToString();

            // The action setup and the pick-order change run inside a lock on the object
            // LockObject returns for this request, so calls sharing it do not interleave.
            lock (CylaLia.Base.BaseController.LockObject(Request))
            {
                ICreatePickOrderForProductionIssue createPickOrderForProductionIssue = (wmsConnection.PFCompany as IProcessForceCompany).CreatePFAction(ActionType.CreatePickOrderForProductionIssue);
                createPickOrderForProductionIssue.Return_type = OutputType.NewPIckOrder;
                // morDocEntry defaults to 0 when the query omits it; the action receives it either
                // way.
                createPickOrderForProductionIssue.AddMORDocEntry(morDocEntry);

                if (string.IsNullOrEmpty(pickOrderDocEntry))
                {
                    // The action returns the new pick order's key as an object; its string form
                    // becomes the DocEntry used for the details reply.
                    object pickOrder;
                    (createPickOrderForProductionIssue as IPFAction).DoAction(out pickOrder);
                    pickOrderDocEntry = pickOrder.ToString();
                }
                else
                {
                    // The existing pick order is loaded by key and positioned on its last
                    // required-item line; if that line already holds an item code, a blank line is
                    // appended so the action writes into a fresh line.
                    IPickOrder pickOrder = (wmsConnection.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.PickOrder) as IPickOrder;
                    (pickOrder as IUDOBean).GetByKey(pickOrderDocEntry); 
                    (pickOrder.RequiredItems as IUDOChildBean).SetCurrentLine((pickOrder.RequiredItems as IUDOChildBean).Count - 1);
                    if (!string.IsNullOrEmpty(pickOrder.RequiredItems.U_ItemCode))
                        (pickOrder.RequiredItems as IUDOChildBean).Add();
                    // The DoAction overload taking an IPickOrder by reference is located by
                    // reflection and invoked with the loaded pick order.
                    var type = (createPickOrderForProductionIssue as object).GetType();
                    var method = type.GetMethod("DoAction", new Type[] { typeof(IPickOrder).MakeByRefType() });
                    method.Invoke(createPickOrderForProductionIssue , new object[] { pickOrder });
                    
                    try
                    {
                        // The update runs in a transaction; on any exception the message is
                        // logged, an open transaction is rolled back and an error response is
                        // returned instead of the details.
                        wmsConnection.StartTransaction();
                        ((IUDOBean)pickOrder).Update();
                        wmsConnection.EndTransaction(BoWfTransOpt.wf_Commit);

                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                        if (wmsConnection.InTransaction)
                            wmsConnection.EndTransaction(BoWfTransOpt.wf_RollBack);
                        return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(ex.Message);
                    }
                }
            }
            // Both branches finish by reloading the open pick order details for the same DocEntry.
            response = GetOpenPickOrderDetails(item, pickOrderDocEntry);
            return response;
        }

        [HttpPut]
        [Route("api/pickorders/DocDetailsSelectItem")]
        public HttpResponseMessage DocDetailsSelectItem([FromBody]BusinessItem value, int wmsLineNum=-1, string printerName="")
        {
            // Takes the first entry of the first child collection whose WMSLineNum equals the
            // requested line number.
            var matchSubItems = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["WMSLineNum"] == wmsLineNum);

            // That line's item, quantities, warehouse, line numbers and display quantity start the
            // "issueitem" step; LineNum falls back to 0 when absent.
            return Workflow(value, "issueitem", matchSubItems.GetValue<string>("ItemCode"), matchSubItems.GetValue<double>("Quantity"), matchSubItems.GetValue<double>("OpenQuantity"), "", matchSubItems.GetValue<string>("WhsCode"), matchSubItems.GetValue("LineNum",0), matchSubItems.GetValue<int>("WMSLineNum"), matchSubItems.GetValue<string>("DisplayQty"));
        }

        [HttpPut]
        [Route("api/pickorders/scanner2")]
        [SupportedScanningSegments("ItemCode", "Whscode", "BinAbs", "BatchNumber", "SerialNumber", "SUCode", "SSCC")]
        public HttpResponseMessage scannerNew(ScannerPlaceholder scannerData, string scannerValue = "", string printerName = "")
        {
            // The barcoder depends on the decoder, the scanned data, the connection token and
            // whether the connection is HANA.
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return scanner(scannerData.BusinessItem, barcoder, new string(scannerData.ScannerData.RawData), -1, printerName, true);
        }


        [HttpPut]
        [Route("api/pickorders/scanner")]
        public HttpResponseMessage SelectElementFromListEntryPoint([FromBody] BusinessItem value, string scannerValue = "", int wmsLineNum = -1, string printerName = "", bool scannerExecuted = false)
        {
            // This route passes no barcoder, leaving scanner to work from the raw scanner value
            // and line number.
            return scanner(value, null, scannerValue, wmsLineNum, printerName, scannerExecuted);
        }

    }
}
