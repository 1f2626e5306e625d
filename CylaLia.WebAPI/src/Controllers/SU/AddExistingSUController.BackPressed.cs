/*
 * Handles the back and edit steps of a client screen for adding existing storage units, where all
 * screen state lives in the posted BusinessItem. Each action changes a few flags or CurrentItem*
 * fields and returns the same item as JSON, so the client gets back the state it sent with only
 * those fields changed. SetExistingSUEditLineDetails opens quantity editing for one sub line. The
 * BackPressed handlers then clear these fields one level at a time: quantity edit, serial list,
 * batches, and finally the SU detail view.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

using CylaLia.Base.Extensions.BusinessItem;
namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : BaseController
    {
        [HttpPut, Route("api/su/SetExistingSUEditLineDetails")]
        public HttpResponseMessage SetExistingSUEditLineDetails(BusinessItem item, int wmsLineNum, int subLineNum)
        {
            var oWMSConnection = Request.GetWMSConnection();


            string MasterSuCode = item["MasterSuCode"];
            // Looks in the first child's containers for the one whose WMSLineNum matches and whose
            // MasterSuCode matches the item's, ignoring case, so "abc" matches "ABC".
            SubBusinessItemContainer subBusinessItemContainer = item.Childs[0].Properties.FirstOrDefault(prp =>
                prp.Properties["WMSLineNum"] == wmsLineNum && prp.Properties["MasterSuCode"].Equals(MasterSuCode, StringComparison.InvariantCultureIgnoreCase));

            // Inside that container, picks the sub line whose LineId equals subLineNum.
            var subLine =
                subBusinessItemContainer.SubLines.Where(prp => prp["LineId"] == subLineNum).FirstOrDefault();

            // Copies the container's item code and the sub line's quantities and batch or serial
            // number into CurrentItem* fields, which the client shows in the edit view.
            item["CurrentItemItemCode"] = subBusinessItemContainer["ItemCode"];
            item["CurrentItemQuantity"] = subLine["Quantity"];
            item["CurrentItemSelectedQty"] = subLine["SelectedQty"];
            item["CurrentItemDistNumber"] = subLine["DistNumber"];
            // Both line numbers are stored so the client can tell which sub line is being edited
            // until ExistingSUQtyEditBackPressed sets the sub line number back to -1.
            item["CurrentItemWMSLineNum"] = wmsLineNum;
            item["CurrentItemSubLineNum"] = subLineNum;
            item["ShowEditQty"] = true;

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/su/ExistingSUBatchesBackPressed")]
        public HttpResponseMessage ExistingSUBatchesBackPressed(BusinessItem item)
        {
            var oWMSConnection = Request.GetWMSConnection();


            // -1 means no line is selected, the same marker used for CurrentItemSubLineNum.
            item["CurrentItemItemCode"] = string.Empty;
            item["ShowBatches"] = false;
            item["CurrentItemWMSLineNum"] =  -1;
           
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/su/ExistingSUDetailBackPressed")]
        public HttpResponseMessage ExistingSUDetailBackPressed(BusinessItem value)
        {
            var oWMSConnection = Request.GetWMSConnection();

            // Quitting is allowed only at the top level. If a Parent code is set, the view moves
            // up to that parent plate and is rebuilt from its contents.
            value["AllowQuit"] = true;
            var parentSSCC = value.GetValue<string>("Parent");
            if (!String.IsNullOrEmpty(parentSSCC))
            {
                value["AllowQuit"] = false;
                LicensePlate parentSU = DocumentsTools.FindLicencePlate(value, parentSSCC);
                PrepareSUContentForDisplay(value, parentSU);
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/su/ExistingSUQtyEditBackPressed")]
        public HttpResponseMessage ExistingSUQtyEditBackPressed(BusinessItem item)
        {
            var oWMSConnection = Request.GetWMSConnection();


            // Undoes SetExistingSUEditLineDetails for the sub line only. CurrentItemItemCode and
            // CurrentItemWMSLineNum stay set, so the client remains on the same line until
            // ExistingSUBatchesBackPressed clears them.
            item["ShowEditQty"] = false;
            item["CurrentItemDistNumber"] = string.Empty;
            item["CurrentItemSubLineNum"] = -1;

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/su/ExistingSUSerialListBackPressed")]
        public HttpResponseMessage ExistingSUSerialListBackPressed(BusinessItem item)
        {
            var oWMSConnection = Request.GetWMSConnection();


            // Clears the chosen serial number and hides serial selection, while the current line
            // fields stay as they are.
            item["CurrentItemDistNumber"] = string.Empty;
            item["ShowSerialSelection"] = false;

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
