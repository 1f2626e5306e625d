/*
 * Serves GET and PUT requests for packaging workflows. For an id of salesorder or
 * packagingdetails, matched ignoring case, it reads client and warehouse settings from the query
 * string, loads a business-object definition XML with them, builds a BusinessItem from it, fills
 * its fields, then loads the matching workflow XML against that item and returns it. Any other id,
 * including the empty default, gets 204 No Content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools;
using Newtonsoft.Json;



namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        /// <summary>
        /// Both verbs reach this action; the id route segment selects the branch, and wmsLineNum is
        /// -1 when the request does not supply it.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/packaging/workflow/{id}")]
        public IHttpActionResult Workflow(BusinessItem bi, string id = "", int wmsLineNum =-1, string biUid = "")
        {
            Dictionary<string, object> _params = new Dictionary<string, object>();

            if (id.Equals("salesorder", StringComparison.InvariantCultureIgnoreCase))
            {
                Dictionary<string, object> _pr = new Dictionary<string, object>();
                var _queryNameValuePairs = Request.GetQueryNameValuePairs();
                // _pr is handed over here before GetBusinessObject receives the same dictionary,
                // so whatever settings this call places in it shape the loaded definition.
                ControllerTools.CheckClientWhsSettings(this.Connection, id, _pr, _queryNameValuePairs);


                var _boXMLPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "Packaging/BOPackagingSalesOrder.xml");
                var _bo = GetBusinessObject(_boXMLPath, _pr);
                var _bi = new BusinessItem(_bo);

                // Business objects and workflows live under separate base folders, so each
                // relative XML path is combined with its own root.
                var _wfxPath = Path.Combine(FileTools.GetWorkflowFolder(1, 1, ""), "Packaging/PackagingSalesOrder.xml");
                _bi["ItemCode"] = "Test1";
                _bi["ItemName"] = "Test2";
                _bi["WmsLineNum"] = wmsLineNum;
                _bi["DisplayQty"] = "test3";
                _bi["UoM"] = "test4";
                _bi["BaseDocType"] = "SUPickAndPack";
                _bi["DocType"] = 1;

                // The item's fields are set first so the workflow is built against these values.
                var _wf = GetWorkflow(_wfxPath, _bi);
                return ResponseMessage(ResponseTools.GetWorkflowResponse(_wf));
            }else if (id.Equals("packagingdetails", StringComparison.InvariantCultureIgnoreCase))
            {
                Dictionary<string, object> _pr = new Dictionary<string, object>();
                  var _queryNameValuePairs = Request.GetQueryNameValuePairs();
                  ControllerTools.CheckClientWhsSettings(this.Connection, id, _pr, _queryNameValuePairs);


                    // Same sequence as the sales-order branch, using the packaging-details
                    // definition and workflow files instead.
                    var _boXMLPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "packaging/BOPackagingdetails.xml");
                    var _bo = GetBusinessObject(_boXMLPath, _pr);
                    var _bi = new BusinessItem(_bo);

                    var _wfxPath = Path.Combine(FileTools.GetWorkflowFolder(1, 1, ""), "packaging/packagingdetails.xml");
                    _bi["ItemCode"] = "Test1";
                    _bi["ItemName"] = "Test2";
                    _bi["DisplayQty"] = "test3";
                    _bi["UoM"] = "test4";
                    _bi["WMSLineNum"] = wmsLineNum;
                    _bi["BaseDocType"] = "SUPickAndPack";
                    _bi["DocType"] = 1;


                    var _wf = GetWorkflow(_wfxPath, _bi);
                    return ResponseMessage(ResponseTools.GetWorkflowResponse(_wf));
            }
            else
            {
                // An unrecognised id yields 204 No Content rather than an error status.
                return StatusCode(HttpStatusCode.NoContent);
            }

        }
    }
}
