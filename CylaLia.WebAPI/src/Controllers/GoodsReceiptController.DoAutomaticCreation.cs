/*
 * Handles a PUT that auto-creates batch or serial numbers for one goods-receipt line, then
 * validates the line and updates its quantity before returning the parent document as JSON. The
 * request carries the parent document and a sub-item that holds the line's item code, number type
 * and how many numbers to create. After generation, the parent's line row with the same WMSLineNum
 * goes to check-point validation and then to HelperQty.
 */
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.Base.CheckPointValidation.CheckPointValidationManager;
using System.Net;
using System.Web.Http;
using CylaLia.WebAPI.Tools;
using System.Net.Http.Formatting;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/GoodsReceipt/DoAutomaticCreation")]
        public HttpResponseMessage DoAutomaticCreation(BusinessItemPlaceholder items,bool ignoreQuestion=false,string printerName="")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var rcvData = Connection;
            // The placeholder needs at least two business items: index 0 is the parent document
            // and index 1 is the sub-item for the line.
            var parentItem = items.BusinessItems[0];
            var subItem = items.BusinessItems[1];

            // These checks reject zero and negative values before any generation runs, so a
            // Quantity of 0 returns an error response instead of OK.
            if (subItem.Header["Quantity"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            if (subItem.Header["NoOfCreate"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("No. Of Create must be greater than zero"));

            string ItemCode = (string)subItem["ItemCode"];
            string Number = (string)subItem["Type"];
            string Classification = (string)subItem["Classification"];
            string Revision = (string)subItem["Revision"];
            string RevisionName = (string)subItem["RevisionName"];
            // The header value is read as a double and cast to int, which truncates it: 2.9
            // becomes 2.
            int NoOfCreate = (int)subItem.Header.GetValue<double>("NoOfCreate");


            // Only "BN" selects batch generation. Any other Type value goes to serial generation,
            // which receives no revision data.
            if (Number.Equals("BN"))
                BatchTools.Generator.Manager.GenerateBatchNumberAutoCreation(rcvData, LockObject(Request), items, ignoreQuestion, ProcessItemWorkflow, ItemCode, NoOfCreate,Classification, Revision, RevisionName, "", "",printerName);
            else
                SerialTools.Generator.Manager.GenerateSerialNumberAutoCreation(rcvData, LockObject(Request), items, ignoreQuestion, ProcessItemWorkflow, ItemCode, NoOfCreate, Classification,printerName);


            // Looks in the parent's first child collection for the row whose WMSLineNum equals the
            // sub-item's.
            var childProperties = parentItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == subItem["WMSLineNum"]);
            // The validation check-point type comes from the same Type value that chose the
            // generator above.
            CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(rcvData, Request, CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.GetCheckPointPickedType(Number), parentItem, null, childProperties, null);

            HelperQty helperQty = new HelperQty(parentItem, childProperties.Properties, rcvData, childProperties["ItemCode"], subItem.Header["WMSLineNum"]);
            helperQty.SetQuantityProperty();
            // The parent item is returned with 200 OK after the generator and HelperQty have
            // updated it.
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(parentItem, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
