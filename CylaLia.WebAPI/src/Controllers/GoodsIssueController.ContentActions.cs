/*
 * Serves the goods-issue endpoints that load document content, prepare lines for marking, and
 * carry out bin actions. Each content endpoint first asks the inventory-counting source for data
 * and falls back to the goods-issue source when that returns no lines. It then copies the
 * request's WMS instance onto the result and adjusts line or header flags before returning it. On
 * failure each action records a tagged message in the controller's error field and rethrows.
 */
using CylaLia.Base;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessActionProvider;
using CylaLia.WebAPI.Model.BusinessHandler;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.SL.InventoryCounting;
using CylaLia.WebAPI.Model.SL.InventoryGenExit;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Requests;
using CylaLia.WMS.Core.Models;
using CylaLia.WMS.Core.Requests;
using System;
using System.Linq;
using system = System;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class GoodsIssueController : BaseController
    {
        /// <summary>
        /// Holds the last failure text, prefixed GI1 to GI4 to show which action failed; it belongs
        /// to this controller instance.
        /// </summary>
        string lastErrorLog = "";

        [HttpPost]
        [Route("GoodsIssue/GetContent")]
        public BusinessItem GetContent(BusinessItemRequest request)
        {
            try
            {
                SLGoodsIssue goodsIssue = new SLGoodsIssue();
                SLInventoryCounting inventoryCounting = new SLInventoryCounting();
                BusinessItem resp = null;

                resp = inventoryCounting.GetDataForInventoryCounting(request);
                // An inventory-counting result with zero lines means the document is not a
                // counting one, so goods-issue data is loaded from the same request.
                if (resp.Lines.Count == 0)
                    resp = goodsIssue.GetDataForGoodsIssue(request);

                resp.WMSInstance = request.WMSInstance;

                resp.Lines.ForEach(prp =>
                {
                    // A line with zero open quantity is disabled unless its display quantity is
                    // "STU"; for example, OpenQuantity 0 with DisplayQty "PCS" becomes
                    // unselectable, while "STU" leaves it unchanged.
                    if (prp.Properties["OpenQuantity"] == 0
                    && prp.Properties["DisplayQty"] != "STU")
                    {
                        prp.Properties["Highlighted"] = false;
                        prp.Properties["Selectable"] = false;
                    }
                });

                return resp;
            }
            catch (Exception e)
            {
                lastErrorLog = "GI1 " + GetCallerString() + " " + e.Message;
                throw;
            }

        }

        [HttpPost]
        [Route("GoodsIssue/GetSubContent")]
        public BusinessItem GetSubContent(BusinessItem request)
        {

            SLInventoryCounting inventoryCounting = new SLInventoryCounting();
            SLGoodsIssue goodsIssue = new SLGoodsIssue();
            // These lookups run before the try block, so their exceptions are not recorded under
            // GI2.
            BusinessItem resp = inventoryCounting.GetDataForInventoryCounting(request);

            if (resp.Lines.Count == 0)
                resp = goodsIssue.GetDataForGoodsIssue(request);

            try
            {
                resp.WMSInstance = request.WMSInstance;
                resp.Lines.First().SerialNumbers.OrderBy(x => x.Properties.GetValue<int>("WMSLineNum")).ToList();
                resp.Lines.ForEach(sc =>
                {
                    // Adds an empty SUType only when no property of that name exists, compared
                    // case-insensitively, so no line gets a second one.
                    if (sc.Properties.Count(pr => pr.Name.Equals("SUType", StringComparison.InvariantCultureIgnoreCase)) == 0)
                        sc.Properties.Add(new BusinessProperty() { Name = "SUType", Value = "" });
                });

                // Clears every header property named Highlighted, matched case-sensitively.
                resp.Header.Where(prp => prp.Name.Equals("Highlighted")).ToList().ForEach(hl => hl.Value = false);

                return resp;
            }
            catch (Exception e)
            {
                lastErrorLog = "GI2 " + GetCallerString() + " " + e.Message;
                throw;
            }


        }

        [HttpPost]
        [Route("GoodsIssue/GetPossibleLinesToMarkForAction")]
        public string GetPossibleLinesToMarkForAction(BinActionLineProviderRequest request)
        {
            try
            {
                SLInventoryCounting inventoryCounting = new SLInventoryCounting();
                var raw = request.Content;
                var primaryKeys = request.Pk;

                // The counting lookup replaces Content; the original lines are kept in raw so the
                // goods-issue fallback can start from them.
                request.Content = inventoryCounting.GetDataForInventoryCounting(request.Content);
                if (request.Content.Lines.Count == 0)
                {
                    request.Content.Lines = raw.Lines;
                    SLGoodsIssue goodsIssue = new SLGoodsIssue();
                    request.Content = goodsIssue.GetDataForGoodsIssue(request.Content);
                }
                // Puts back the key list captured before the lookups.
                request.Pk = primaryKeys;

                request.Content.WMSInstance = request.WMSInstance;

                ContentArranger arranger = new ContentArranger(request.Content);
                var arrangeResult = arranger.Perform();

                // On failure the arranger's outcome is read from the shared last-error value and
                // raised as the exception text.
                if (arrangeResult.Result == false)
                    throw new Exception(CylaLia.Core.CoreBaseClass.LastError.DiString);

                return arranger.Content.ToJSON();
            }
            catch (Exception ex)
            {
                lastErrorLog = "GI3 " + GetCallerString() + " " + ex.Message;
                throw;
            }


        }

        [HttpPost]
        [Route("GoodsIssue/DoAction")]
        public ReturnItem DoAction(BinActionRequest request)
        {
            BinActionPerformer executor = null;
            ReturnItem ret = null;
            try
            {
                // The second argument to the manager and the second argument to
                // PrepareAndPerformAction are both fixed to false, and the request's partial and
                // child-assignability flags pass straight through.
                BinActionManager binActionManager = new BinActionManager(request.Release, false);
                executor = new BinActionPerformer(binActionManager);
                ret = executor.PrepareAndPerformAction(request.Content, false, request.IsPartial, request.DisableCheckingWhetherChildIsAssignableToParent);

                return ret;
            }
            catch (Exception ex)
            {
                lastErrorLog = "GI4 " + GetCallerString() + " " + ex.Message;
                // Callers receive a new exception carrying only the message text.
                throw new Exception(ex.Message);
            }
        }

    }
}
