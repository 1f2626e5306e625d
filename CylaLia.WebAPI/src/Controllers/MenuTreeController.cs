/*
 * Returns a workflow definition for a menu-tree entry as JSON. Only the id addnewitem is handled:
 * it builds a business item from the BOAddNewItem business-object file and passes it to
 * GetWorkflow together with the addnewitem workflow file. Any other id gets an empty 200 response.
 */
using CylaLia.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Runtime.Serialization.Json;
using System.Collections.Concurrent;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class MenuTreeController : CylaLia.Base.BaseController
    {
        [HttpGet, HttpPut]
        [Route("api/menutree/{id}", Name = "menutreeworkflows")]
        public HttpResponseMessage Workflows(BusinessItem bi, string id)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The id is lowered with the invariant culture, and the comparison below also ignores
            // case, so AddNewItem and ADDNEWITEM both match.
            id = id.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (id.Equals("addnewitem", StringComparison.InvariantCultureIgnoreCase))
            {
                string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), @"MenuTree/addnewitem.xml");
                string boxmlPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"MenuTree/BOAddNewItem.xml");
                var bo = GetBusinessObject(boxmlPath, null, "");

                // Any business item bound from the request is replaced by one built from the
                // loaded business object.
                bi = new BusinessItem(bo);
                Workflow workflow = GetWorkflow(workflowPath, bi);
                // The workflow is always serialized with a JsonMediaTypeFormatter, whatever the
                // request's Accept header asks for.
                result.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());

            }
            return result;
        }
    }
}
