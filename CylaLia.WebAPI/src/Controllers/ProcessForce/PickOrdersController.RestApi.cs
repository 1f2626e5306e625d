/*
 * Serves ProcessForce pick orders over a Web API: listing, single-value lookup, batch and bin
 * queries, line confirmation and highlight toggling. GetList pulls pick orders through the
 * ProcessForce service and fills in missing display properties, and it shapes them differently for
 * a GET request than for any other HTTP method, such as the POST that reaches it through
 * FilterByOrder. Confirm reads one pick-line confirmation from the request body and caps its
 * quantity against bin stock. It then builds an order-confirmation object and a queue of commands,
 * and passes them with one or two queued operations to the connector's Execute. Every action goes
 * through the conn connection.
 */
using CylaLia.Base;
using CylaLia.Base.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.BinManagementExtensions.Decorators;
using CylaLia.Base.Extensions.ManufacturingExtensions.Decorators;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.ProcessForce.Connection;
using CylaLia.Base.Services;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.CommandHandling;
using CylaLia.WebAPI.Model.BusinessItem.Confirms;
using CylaLia.WebAPI.Model.BusinessItem.OrderConfirmBarcodeBuilders;
using CylaLia.WebAPI.Model.Helpers;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.ProcessForce.Services;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        [HttpGet]
        public SubBusinessItemContainer GetList(int detailsCounterInquiry = 0)
        {
            // The statistics hook is optional; when no handler is registered, or it returns null,
            // the request path is simply not counted.
            var itemInquiryEvent = CylaLia.WebAPI.Model.Helpers.StatisticsHelper.CounterInquiryEvent?.Invoke();
            if (itemInquiryEvent != null) itemInquiryEvent[Request.RequestUri.AbsolutePath] = Cnt;

            var cnProcessForceSource = ((CylaLia.Base.Connection.ConnectionProcessForceSource)conn);
            var resList = ProcessForceService.GetPickOrders(cnProcessForceSource.CompanyService,
                cnProcessForceSource.CompanyService.ProductionEngine.Filters.OrdersFilters,
                detailsCounterInquiry);

            // The branch depends on the HTTP method of the live request, not on the action called,
            // so FilterByOrder (a POST) gets the line-level shape from the else branch.
            if (System.Web.HttpContext.Current.Request.HttpMethod == "GET")
            {
                resList.ForEach(itm =>
                {
                    // A default HighlightColor is added only when no property name starts with
                    // that prefix; the unchecked cast turns 0xFFFFFFFF into the int -1 instead of
                    // a compile-time overflow error.
                    if (!itm.Properties.Exists(prp =>
                            prp.Name.StartsWith("HighlightColor")))
                        itm.Properties["HighlightColor"] = unchecked((int)0xFFFFFFFF);
                });


                var pickOrdersResult = new SubBusinessItemContainer();
                pickOrdersResult.Details.AddRange(resList);

                return pickOrdersResult;
            }
            else
            {
                resList.ForEach(line =>
                {
                    // Each missing property is defaulted before use, so existing values from the
                    // service are kept; WMSLineNum falls back to the line's own LineId.
                    if (!line.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                        line.Properties["Highlighted"] = false;
                    if (!line.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                        line.Properties["WMSLineNum"] = line.Properties.GetValue<int>("LineId");
                    // OpenQuantity is always overwritten, even if present, with OpenQuantity minus
                    // Quantity; for example 10 open and 4 picked gives 6.
                    line.Properties["OpenQuantity"] = (double)(line["OpenQuantity"] - line["Quantity"]);


                    if (!line.Properties.Exists(prp => prp.Name.Equals("Location")))
                    {
                        // A bin location is used only when every bin allocation carries a LineId
                        // and one of them matches this line; otherwise the warehouse code stands
                        // in as the location.
                        if (line.BinAllocations.All(k => k.Properties.Exists(w => w.Name.EqualsICIC("LineId"))) &&
                            line.BinAllocations.Exists(prp => prp.Properties["LineId"] == line.Properties["LineId"]))
                        {
                            var bin = line.BinAllocations
                                ?.FirstOrDefault(prp => prp.Properties["LineId"] == line.Properties["LineId"]);
                            // The first matching allocation gives the bin entry, which is resolved
                            // to its bin code for display and also kept as BinAbs.
                            line.Properties["Location"] = conn.BinCode(bin.GetValue<int>("BinAbsEntry"));
                            line.Properties["BinAbs"] = bin.GetValue<int>("BinAbsEntry");
                        }
                        else
                        {
                            line.Properties["Location"] = line.Properties["WhsCode"];
                        }
                    }

                    if (!line.Properties.Exists(prp => prp.Name.Equals("DisplayQty")))
                    {
                        // The quantity is formatted with the configured quantity number format so
                        // it shows the same way as other quantities.
                        line.Properties["DisplayQty"] = line["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    }

                });
                var pickOrdersList = new SubBusinessItemContainer();
                pickOrdersList.Details.AddRange(resList);
                return pickOrdersList;
            }
        }

        [HttpPost]
        public ExpandoObject Find(dynamic data)
        {
            // DocType names the table and ItemCode names the column to read; DocEntry is an int,
            // so it is written into the query as a plain number.
            string itemCode = data.ItemCode;
            string docType = data.DocType;
            int docEntry = data.DocEntry;
            var xpo = new ExpandoObject();
            // The table name must be letters, digits, underscores or @, optionally wrapped in
            // double quotes; anything else returns an empty object with no query run.
            if (!Regex.IsMatch(docType ?? string.Empty, "^(?:[A-Za-z0-9_@]+|\"[A-Za-z0-9_@]+\")$"))
                return xpo;
            // Doubling any double quote keeps the column name inside its quoted identifier.
            string column = (itemCode ?? string.Empty).Replace("\"", "\"\"");
            string query =
                $"SELECT T0.\"{column}\" FROM {docType} T0 where T0.\"DocEntry\" = {docEntry}  group by T0.\"{column}\"";
            var statement = conn.Execute(query);
            if (statement.RowCount > 0)
            {
                object value = statement.Fields.Item(0).Value;
                // When the first row's value is an empty string, the column name itself is
                // returned in its place.
                if (value.ToString().Equals(""))
                    value = statement.Fields.Item(0).Name;
                ((IDictionary<string, object>)xpo)["ItemCode"] = value;
            }

            return xpo;
        }

        [HttpPost]
        public SubBusinessItemContainer FilterByOrder(dynamic data)
        {
            int docEntry = data.DocEntry;
            // The DocEntry from the body is passed to Filter on the full pick-order list built by
            // GetList.
            return GetList().Filter(docEntry);
        }

        [HttpGet]
        public SubBusinessItemContainer GetBatches(int docEntry, int lineId)
        {
            var batches = new SubBusinessItemContainer();
            // The batches for one pick-order line are copied into a fresh container.
            ActionServiceFactory.GetActionService(conn).ProcessForceConnector
                .GetBatchesForPickOrderLine(docEntry, lineId).ToList()
                .ForEach(x => batches.Details.Add(x));
            return batches;
        }

        [HttpGet]
        public SubBusinessItemContainer GetBins(int docEntry, int lineId)
        {
            var sl_v_log = ActionServiceFactory.GetActionService(conn)
                .ProcessForceConnector.GetWMSPendingLinesForPickOrderLine(docEntry, lineId);
            var bins = new SubBusinessItemContainer();
            sl_v_log.ToList().ForEach(bins.Details.Add);
            return bins;
        }

        [HttpGet]
        public SubBusinessItemContainer GetBins(int wmsLineNum)
        {
            // The overload keyed by WMS line number returns the connector's container as it is,
            // without copying.
            var sl_v_log = ActionServiceFactory.GetActionService(conn)
                .ProcessForceConnector.GetWMSPendingLines(wmsLineNum);
            return sl_v_log;
        }

        [HttpGet]
        public SubBusinessItemContainer GetBatches(int wmsLineNum)
        {
            return ActionServiceFactory.GetActionService(conn)
                .ProcessForceConnector
                .GetBatchesForPickOrder(wmsLineNum);
        }

        [HttpPost]
        public SubBusinessItemContainer Confirm(ExpandoObject objOperation)
        {

            dynamic data = objOperation;
            Commands commands = new CylaLia.WebAPI.Model.BusinessItem.CommandHandling.Commands();




            int docEntry = data.DocEntry;
            int lineId = data.LineId;
            double quantity = data.Quantity;
            double whsQuantity = data.WHSTransactionQty;
            int binAbs = data.BinAbsEntry;
            bool completionConfirm = data.CompleteQuantityConfirm;
            string whsCode = data.WhsCode;
            string manageByBin = data.ManageByBins;// "tYES"
            // The dynamic fields above and the parsed BusinessItem both come from the same request
            // body; later steps mix the locals and the header values.
            BusinessItem from = GetRequestBody(objOperation);
            bool canBeConfirmedWithLooseOfAuthorisation = false;
            // Moving other batches applies only when the header has MoveAllOtherBatch and its
            // value is true.
            bool moveAllOtherBatches = from.Header.Properties.Exists(x => x.Name.EqualsICIC("MoveAllOtherBatch")) &&
                from.Header["MoveAllOtherBatch"] as dynamic;

            if (moveAllOtherBatches)
            {
                


                if (!from.Header.Properties.Exists(w => w.Name.EqualsICIC("MoveAllOtherBatches")))
                {
                    from.Header["MoveAllOtherBatches"] = "N";
                }

                // The separate MoveAllOtherBatches flag defaults to "N", so confirming without
                // quantity is allowed only when it is explicitly "Y".
                canBeConfirmedWithLooseOfAuthorisation = ("Y".Equals(from.Header["MoveAllOtherBatches"].ToString())) && moveAllOtherBatches;
            }

            // Both flags are cleared when there are no details, or when the detail quantities for
            // this line do not add up to the header's WHS transaction quantity.
            if (!ValidateBatchSize(from, lineId))
            {
                moveAllOtherBatches = false;
                canBeConfirmedWithLooseOfAuthorisation = false;
            }


            int usedWHS;
            DateTime? dateFilter;
            // The pick-order line is looked up by the header's WMSLineNum; the warehouse it
            // returns is used below for the bin stock query.
            ActionServiceFactory
                .GetActionService(conn).ProcessForceConnector
                .GetPickOrderLine(Convert.ToInt32(
                        from.Header["WMSLineNum"])
                    , out usedWHS, out dateFilter);

            // Remaining-value fields default to zero so later steps can read them without
            // checking.
            if (!from.Header.Properties.Exists(w => w.Name.EqualsICIC("BinRemValue")))
            {
                from.Header["BinRemValue"] = 0.0;
            }
            if (!from.Header.Properties.Exists(w => w.Name.EqualsICIC("RemValue")))
            {
                from.Header["RemValue"] = 0.0;
            }

            // Bin quantities are computed only when other batches are moved and a non-zero
            // quantity is confirmed.
            if (moveAllOtherBatches && quantity != 0)
            {
                ActionServiceFactory
                    .GetActionService(conn).StorageMovesConnector
                    .ComputeQuantitiesForBins(from);
            }
            // A missing ManageByBins is treated the same as "tYES".
            if (from.Header["ManageByBins"] == null || from.Header["ManageByBins"].ToString() == "tYES")
            {
                var binItemsQty = conn.BinItemsQty(usedWHS, from.Header.GetValue<int>("BinAbs"), from.Header.GetValue<string>("ItemCode"), (int?)from.Header.GetValue<int>("WMSLineNum"));
                if (from.Details.Any() && !from.Header.Properties.Exists(h => h.Name.EqualsICIC("RemQuantity")))
                {
                    // A negative bin stock is stored as 0.
                    from.Header["RemQuantity"] = binItemsQty <= 0 ? 0 : binItemsQty;
                }
                if (from.Details.Any() && !from.Header.Properties.Exists(h => h.Name.EqualsICIC("MoveAllOtherBatch")))
                {
                    from.Header["MoveAllOtherBatch"] = false;
                }
                if (!from.Header.GetValue<bool>("MoveAllOtherBatch") && from.Header.Properties.Exists(h => h.Name.EqualsICIC("RemQuantity")))
                {
                    if (from.Header.GetValue<double>("RemQuantity") >= 0)
                    {
                        // The confirmed quantity is capped by the size of RemQuantity, whatever
                        // its sign: 8 with RemQuantity 5 gives 5, and 8 with RemQuantity -3 gives
                        // 3.
                        quantity = Math.Min(quantity, Convert.ToDouble(from.Header.GetValue<double>("RemQuantity")));
                    }
                    else
                    {
                        quantity = Math.Min(quantity, Convert.ToDouble(0 - from.Header.GetValue<double>("RemQuantity")));
                    }
                }
                // RemQuantity becomes the bin stock left after this quantity, never below zero; a
                // stock of 12 and a quantity of 5 gives 7.
                from.Header["RemQuantity"] = binItemsQty - quantity <= 0 ? 0 : binItemsQty - quantity;
            }

            if (moveAllOtherBatches)
            {
                // The header is cloned without details, and each other line of the order is added
                // with zeroed quantities and the request's warehouse and bin settings.
                var tmpFrom = from.Clone<BusinessItem>();
                tmpFrom.Details.Clear();
                // lineIds starts with the confirmed line, so bin setup below covers that line and
                // every other line being moved.
                List<int> lineIds = new List<int>();
                lineIds.Add(lineId);
                var otherLines = from.Details.FindAll(w => !w.Properties["LineId"].Equals(lineId));
                foreach (var line in otherLines)
                {
                    var lineTemp = line.Clone<SubBusinessItemContainer>();
                    lineTemp.Header["WHSTransactionQty"] = 0;
                    lineTemp.Header["ProductionWHS"] = whsCode;
                    lineTemp.Header["BinRemValue"] = 0;
                    lineTemp.Header["RemQuantity"] = 0;
                    lineTemp.Header["CompleteQuantityConfirm"] = false;
                    lineTemp.Header["whsCode"] = whsCode;
                    lineTemp.Header["ManageByBins"] = manageByBin;



                    tmpFrom.Details.Add(lineTemp);
                    lineIds.Add(lineTemp.Properties.GetValue<int>("LineId"));

                }

                var boConfirmsModule = Model.BO.ManagerBO.FindOrRegister<CylaLia.ProcessForce.Model.BusinessObjects.Confirms.IOrderConfirm>();



                var orderConfirm = from.ParseToSAPBusinessObject<CylaLia.ProcessForce.API.Model.Confirms.OrderConfirmQuantity>(boConfirmsModule);
                orderConfirm.ManageByBins = manageByBin;
                if (manageByBin == "tYES")
                    orderConfirm.SetupFromPickOrderLines(lineIds.ToArray());
                orderConfirm.ProductionWHS = whsCode;
                orderConfirm.CompleteQtyConfirm = completionConfirm;
                orderConfirm.CanConfirmWithoutAnyQuantity = canBeConfirmedWithLooseOfAuthorisation;
                bool useBatches = false;

                // Queue order matters: the multi-confirmation command runs before the final
                // CreateConfirmationCommand.
                commands.Commands.Enqueue(new CreateMultipleConfirmationsCommand(tmpFrom.Header, from, orderConfirm, tmpFrom.Details, useBatches, false));
                commands.Commands.Enqueue(new CreateConfirmationCommand());


            }
            else
            {
                var boConfirmsModule = Model.BO.ManagerBO.FindOrRegister<CylaLia.ProcessForce.Model.BusinessObjects.Confirms.IOrderConfirm>();
                var orderConfirm = from.ParseToSAPBusinessObject<CylaLia.ProcessForce.API.Model.Confirms.OrderConfirmQuantity>(boConfirmsModule);
                orderConfirm.ManageByBins = manageByBin;
                if (manageByBin == "tYES")
                    orderConfirm.SetupFromPickOrderLines(new int[] { lineId });
                orderConfirm.ProductionWHS = whsCode;
                orderConfirm.CompleteQtyConfirm = completionConfirm;
                orderConfirm.CanConfirmWithoutAnyQuantity = canBeConfirmedWithLooseOfAuthorisation;
                bool useBatches = false;

                // Without batch moves, an empty header and an empty detail list are passed, so
                // only the request item and the order confirmation carry data.
                commands.Commands.Enqueue(new CreateMultipleConfirmationsCommand(new CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase()
                {
                    Header = new BusinessProperties(),
                    Details = new List<CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase>()
                }, from, orderConfirm, new List<CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase>(), useBatches));
                commands.Commands.Enqueue(new CreateConfirmationCommand());
            }








            Queue queue = new Queue();
            if (moveAllOtherBatches)
            {
               

                // The other lines become their own operation, with zeroed quantities and the
                // shared warehouse and bin settings, and they are queued ahead of the original
                // request.
                var from1 = from.Clone<BusinessItem>();

                from1.Header.Properties.Replace("WHSTransactionQty", 0);
                from1.Header.Properties.Replace("ProductionWHS", whsCode);
                from1.Header.Properties.Replace("BinRemValue", 0);
                from1.Header.Properties.Replace("RemQuantity", 0);
                from1.Header.Properties.Replace("CompleteQuantityConfirm", false);
                from1.Header.Properties.Replace("whsCode", whsCode);
                from1.Header.Properties.Replace("ManageByBins", manageByBin);

                from1.Details = from1.Details.FindAll(w => !w.Properties["LineId"].Equals(lineId));


                var operation1 = (ExpandoObject)(dynamic)from1.ToDynamic();
                queue.Enqueue(operation1);
                // Details moved into the extra operation are removed from the request item, so its
                // remaining details decide whether the original operation is queued as well.
                from.Details.RemoveAll(w => from1.Details.Exists(k => k.Properties["LineId"].Equals(w.Properties["LineId"])));

            }
            if (from.Details.Count > 0)
            {
                queue.Enqueue(objOperation);
            }
            // The queued operations, the commands and the request item are run together as one
            // pick-order transaction.
            return ActionServiceFactory
                .GetActionService(conn)
                .ProcessForceConnector
                .Execute(queue, Model.BusinessItem.TransactionTypes.PickOrder, false, commands, from);
        }

        private bool ValidateBatchSize(BusinessItem from, int lineId)
        {
            // With no details there is nothing to check, so this returns false.
            if (from.Details.Count <= 0) return false;

            // Details are matched on LineNum against the confirmed line id, their quantities are
            // summed, and the sum must equal the header's WHS transaction quantity exactly.
            var batchSum = from.Details.Where(c =>
                c["LineNum"] == lineId).ToList().Sum(d => d.GetValue<double>("Quantity"));
            return batchSum == from.Header["WHSTransactionQty"];
        }

        [HttpPost]
        public ResultStatus ChangeHighlightStatus(dynamic data)
        {
            string xPath = data.xPath;
            // The posted string is turned into a business item, reloaded by key, has the header's
            // Highlighted value copied onto each detail line, and is then saved back.
            var from = xPath.GetFromXML();
            from.ToSAPBusinessObject(Model.BO.ManagerBO.MainBO).GetByKey();
            from.Details.ForEach(itm =>
            {
                itm.Properties["Highlighted"] = (bool)from["Highlighted"];
            });
            from.ToSAPBusinessObject(Model.BO.ManagerBO.MainBO).Update();

            // Success is returned whenever the calls above complete without throwing.
            return new ResultStatus() { Status = ResultStatus.StatusResult.Success, Message = "" };
        }

    }
}
