/*
 * Exposes PUT endpoints that check a posted BusinessItem and answer 204 No Content when it passes.
 * The field checks build their own response: they switch to 500 with a translated message when the
 * quantity is not positive or a batch or serial number is null or empty. The character checks hand
 * the value to CommonTools.Manager.CheckForbiddenCharacter. The checkpoint endpoints cast the
 * item's "TransactionWMS" entry and pass it, with a checkpoint type, the controller's Connection
 * and the Request, to CheckPointValidationManager.ExecuteValidation. Item selection first swaps in
 * the cached business object and may flag catch-weight items before validating.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class ValidationController : BaseController
    {
        [Route("api/validation/QuantityByZero")]
        [HttpPut]
        public HttpResponseMessage QuantityByZero(BusinessItem item)
        {
            // The response starts as 204 and is replaced only when the check fails.
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.NoContent);
            // Zero and negative quantities both fail; for example, Quantity 0 yields 500 with the
            // translated message.
            if (item.Header["Quantity"] <= 0)
            {
                resp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                resp.Content = new StringContent(Translator.Translate("Quantity must be greater than zero"));
            }
            return resp;
        }

        [Route("api/validation/BatchNumberIsEmpty")]
        [HttpPut]
        public HttpResponseMessage BatchNumberIsEmpty(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.NoContent);
            // Both null and "" fail, but a value made only of spaces passes.
            if (string.IsNullOrEmpty(item.Header["BatchNumber"]))
            {
                resp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                resp.Content = new StringContent(Translator.Translate("There must be Batch Number."));
            }
            return resp;
        }

        [Route("api/validation/SerialNumberIsEmpty")]
        [HttpPut]
        public HttpResponseMessage SerialNumberIsEmpty(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.NoContent);
            if (string.IsNullOrEmpty(item.Header["SerialNumber"]))
            {
                resp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                resp.Content = new StringContent(Translator.Translate("There must be Serial Number."));
            }
            return resp;
        }

        [Route("api/validation/BatchNumberCheckCharacters")]
        [HttpPut]
        public HttpResponseMessage BatchNumberCheckCharacters(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.NoContent);
            // Unlike the emptiness checks, this reads through the item's indexer rather than
            // Header. Nothing from the call is inspected, so the endpoint can only fail if
            // CheckForbiddenCharacter throws.
            string batchNumber = item["BatchNumber"];
            CommonTools.Manager.CheckForbiddenCharacter(batchNumber);

            return resp;
        }

        [Route("api/validation/SerialNumberCheckCharacters")]
        [HttpPut]
        public HttpResponseMessage SerialNumberCheckCharacters(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.NoContent);
            // The serial number is held in a variable named batchNumber; the flow matches the
            // batch character check.
            string batchNumber = item["SerialNumber"];
            CommonTools.Manager.CheckForbiddenCharacter(batchNumber);

            return resp;
        }

        #region CheckPoints

        [Route("api/validation/checkpoint/warehouseselection")]
        [HttpPut]
        public IHttpActionResult CheckpointValidationWarehouseSelection(BusinessItem bi)
        {
            // The cast requires bi["TransactionWMS"] to hold a TransactionWMS value. Null goes in
            // the slot where item selection passes its matched line.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CheckPointTypeEnum.WarehouseSelection, bi, null, null, bi.UserFields);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("api/validation/checkpoint/binselection")]
        [HttpPut]
        public IHttpActionResult CheckpointValidationBinSelection(BusinessItem bi)
        {
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CheckPointTypeEnum.BinSelection, bi, null, null, bi.UserFields);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("api/validation/checkpoint/batchselection")]
        [HttpPut]
        public IHttpActionResult CheckpointValidationBatchSelection(BusinessItem bi)
        {
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CheckPointTypeEnum.BatchSelection, bi, null, null, bi.UserFields);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("api/validation/checkpointitemselection")]
        [HttpPut]
        public IHttpActionResult CheckpointValidationItemSelection(BusinessItem bi, int wmsLineNum)
        {
            // The service comes from the RootWorkItem container. From here on, bi is the cached
            // object, so later reads use it rather than the posted body.
            IBOCacheService boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            bi = boCacheService.GetCachedBO(bi);

            var enableArea = false;
            // enableArea becomes true only when the property exists, is non-null and converts to
            // true. The Any check means a missing EnableArea property simply leaves enableArea
            // false.
            if (bi.Header.Any(p => p.Name == "EnableArea") && bi.Header["EnableArea"] != null && Convert.ToBoolean(bi.Header["EnableArea"]))
            {
                enableArea = true;
            };
            var trWms = (TransactionWMS)bi["TransactionWMS"];
            SubBusinessItemContainer line = null;

            // A line number of -1 returns 204 without running any checkpoint validation.
            if (wmsLineNum == -1)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }

            // For OutgoingReturn, or an item without child containers, the catch-weight lookup is
            // skipped and line stays null.
            if (trWms != TransactionWMS.OutgoingReturn && bi.Childs.Any())
            {
                // Only the first child container is searched, matching its WMSLineNum against the
                // query parameter.
                line = bi.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == wmsLineNum);
                string itemCode = line.GetValue<string>("ItemCode");

                var isCatchWeightItem = this.Connection.IsCatchWeightItem(itemCode);

                // A catch-weight item is rejected with an exception when area is enabled.
                // Otherwise the flag is stored in bi["CatchWeightItem"] before validation.
                if (isCatchWeightItem && enableArea)
                {
                    throw new Exception(Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode})"));
                }
                bi["CatchWeightItem"] = isCatchWeightItem;
            }

            // The matched line, or null when the lookup was skipped, is passed alongside the item.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, trWms, CheckPointTypeEnum.ItemSelection, bi, null, line, bi.UserFields);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("api/validation/checkpoint/basedocumentvalidation")]
        [HttpPut]
        public IHttpActionResult CheckpointValidationBaseDocumentSelection(BusinessItem bi)
        {
            // Base document selection follows the same pattern as warehouse, bin and batch
            // selection, differing only in the checkpoint type.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CheckPointTypeEnum.BaseDocumentSelection, bi, null, null, bi.UserFields);
            return StatusCode(HttpStatusCode.NoContent);
        }

        #endregion CheckPoints
    }
}
