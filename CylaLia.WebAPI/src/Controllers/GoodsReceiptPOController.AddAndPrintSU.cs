/*
 * Holds two PUT endpoints of the goods-receipt controller that create and print storage units.
 * AddNewItemSU builds a new storage unit through a workflow and attaches it to the posted business
 * item. It then adds a matching line to the item's first child and hands both items to OpenArea
 * and then SaveSU through one placeholder. PrintSU looks up a storage unit's DocEntry by its code
 * and sends it to the named printer.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using Task = System.Threading.Tasks.Task;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        #region GET

        #region GetAvailableActions

        [HttpPut]
        [Route("api/GoodsReceiptPO/AddNewItemSU")]
        public HttpResponseMessage AddNewItemSU(BusinessItem value, string itemCode, string whsCode, string sscc = "", string scanValueRawData = "",string printerName = "")
        {
            // Each flag is read only after checking that the header has it. When EnableArea and
            // UseArea are both true, the request stops here with 204 No Content.
            if (value.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && value["EnableArea"] && value.Header.Exists(k => k.Name.EqualsICIC("UseArea")) && value["UseArea"] )
            {
                return ResponseTools.GetNoContentResponse();
            }

            var cardCode = value["CardCode"];

            Workflow newSUWorkflow = CylaLia.WebAPI.Tools.ControllerTools.StorageUnit.Manager.PrepareWorkFlowCreateNewSUINSUWitchSUWizard(Connection, value, GetWorkflow);
            value.LicensePlates.Add((LicensePlate)newSUWorkflow.DataBinding.Object);

            // This guarantees a child at index 0, so the cast and line insert below always have a
            // target.
            if (value.Childs.Count == 0)
                value.Childs.Add(new SubBusinessItem() { Id = "" });

            var child = (SubBusinessItem)value.Childs[0];

            var newSU = (LicensePlate)newSUWorkflow.DataBinding.Object;
            if (!string.IsNullOrEmpty(sscc)) { newSU["SSCC"] = sscc; }
             // The line's label falls back to SUCode when the SSCC is empty. For example, calling
             // with sscc="" on a unit with no SSCC labels the line with its SUCode.
             var line = CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(child, newSU["SUCode"],
                                                                       string.IsNullOrEmpty(newSU["SSCC"]) ? newSU["SUCode"] : newSU["SSCC"],
                                                                       newSU["WhsCode"],
                                                                       newSU["WhsCode"],
                                                                       cardCode,
                                                                       "0", "STU", "SU", -1, -1, 1, -1,1,
                                                                       "0", "1");

            // The placeholder carries the parent item first and the new unit second, and OpenArea
            // runs before SaveSU.
            PlaceholderBase doc = new BusinessItemPlaceholder();
            doc.BusinessItems.Add(value);
            doc.BusinessItems.Add(newSU);

            OpenArea((BusinessItemPlaceholder)doc, false);
            SaveSU((BusinessItemPlaceholder)doc, printerName);

            // Once UseArea is set, a later call with EnableArea also true takes the early
            // no-content return.
            value["UseArea"] = true;
                
            

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent(typeof(BusinessItem), value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        #endregion

        #region SharedAPI
        [HttpPut, Route("api/GoodsReceiptPO/printsu", Name = "printsu2")]
        public HttpResponseMessage PrintSU([FromBody] BusinessItem baseSU, string printerName)
        {
            var dbConnection = Connection;
           var suCode = (string)baseSU.Header["SUCode"];
            // Single quotes in the code are doubled so it stays inside the SQL string literal.
            var dbSuCode = dbConnection.ExecuteScalar<int>($@"SELECT ""DocEntry"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{suCode?.Replace("'", "''")}' ");
            var Printer = new Model.Printer.Printer(DocumentType.StorageUnit, dbConnection, printerName);
            Printer.PrintAfterAddDoc(dbSuCode);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The response is the posted item serialized unchanged.
            response.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(baseSU));
            return response;

        }
        #endregion SharedAPI

        #endregion
    }
}
