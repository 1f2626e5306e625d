/*
 * Handles warehouse-transfer requests that work on cached business items and storage units (SUs).
 * UpdateWhs swaps the incoming item for its cached copy, optionally sets its target warehouse,
 * writes it back and returns a thinned JSON copy. GetQuantityItemFromSUs totals one item's
 * quantity in one warehouse over license plates not yet saved. StartExistingSUWorkflow builds the
 * item for the add-existing-SU workflow and links it to an SU transaction. It stores that
 * transaction's GUID on the parent item and in the cache, so later calls reuse the same
 * transaction.
 */
using CylaLia.WebAPI.Controllers.SU;
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.WorkflowStepSettings.Tools.Transaction.AddExistingSU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.SU;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using IOPath = System.IO.Path;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter][SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/InventoryTransfers/updatewhs")]
        public HttpResponseMessage UpdateWhs(BusinessItem to, int wmsLineNum = -1, string toWhsCode = "")
        {
            IBOCacheService _Cache = RootWorkItem.Services.Get<IBOCacheService>();
            // The cached copy replaces the request body, so the edit below lands on the cached
            // state and not on what the client sent.
            to = _Cache.GetCachedBO(to);
            // An empty or missing toWhsCode leaves the current ToWhsCode unchanged.
            if(!String.IsNullOrEmpty(toWhsCode)) to["ToWhsCode"] = toWhsCode;
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            _Cache.UpdateBO(to);
            // Thinning runs after UpdateBO, so the cache keeps the item as it was before thinning,
            // and only the thinned form goes into the response.
            to = _Cache.ThinnerBO(to);
            response.Content = new StringContent(JsonConvert.SerializeObject(to));
            return response;
        }

        private bool IsFromSU(BusinessItem value)
        {
            // Both header fields must exist before DocumentType is read. The item counts as from
            // an SU only when DocumentType equals SU.
            return value.Header.Exists(k => k.Name.EqualsICIC("SUCode")) &&
                value.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) &&
                value.Header.GetValue<String>("DocumentType").EqualsICIC("SU");
        }

        private static float GetQuantityItemFromSUs(BusinessItem value, string itemCode, string whsCode)
        {
            // Copying only the license plates into an empty item means the iteration walks plates
            // and not the document's other content.
            BusinessItem tmpValue = new BusinessItem();
            tmpValue.LicensePlates.AddRange(value.LicensePlates);
            List<LicensePlate> result = null;
            float q = 0;

            // The callback always returns false and adds to q on each call. Only plates with InDB
            // false count, and only rows of their first child that match both itemCode and
            // whsCode. For example, two new plates holding 3 and 2 of the item in that warehouse
            // give 5.
            result = DocumentsTools.IterateActionOverItemsLicencePlates(tmpValue, result, (stu) => { 
                if (stu != null && stu["InDB"] == false)
                {
                    q += stu.Childs[0].Properties.Where(it => it["ItemCode"] == itemCode && it["WhsCode"] == whsCode).Sum(s => s.GetValue<float>("Quantity"));
                }
                return false;
            });
            return q;
        }

        private HttpResponseMessage StartExistingSUWorkflow(BusinessItem value, string suCode, string whsCode, string parentWorkflowID = "")
        {
            String workflowFile = IOPath.Combine(FileTools.GetWorkflowFolder((int)WorkflowFileName.Transactions,
                (int)Transactions.SU_AddExistingSU, ""), "SU\\AddExistingSU\\AddExistingSU.xml");
            String businessObjectFile = IOPath.Combine(FileTools.GetBusinessObjectsFolder(), "SU\\AddExistingSU\\BOAddExistingSU.xml");
            IBOCacheService _Cache = RootWorkItem.Services.Get<IBOCacheService>();
            var businessObject = GetBusinessObject(businessObjectFile);
            BusinessItem businessItem = new BusinessItem(businessObject);
            businessItem.Childs.Add(new SubBusinessItem());
            // With an SU code, the matching plate from the parent item is edited. Its bin is
            // copied and the location and SU-list panels are hidden.
            if (!String.IsNullOrEmpty(suCode))
            {
                LicensePlate originalSU =
                value.LicensePlates.FirstOrDefault(prp => ((String) prp["SUCode"]).Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                businessItem.LicensePlates.Add(originalSU);
                businessItem["ShowLocInfo"] = false;
                businessItem["BinCode"] = originalSU["BinCode"];
                businessItem["BinAbs"] = originalSU["BinAbs"];
                businessItem["ShowSUList"] = false;
                businessItem["EditMode"] = true;
                businessItem["DisableDelete"] = false;

                // Units of measure and line numbers are converted on the plate before the display
                // content is prepared from it.
                DocumentsTools.ChangeUoMsToInventory(value, originalSU, true);
                DocumentsTools.ChangeWmsLineNumToSU(originalSU);

                AddExistingSUController.PrepareSUContentForDisplay(businessItem, originalSU);
            }
            else
            {
                // Without an SU code, location info is shown only when the warehouse uses bins.
                if (Connection.BinEnabled(whsCode))
                {
                    businessItem["ShowLocInfo"] = true;
                }
                else businessItem["ShowLocInfo"] = false;

            }
            businessItem["WhsCode"] = whsCode;
            businessItem["TransactionWMS"] = TransactionWMS.Add;
            businessItem["QuantityBaseUnits"] = 0;
            businessItem["BaseDocEntry"] = value["BaseDocEntry"];
            var service = RootWorkItem.Services.Get<ISUTransactionService>();
            String transactionGUID = value.GetValue<String>("SUTransactionGUID");
            // The first call registers a new transaction and stores its GUID on the parent item.
            // Later calls find the GUID and point the existing transaction at the current parent
            // item.
            if (String.IsNullOrEmpty(transactionGUID))
            {
                AddOrDeleteExistingSUTransaction transaction = new AddOrDeleteExistingSUTransaction(TransactionWMS.Add, value);
                transactionGUID = service.RegisterTransaction(transaction);
                value["SUTransactionGUID"] = transactionGUID;
            }
            else
            {
                ISUTransaction transaction = service.GetTransaction(transactionGUID);
                transaction.ParentTransactionBI = value;
            }
            businessItem["SUTransactionGUID"] = transactionGUID;
            var workflow = GetWorkflow(workflowFile, businessItem);
            // The workflow editor runs only when a parent workflow ID is given.
            if (!String.IsNullOrEmpty(parentWorkflowID))
            {
                AddExistingSUWorkflowEditor editor = new AddExistingSUWorkflowEditor(workflow, parentWorkflowID, TransactionWMS.Add, false);
                editor.Edit();
            }
            var result = WebAPI.Tools.ResponseTools.GetWorkflowResponse(workflow);
            // The parent item is written back to the cache so the stored SUTransactionGUID
            // survives to the next request.
            _Cache.UpdateBO(value);

            return result;
        }
    }
}
