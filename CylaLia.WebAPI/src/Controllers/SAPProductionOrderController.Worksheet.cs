/*
 * Serves production orders looked up by pick number: a header view and a per-line worksheet for
 * production receipt. Every endpoint starts with CheckHeaderAndReturnError, which finds the one
 * order with that pick number and fills the caller's BusinessItem with its extra-field values.
 * GetWorksheetBI then rebuilds each line with the quantity still to be received, bin and
 * extra-field data. ManuallySplittedWorksheet reuses that worksheet and trims the lines of one
 * item code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Core.DI.Database;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UDOs;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Host;
using CylaLia.Tools.Documents;
using CylaLia.Model.Base;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [Route("api/productionorders")]
  
    public partial class SAPProductionOrderController : BaseController
    {
        [HttpGet]
        [Route("api/productionorders/{pickno}")]
        public HttpResponseMessage Get(int pickno)
        {
            // Passing checkLines as true here makes the header check throw when any order line has
            // no ItemCode, rather than return a response.
            var item = new BusinessItem();
            var testError = CheckHeaderAndReturnError(pickno, ref item, true);
            return testError == null ? Request.CreateResponse(HttpStatusCode.OK, item) : testError;
        }

        [HttpGet]
        [Route("api/productionorders/{pickno}/worksheet")]
        public HttpResponseMessage Worksheet(int pickno)
        {
            // An empty id list means every line is kept.
            var item = GetWorksheetBI(pickno, new int[] { });
            return item != null ? Request.CreateResponse(HttpStatusCode.OK, item) : Request.CreateResponse(HttpStatusCode.NotFound, "Production Order with pickno " + pickno + " dose not exist!");
        }


        public BusinessItem GetWorksheetBI(int pickno, IEnumerable<int> lineIds)
        {
            var item = new BusinessItem();

            // The returned response is dropped, so a duplicate pick number and a missing order
            // both become null and reach the caller as NotFound.
            if (CheckHeaderAndReturnError(pickno, ref item) != null)
                return null;
 
            string receiptedString = conn.Localization.TextByLID("Receipted");

          
            TransactionWMS transactionWMS = (TransactionWMS)GetActiveObjectAsEnum((int)Consts.WebAPIObjects.Documents) ;
            // Holds bin-enabled lookups per warehouse so repeated warehouses across lines are
            // checked once.
            ControllerTools.BinEnabledCached binEnabledCached = new ControllerTools.BinEnabledCached();
            #region  Header Properties
            item.Header.Properties.Add(new BusinessProperty
            {
                Name = "CardCode",
                Value = item.Header.GetValue<string>("CardCode")
            });
            item.Header.Properties.Add(new BusinessProperty
            {
                Name = "CardName",
                Value = item.Header.GetValue<string>("CardName")
            });
            #endregion

            #region  Lines
            // The filter is lazy and runs once in ToList below; lines whose LineId is not listed
            // are removed from the item itself.
            var lines = item.Lines.Where(bn => lineIds.Count() == 0 || lineIds.Contains(bn.GetValue<int>("LineId")));
            item.Lines.Lines = lines.ToList<SubBusinessItem>();
            foreach (var subBusinessItem in item.Lines.Lines)
            {
                // The order data of each line is read from that line's last property.
                var order = new SimpleBusinessItem(subBusinessItem.Properties.Last());

                double plannedQty = order.Header.GetValue<double>("PlannedQty");
                double receipted = order.Header.GetValue<double>("ReceiptedQty");
                // Remaining quantity is planned minus receipted, clamped at zero: planned 10 and
                // receipted 4 gives 6, while receipted 12 gives -2, then 0.
                plannedQty = plannedQty - receipted;

                if (plannedQty < 0)
                    plannedQty = 0;

                // Both quantity strings have the form "0/remaining", for example "0/6".
                BusinessItemTools.AddLineToBusinessItem(subBusinessItem, order.Header["ItemCode"], order.Header["ItemCode"], order.Header["WhsCode"], "", order.Header["CardCode"],
                                                 string.Format("{0}/{1}", 0.ToString(), plannedQty.ToString()), order.Header["UoM"], "IT", -1, -1, 0, plannedQty, 0, string.Format("{0}/{1}", 0.ToString(), plannedQty.ToString()), "0", CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, order.Header["ItemCode"]));

                // Reads the line's last property again, after the call above, and extends it with
                // order and receipt details.
                var latestManageItem = subBusinessItem.Properties.Last();
                latestManageItem.Properties.Add(new BusinessProperty { Name = "DocEntry", Value = order.Header["DocEntry"] });
                latestManageItem.Properties.Add(new BusinessProperty { Name = "Receipted", Value = string.Format("{0}: {1}", receiptedString, receipted) });
                latestManageItem.Properties.Add(new BusinessProperty { Name = "ReceiptedQty", Value = receipted });
                // PlannedQty here holds the remaining quantity computed above, not the order's
                // original planned quantity.
                latestManageItem.Properties.Add(new BusinessProperty { Name = "PlannedQty", Value = plannedQty });
                BusinessItemTools.AddFirstLocationProperty(transactionWMS, latestManageItem, Connection, latestManageItem["ItemCode"], latestManageItem["WhsCode"], binEnabledCached.BinEnabled(conn, latestManageItem["WhsCode"]));

                // Extra fields are loaded with the ProductionReceipt transaction, not the
                // transaction read from the Documents object above.
                CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.ProductionReceipt, item, latestManageItem, conn);
            }
            #endregion
            return item;
        }
    
        [HttpGet]
        [Route("api/productionorders/{pickno}/worksheet/manuallysplitted")]
        public HttpResponseMessage ManuallySplittedWorksheet(int pickno,string itemCode)
        {
            var item = GetWorksheetBI(pickno, new int[] { });
            if (item != null)
            {
                 // Item codes match case-insensitively. Only properties with ManBtchNum true and
                 // no CodeBars value survive on each matching line. Other lines stay unchanged.
                 item.Lines.Lines
                    .Where(pr => pr["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                    .ToList()
                    .ForEach(itemLine => {
                        itemLine.Properties = itemLine.Properties.Where(pr => pr.GetValue<bool>("ManBtchNum") == true && pr.GetValue<string>("CodeBars") == null).ToList();
                    });
            }
            // When the worksheet cannot be built the response is still OK, with a null body.
            return Request.CreateResponse(HttpStatusCode.OK, item);
        }
      
       
        #region other functions 
      
        /// <summary>
        /// Returns null on success and an error response otherwise; bi is replaced only after
        /// exactly one order matches.
        /// </summary>
        private HttpResponseMessage CheckHeaderAndReturnError(int pickno, ref BusinessItem bi, bool checkLines = false)
        {
            var productionOrders = query<CylaLia.Model.Base.BusinessObjects.IProductionOrdersBO>()
                .Where(pr => pr.PickNumber == pickno).ToList();


            // The result is materialized first so it can be counted; more than one order with the
            // same pick number is rejected before any data is loaded.
            if (productionOrders.Count() > 1)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, "More than 1 Production Order with pickno " + pickno + " exist!");
            }
            var productionOrder = productionOrders.FirstOrDefault();

            if (productionOrder == null)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound, "Production Order with pickno " + pickno + " dose not exist!");
            }

            TransactionWMS transactionWMS = (TransactionWMS)GetActiveObjectAsEnum((int)Consts.WebAPIObjects.Route);
            // The whole BusinessItem comes from the extra-field reader for the Route transaction,
            // which gives GetWorksheetBI the header and lines it reads.
            bi = CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToBusinessItem(transactionWMS, productionOrder, conn);

            // Lines are ordered by TreeType, then LineNum. This list is only validated and is not
            // attached to bi.
            var productionOrderLines = query<CylaLia.Model.Base.BusinessObjects.IProductionOrderLinesBO>()
               .Where(pr => pr.ParentKey == productionOrder.DocEntry)
               .OrderBy(pr => pr.TreeType)
               .ThenBy(pr => pr.LineNum).ToList();

            productionOrderLines.ForEach(p =>
            {
                // Throws on the first line with a null ItemCode when checkLines is set; with
                // checkLines false the loop has no effect.
                if (checkLines && p.ItemCode == null)
                {
                    throw new Exception(conn.Localization.TextByLID("TheBOMTemplateCannotBeAssigned"));
                }
            });
            
            return null;
        }
        #endregion
    }
}
