/*
 * Serves the pick orders of manufacturing orders to a warehouse client through Web API. One
 * endpoint pages through open pick order rows taken from a configured custom query. The other
 * endpoint loads one pick order's lines and subtracts what documents of the request's WMS
 * transaction type have already picked. From the rows still open it builds a single Items child on
 * the posted business item, holding bins, licence plate batches or serials, and rows already
 * recorded. The built item is sorted, stamped with the transaction type and workflow id, returned
 * as JSON and stored in the session under its workflow id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.GRPO;
using CylaLia.Base.InventoryTransfer;
using CylaLia.Base.PopUpOptions.Timer;
using CylaLia.Base.ProductionIssue;
using CylaLia.Base.Resources;
using CylaLia.Base.Tools;
using CylaLia.ProcessForce.API.Services;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Extensions;
using CylaLia.WMS.API.Services;
using NLog;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// Returns one page of open pick order rows. Rows are read from index page*pageSize onward,
        /// up to pageSize of them: page 2 with pageSize 10 skips 20 rows and returns at most 10.
        /// The returned and total counts go into the X-Pagination header, built against the route
        /// name declared on this method.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/PickOrders/GetOpenPickOrderList", Name = "OpenPickOrderList")]
        public HttpResponseMessage GetOpenPickOrderList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var responseMessage = new HttpResponseMessage();

            var Connection = base.Connection;
            // The posted item must carry a TransactionWMS value, which selects the custom query
            // configuration together with the query type.
            TransactionWMS transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string query = CustomQueryManager.Manager.GetQuery(Connection, Request, transactionWMS, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.PickOrderOpenRows, value, null, null, value.UserFields, false);
            // With CompleteProductionIssue set, only rows with a picked quantity above zero on
            // pick orders with status 'S' remain. String.Replace prefixes every occurrence of
            // WHERE, so the condition joins each WHERE clause in the text, and a query without
            // WHERE is left unchanged.
            if (value.GetValue<bool>("CompleteProductionIssue", false)) query = query.Replace("WHERE", @"WHERE (T1.""U_PickedQty"" > 0) AND (T0.""U_Status"" = 'S') AND ");

            int rowCount;
            int totalRecords;

            List<SimpleBusinessItem> result = base.Connection.ExecuteList(query, out rowCount, out totalRecords, page * pageSize, pageSize);
            responseMessage.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "OpenPickOrderList", page, pageSize, rowCount, totalRecords));
            responseMessage.Content = new ObjectContent(typeof(SimpleBusinessItem[]), result.ToArray(), new JsonMediaTypeFormatter());
            return responseMessage;
        }

        /// <summary>
        /// Loads one pick order into the posted business item for picking. Each line's planned
        /// quantity is compared with what documents of the request's transaction type already
        /// picked for that warehouse and line. Lines with nothing left are dropped, and the rest
        /// feed a single Items child with bins or licence plate details. Rows already recorded add
        /// their open quantities and bins. The result is returned as JSON and kept in the session
        /// under the item's workflow id.
        /// </summary>
        [HttpPut]
        [Route("api/pickorders/details", Name = "pickorderdetails")]
        public HttpResponseMessage GetOpenPickOrderDetails(BusinessItem value, string id)
        {
            var responseMessage = new HttpResponseMessage();

            // A non-numeric id leaves docEntry at 0, so every query below runs for DocEntry 0,
            // while the header still stores the raw id text.
            int docEntry;
            int.TryParse(id, out docEntry);

            // The parsed int is interpolated into the SQL. Rows come back in U_LineNum order, and
            // that same value is later passed to the builders' MORLineNum filters.
            string query = $@"
SELECT 
    T1.""DocEntry"" AS ""MorDocEntry"", 
    T1.""DocNum"" AS ""MorDocNum"", 
    T0.""U_ItemCode"" AS ""ItemCode"", 
    T2.""ItemName"", 
    T0.""U_Revision"", 
    T0.""U_PlannedQty"" as ""PlannedQty"", 
    T0.""U_LineNum"" AS ""LineNum"", 
    T0.""U_BaseLineNo"" AS ""MorDocLineNum"", 
    T0.""U_SrcWhsCode"" AS ""WhsCode"", 
    T0.""U_IssuedQty"" AS ""Issued"", 
    T0.""U_PickedQty"" AS ""Picked"" 
FROM ""@CT_PF_POR1"" T0 
    INNER JOIN ""@CT_PF_OMOR"" T1 ON T0.""U_BaseEntry"" = T1.""DocEntry"" 
    INNER JOIN ""OITM"" T2 ON T0.""U_ItemCode"" = T2.""ItemCode"" 
WHERE T0.""DocEntry"" = {docEntry} ORDER BY T0.""U_LineNum""";

            value.Header["DocEntry"] = id;
            value.Header["PickOrderDocEntry"] = id;

            // Clearing the children first makes the Items child added after the loop the only one,
            // which SortLines relies on when it reads Childs[0].
            value.Childs.Clear();

            var mainSubBusinessItem = new SubBusinessItem();
            mainSubBusinessItem.Id = "Items";

            // Unlike the list endpoint, this one reads the transaction type through
            // BusinessItemTools rather than by a direct cast.
            TransactionWMS transactionWMS = BusinessItemTools.GetTransactionWMS(value);

            var items = base.Connection.ExecuteList(query, out int records);

            // get details for existing Lines
            string queryForExitingLinesIssuedQty = QueryResourceManager.GetResource("PickOrdersExistingLinesNotIssued");
            // Both resource queries take the pick order DocEntry as placeholder {0}. The first
            // yields per-line rows read for Quantity and BaseQty, and the second yields per-bin
            // rows read for BinAbsEntry, BinCode and Quantity.
            queryForExitingLinesIssuedQty = string.Format(queryForExitingLinesIssuedQty, docEntry);
            var existingItemsDetails = base.Connection.ExecuteList(queryForExitingLinesIssuedQty, out int existingItemRecords);

            string queryForbins = QueryResourceManager.GetResource("PickOrdersExistingLinesNotIssuedBins");
            queryForbins = string.Format(queryForbins, docEntry);
            var existingBinsDetails = base.Connection.ExecuteList(queryForbins, out int existingBinsRecords);

            // Becomes true at the first matched row whose Quantity exceeds BaseQty, and then stays
            // true for the rest of the loop.
            bool itemWithPickedQty = false;
            // One instance serves every row of the loop, so rows in the same warehouse go through
            // the same object.
            ControllerTools.BinEnabledCached binEnabledCached = new ControllerTools.BinEnabledCached();
            int WMSLineNum = 0;
            // Inside this lambda, return ends only the current row, acting as continue.
            items.ForEach(item =>
            {
                int lineNum = item.GetValue<int>("LineNum");

                WMSLineNum = lineNum;

                int morDocEntry = item.GetValue<int>("MorDocEntry");
                string itemCode = item.GetValue<string>("ItemCode");
                string sCode = item.GetValue<string>("WhsCode");
                decimal existingPickedMorLineQty = 0;

                // The already picked total comes from the builder of the request's transaction
                // type, filtered by the row's warehouse and line number. Any other transaction
                // type leaves it at 0.
                if (transactionWMS == TransactionWMS.GRPO)
                {
                    GoodsReceiptPOBuilder morLineFilter = new GoodsReceiptPOBuilder();
                    morLineFilter = morLineFilter.WhsCode(sCode).MORLineNum(lineNum);
                    existingPickedMorLineQty = morLineFilter.GetTotalPickedQty(base.Connection.SBODataBase.SboConnection.DiServerConnection);
                }
                else if (transactionWMS == TransactionWMS.ProductionIssue)
                {
                    ProductionIssueBuilder morLineFilter = new ProductionIssueBuilder();
                    morLineFilter = morLineFilter.WhsCode(sCode).MORLineNum(lineNum);
                    existingPickedMorLineQty = morLineFilter.GetTotalPickedQty(base.Connection.SBODataBase.SboConnection.DiServerConnection);
                }
                else if (transactionWMS == TransactionWMS.InventoryTransfer)
                {
                    InventoryTransferBuilder morLineFilter = new InventoryTransferBuilder();
                    morLineFilter = morLineFilter.WhsCode(sCode).MORLineNum(lineNum);
                    existingPickedMorLineQty = morLineFilter.GetTotalPickedQty(base.Connection.SBODataBase.SboConnection.DiServerConnection);
                }
                else if (transactionWMS == TransactionWMS.DocumentLinking)
                {
                    DocumentLinkBuilder morLineFilter = new DocumentLinkBuilder();
                    morLineFilter = morLineFilter.WhsCode(sCode).MORLineNum(lineNum);
                    existingPickedMorLineQty = morLineFilter.GetTotalPickedQty(base.Connection.SBODataBase.SboConnection.DiServerConnection);
                }

                // Example: planned 10 with 4 already picked leaves 6, so the row is kept. Planned
                // 10 with 10 or 12 picked gives 0 or -2, and the row is dropped entirely.
                decimal quantityToPick = item.GetValue<decimal>("PlannedQty") - existingPickedMorLineQty;
                if (quantityToPick <= 0)
                    return;

                // The picked value from the query (U_PickedQty) is replaced by the total the
                // builder found.
                item["Picked"] = existingPickedMorLineQty;

                // A row counts as already recorded when its MOR entry, item, warehouse (column
                // Whscode) and MOR line all match. Only the first match is used.
                var itemExisting = existingItemsDetails.FirstOrDefault(f => f.GetValue<int>("MorDocEntry") == morDocEntry && f.GetValue<string>("ItemCode") == itemCode &&
                                                                          f.GetValue<string>("Whscode") == sCode && f.GetValue<int>("MorDocLineNum") == item.GetValue<int>("MorDocLineNum"));

                // Production issue rows never become sub-item lines of their own. They contribute
                // only bin lines or plate details, and the branch ends with the return below.
                if (transactionWMS == TransactionWMS.ProductionIssue)
                {
                    if (itemExisting != null)
                    {
                        if (!itemWithPickedQty)
                            itemWithPickedQty = (0 < (itemExisting.GetValue<decimal>("Quantity") - itemExisting.GetValue<decimal>("BaseQty")));
                        // The still open recorded quantity is Quantity minus BaseQty, so 8 and 5
                        // give 3. It is written onto the query row itself.
                        item.SetValue("Quantity", itemExisting.GetValue<decimal>("Quantity") - itemExisting.GetValue<decimal>("BaseQty"));
                    }

                    // In a bin-enabled warehouse, recorded bins missing from the builder's list
                    // are appended first. Each bin then becomes its own STU line.
                    if (binEnabledCached.BinEnabled(base.Connection, sCode))
                    {
                        if (transactionWMS == TransactionWMS.ProductionIssue)
                        {
                            ProductionIssueBuilder issueBuilder = new ProductionIssueBuilder();
                            issueBuilder = issueBuilder.WhsCode(sCode).MORLineNum(lineNum);

                            List<CylaLia.Core2.DI.Inventory.BinLocationInfo> bins = issueBuilder.GetBins(base.Connection.SBODataBase.SboConnection.DiServerConnection, itemCode);

                            if (itemExisting != null)
                                bins = AddExistingBos(bins, existingBinsDetails, morDocEntry, morDocEntry, morDocEntry, lineNum, sCode);

                            foreach (var bin in bins)
                            {
                                // Each bin line takes the row's SUCode and CardCode, with the
                                // warehouse as both source and target. Bin values go into the
                                // first property container of the new line.
                                var itemSubItem = BusinessItemTools.AddLineToBusinessItem(mainSubBusinessItem, item["SUCode"], itemCode, item["WhsCode"], item["WhsCode"], item["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");
                                var prop = itemSubItem.Properties.FirstOrDefault();
                                prop.Add("BinCode", bin.BinCode);
                                prop.Add("BatchQty", bin.BOSQuantity);
                                prop.Add("BatchAvail", bin.BOSQuantity);
                                prop.Add("BinNumber", bin.BinAbsEntry);
                                prop.Add("MDAbsEntry", bin.MDAbsEntry);
                                // A negative on-hand quantity replaces the admission date with
                                // DateTime.MinValue.
                                prop.Add("AdmissionDate", bin.OnHandQty < 0 ? DateTime.MinValue : bin.AdmissionDate);
                            }
                        }
                        else
                        {
                            AddBatchNumberDetailsForMorLine(lineNum, LicensePlateManager.Manager.getMorLineLicensePlate(itemCode, 0, lineNum), mainSubBusinessItem);
                        }
                    }
                    else
                    {
                        // Warehouses without bins get the serial details of the row's licence
                        // plate instead of bin lines.
                        AddSerialNumberDetailsForMorLine(lineNum, LicensePlateManager.Manager.getMorLineLicensePlate(itemCode, 0, lineNum), mainSubBusinessItem);
                    }

                    return;

                }

                // For the other transaction types, the row becomes a line keyed by its item code,
                // holding the query row as its first property container.
                var subItem = new SubBusinessItem
                {
                    Id = item["ItemCode"].ToString()
                };

                subItem.Properties.Add(item);
                subItem["UoM"] = "SU";
                subItem["BatchManaged"] = "N";
                subItem["SUQty"] = "1";
                // As the pick order lines loader (PickOrdersController.PickOrderLinesLoader) builds a line: open is
                // planned less issued, never below zero, in the quantity format; no substitute.
                double openQty = Math.Max(0, item.GetValue<double>("PlannedQty") - item.GetValue<double>("Issued"));
                // Example: planned 10 and issued 12.5 give max(0, -2.5) = 0, while planned 10 and
                // issued 3 give 7. The value is written out and read back through the configured
                // quantity NumberFormatInfo.
                subItem["OpenQuantity"] = double.Parse(openQty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
                subItem["Substitutes"] = false;
                subItem["SubstituteSourceWMSLineNum"] = -1;

                // Example: recorded Quantity 8 with BaseQty 5 starts the line at 3, and with no
                // recorded row the line starts at 0.
                if (itemExisting != null)
                {
                    if (!itemWithPickedQty)
                        itemWithPickedQty = (0 < (itemExisting.GetValue<decimal>("Quantity") - itemExisting.GetValue<decimal>("BaseQty")));
                    subItem["Quantity"] = itemExisting.GetValue<decimal>("Quantity") - itemExisting.GetValue<decimal>("BaseQty");
                }
                else
                {
                    subItem["Quantity"] = 0;
                }

                // The line must already be in the Items child before plate details are attached,
                // because AddPlateDetails searches those lines by LineNum.
                mainSubBusinessItem.Properties.Add(subItem);

                if (binEnabledCached.BinEnabled(base.Connection, sCode))
                {
                    // For GRPO, inventory transfer and document linking in bin warehouses, the
                    // line receives the plate's batches plus the recorded bins of the same item as
                    // sub-lines.
                    if (transactionWMS == TransactionWMS.GRPO || transactionWMS == TransactionWMS.InventoryTransfer || transactionWMS == TransactionWMS.DocumentLinking)
                    {
                        AddBatchNumberDetailsForMorLine(lineNum, LicensePlateManager.Manager.getMorLineLicensePlate(itemCode, 0, lineNum), mainSubBusinessItem);
                        if (existingBinsDetails != null)
                            AddExistingBinsDetails(existingBinsDetails, subItem, morDocEntry, itemCode, sCode, lineNum);
                    }
                    else if (transactionWMS == TransactionWMS.ProductionIssue)
                    {
                        ProductionIssueBuilder issueBuilder = new ProductionIssueBuilder();
                        issueBuilder = issueBuilder.WhsCode(sCode).MORLineNum(lineNum);

                        List<CylaLia.Core2.DI.Inventory.BinLocationInfo> bins = issueBuilder.GetBins(base.Connection.SBODataBase.SboConnection.DiServerConnection, itemCode);

                        if (itemExisting != null)
                            bins = AddExistingBos(bins, existingBinsDetails, morDocEntry, morDocEntry, morDocEntry, lineNum, sCode);

                        foreach (var bin in bins)
                        {
                            var itemSubItem = BusinessItemTools.AddLineToBusinessItem(mainSubBusinessItem, subItem["SUCode"], subItem.Properties.FirstOrDefault()?.GetValue<string>("ItemCode"), item["WhsCode"], item["WhsCode"], item["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");
                            var prop = itemSubItem.Properties.FirstOrDefault();
                            prop.Add("BinCode", bin.BinCode);
                            prop.Add("BatchQty", bin.BOSQuantity);
                            prop.Add("BatchAvail", ((IBinAttributesInfo)bin).BOSOnHandQty);
                            prop.Add("BinNumber", ((IBinAttributesInfo)bin).BinAbsEntry);
                            prop.Add("MDAbsEntry", ((IBinAttributesInfo)bin).MDAbsEntry);
                            prop.Add("AdmissionDate", ((IBinAttributesInfo)bin).OnHandQty < 0 ? DateTime.MinValue : ((IBinAttributesInfo)bin).AdmissionDate);
                        }
                    }
                }
                else
                {
                    // Warehouses without bins attach the licence plate's serial details to the
                    // line instead.
                    AddSerialNumberDetailsForMorLine(lineNum, LicensePlateManager.Manager.getMorLineLicensePlate(itemCode, 0, lineNum), mainSubBusinessItem);
                }
            });

            value.Childs.Add(mainSubBusinessItem);
            // Sorting runs before licence plates are added, so plate lines always follow the
            // sorted order lines.
            SortLines(value);

            // Each posted licence plate adds one STU line built from its own SUCode and warehouse,
            // the business item's CardCode and the item code of its first child's first property.
            // Every plate therefore needs at least one child.
            List<LicensePlate> licensePlates = value.LicensePlates;
            foreach (LicensePlate licensePlate in licensePlates)
            {
                BusinessItemTools.AddLineToBusinessItem(mainSubBusinessItem, licensePlate["SUCode"], licensePlate.Childs[0].Properties.FirstOrDefault()?["ItemCode"],
                    licensePlate["WhsCode"], licensePlate["WhsCode"], value["CardCode"], "1", "STU", "SU", -1, -1, 0, 0, 0, "", "1");
            }

            // Every line in Items is stamped with the transaction type and the workflow id,
            // including bin and plate lines.
            mainSubBusinessItem.Properties.ForEach(prp =>
            {
                prp.Add("TransactionWMS", transactionWMS);
                prp.Add("ProcessForceProcessID", value.WorkflowID);
            });
            // The timer checkpoint runs only after all lines are built, with the current time
            // passed as its moment.
            PopUpTimerManager.Manager.PreparingDataToUseTimer(base.Connection, value, null, null, transactionWMS, CheckPointTimerEnum.AfterPrepareDataToUse, DateTime.Now);
            responseMessage.StatusCode = HttpStatusCode.OK;
            responseMessage.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            // The same object that is returned is stored in the session, keyed by WorkflowID.
            base.Session.Set(value.WorkflowID, value);
            Log.Info("end GetOpenPickOrderDetails, id={0}, docEntry={1}", id, value["DocEntry"]);

            return responseMessage;
        }

        /// The bins already recorded for the order line (the not-issued rows of the pick order) that the list lacks, added to it.
        private static List<CylaLia.Core2.DI.Inventory.BinLocationInfo> AddExistingBos(List<CylaLia.Core2.DI.Inventory.BinLocationInfo> bins, List<SimpleBusinessItem> existingBins,
            int morDocEntry, int baseEntry, int pickEntry, int lineNum, string whsCode)
        {
            // Rows match on MOR entry, line and warehouse, and a row whose BinAbsEntry is already
            // listed is skipped. The check runs as each row is reached, so a second row for a bin
            // just added is skipped too. With rows for bins 7, 7 and 9 and bin 9 already listed,
            // only one entry for 7 is added. The recorded Quantity fills the on-hand, BOS and BOS
            // on-hand quantities.
            foreach (var row in ExistingBinRows(existingBins, morDocEntry, lineNum, whsCode).Where(r => !bins.Any(b => b.BinAbsEntry == r.GetValue<int>("BinAbsEntry"))))
                bins.Add(new CylaLia.Core2.DI.Inventory.BinLocationInfo { BinAbsEntry = row.GetValue<int>("BinAbsEntry"), BinCode = row.GetValue<string>("BinCode"),
                    OnHandQty = row.GetValue<double>("Quantity"), BOSQuantity = row.GetValue<double>("Quantity"), BOSOnHandQty = row.GetValue<double>("Quantity") });
            // The same list that was passed in is returned, now extended.
            return bins;
        }

        /// The bins already recorded for the order line, as bin allocations of the line.
        private static void AddExistingBinsDetails(List<SimpleBusinessItem> existingBins, SubBusinessItem line, int morDocEntry, string itemCode, string whsCode, int lineNum)
        {
            // Unlike AddExistingBos, rows here must also match the item code. Each matching row
            // becomes one sub-line of the given line.
            foreach (var row in ExistingBinRows(existingBins, morDocEntry, lineNum, whsCode).Where(r => r.GetValue<string>("ItemCode") == itemCode))
            {
                var bin = new SubBusinessItemContainer();
                bin.Add("BinAbsEntry", row.GetValue<int>("BinAbsEntry"));
                bin.Add("BinCode", row.GetValue<string>("BinCode"));
                bin.Add("Quantity", row.GetValue<double>("Quantity"));
                ((SubBusinessItemContainer)line).SubLines.Add(bin);
            }
        }

        /// <summary>
        /// The match keys are MorDocEntry, LineNum and the column spelled Whscode. String equality
        /// here is ordinal and case-sensitive.
        /// </summary>
        private static IEnumerable<SimpleBusinessItem> ExistingBinRows(List<SimpleBusinessItem> existingBins, int morDocEntry, int lineNum, string whsCode) =>
            existingBins.Where(r => r.GetValue<int>("MorDocEntry") == morDocEntry && r.GetValue<int>("LineNum") == lineNum && r.GetValue<string>("Whscode") == whsCode);

        /// The batches of the order line's licence plate, as sub-lines of the line.
        private static void AddBatchNumberDetailsForMorLine(int lineNum, LicensePlate plate, SubBusinessItem items) => AddPlateDetails(lineNum, plate, items);

        /// The serial numbers of the order line's licence plate, as sub-lines of the line.
        private static void AddSerialNumberDetailsForMorLine(int lineNum, LicensePlate plate, SubBusinessItem items) => AddPlateDetails(lineNum, plate, items);

        /// <summary>
        /// Attaches a clone of every property container from every child of the plate to the last
        /// Items line whose LineNum matches. Cloning keeps the plate's own containers separate from
        /// the line. If no line matches, nothing is added.
        /// </summary>
        private static void AddPlateDetails(int lineNum, LicensePlate plate, SubBusinessItem items)
        {
            var line = items.Properties.LastOrDefault(p => p.GetValue<int>("LineNum") == lineNum);
            if (line != null)
                line.SubLines.AddRange(plate.Childs.SelectMany(c => c.Properties).Select(p => (SubBusinessItemContainer)p.Clone()));
        }

        private static void SortLines(BusinessItem value)
        {
            // Lines sort first by their Completed text, with a missing value first because the
            // default string ordering puts null lowest, and then by LineNum. OrderBy is stable, so
            // lines with equal keys keep the order in which they were built.
            var list = value.Childs[0].Properties.OrderBy(f => f.Properties.GetValue<string>("Completed")).ThenBy(prp => prp.Properties.GetValue<int>("LineNum")).ToList();
            // Clearing and refilling keeps the same Properties list instance inside the child.
            value.Childs[0].Properties.Clear();
            value.Childs[0].Properties.AddRange(list);
        }
    }
}
