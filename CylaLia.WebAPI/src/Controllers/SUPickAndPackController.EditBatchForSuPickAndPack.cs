/*
 * Handles a PUT that edits one picked quantity line in pick and pack, where the payload carries
 * two business items: the first is used for SU details and the second holds the lines. The line
 * whose WMSLineNum matches the argument decides the reply. A line shown as STU returns SU details,
 * a line with an OriginalSU property returns a translated workflow for editing a partial SU
 * quantity, and any other line returns the second item with its previous quantity recorded.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model.Placeholders;
using System.Linq;
using System.Xml;
using CylaLia.Base.WorkflowStepSettings;
using System.IO;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Tools;
using CylaLia.BaseLayer;
using CylaLia.Tools.Translations;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class SUPickAndPackController : BaseController
    {
        /// <summary>
        /// Items must hold at least two business items, because indexes 0 and 1 are read without a
        /// count check.
        /// </summary>
        [HttpPut, Route("api/supickandpack/editbatch")]
        public HttpResponseMessage EditBatchForSuPickAndPack(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder items, string parentUid, int wmsLineNum = -1, double scannerQty = 0)
        {

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var connection = Connection;

            var response_to_lr = items.BusinessItems[0];
            var response_to_so = items.BusinessItems[1];

            // Only the first child of the second item is searched, and if several lines share the
            // number the first one wins.
            var quantityProperty = response_to_so.Childs[0].Properties.Where(l => l.GetValue<int>("WMSLineNum") == wmsLineNum).FirstOrDefault();

            // The comparison ignores case, so a DisplayQty of "stu" also takes the SU details
            // path.
            if (quantityProperty["DisplayQty"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
            {
                var distNumber = quantityProperty["DistNumber"];

                return this.ShowSUDetails(response_to_lr, distNumber);

            }
            else if (quantityProperty.Properties.Count(pr => pr.Name.Equals("OriginalSU", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // An OriginalSU property of any value marks the line as a partial SU.
                var wfUrl = @"supickandpack/editpartialsulineqty.xml";

                var boAllocPath = @"supickandpack/BOAllocationDetails.xml";
                var fileBOPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), boAllocPath);

                var suCode = quantityProperty["OriginalSU"];
                var suLineNum = quantityProperty["OriginalSULn"];

                var oPropertyValue = new Dictionary<String, Object>();
                oPropertyValue["Quantity"] = quantityProperty["Quantity"];

                // The allocation details object is built from its XML definition and seeded with
                // the line's current quantity.
                var boAllocDetails = GetBusinessObject(fileBOPath, oPropertyValue, "");

                var fullQuantityItem = new Model.BusinessItem.BusinessItem(boAllocDetails);

                fullQuantityItem["PartualSUCode"] = suCode;
                fullQuantityItem["PartialSULn"] = suLineNum;
                fullQuantityItem["WMSLineNum"] = response_to_so["WMSLineNum"];
                fullQuantityItem["LineId"] = quantityProperty["LineId"];
                fullQuantityItem["ItemCode"] = response_to_so["ItemCode"];
                fullQuantityItem["ItemName"] = response_to_so["ItemName"];
                fullQuantityItem["UoM"] = response_to_so["UoM"];

                // This runs before GetWorkflow, which builds the workflow from the same item.
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, fullQuantityItem, response_to_so, Request);

                var workflow = GetWorkflow(wfUrl, fullQuantityItem);

                // Translation is applied to the workflow before it is serialized.
                WorkflowTranslator.TranslateWorkflow(workflow, Translator);

                response.StatusCode = HttpStatusCode.OK;

                response.Content = new ObjectContent<Model.UI.Workflows.Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                return response;

            }
            else
            {
                // The unchanged quantity is stored as PreviousQuantity on the second item, which
                // is then returned as JSON.
                response_to_so["PreviousQuantity"] = quantityProperty["Quantity"];

                response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(response_to_so, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                return response;
            }
        }
    }


}
