/*
 * Counts the contents of one storage unit (SU) into an existing stock counting document and
 * records the SU so it cannot be counted twice. The request first looks up the register header
 * tied to the document and rejects an SU already listed there, then loads the SU as a license
 * plate and runs the check point validation. Under a request-keyed lock it loads the counting
 * document, merges each content row of the SU into the counting lines by item, warehouse and bin,
 * adds batch or serial detail, saves the document and writes the SU into the register.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CheckPointValidation;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : BaseController
    {
        [HttpPost]
        [Route("api/stockcounting/{docEntry}/countsu/{suCode}", Name = "savesucontent")]
        public HttpResponseMessage AddSUToStockCount(int docEntry, string suCode)
        {
            // Returned unchanged on success, so a successful call answers 200 with no body.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // Single quotes are doubled so the SU code can sit inside the quoted SQL literals
            // below.
            var safeSuCode = suCode?.Replace("'", "''");
            // Finds the register header for this document and the fixed target type 1470000065;
            // the result is null or empty when no SU has been registered yet, and it is passed on
            // as is to SaveSUInventoryRegister.
            var transaction = Connection.ExecuteScalar<string>(string.Format("SELECT \"Code\" FROM \"@CT_WMS_OIRG\" WHERE \"U_TrgDocEnt\" = {0} AND \"U_TrgDocType\" = {1}", docEntry, 1470000065));
            BusinessItem logObject = new BusinessItem();

            if (!string.IsNullOrEmpty(transaction))
            {
                // Counts register lines under this document whose license plate code equals the SU
                // code.
                var existingSU = Connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""@CT_WMS_OIRG"" T0 INNER JOIN ""@CT_WMS_IRG1"" T1 ON T0.""Code"" = T1.""Code"" WHERE T0.""U_TrgDocEnt"" = {0} AND T0.""U_TrgDocType"" = 1470000065 AND  T1.""U_LplCode"" = '{1}'", docEntry, safeSuCode));
                if (existingSU > 0)
                {
                    // Returns before any validation or document change, so a repeated SU leaves
                    // the counting untouched.
                    return ResponseTools.GetErrorResponse(@"SU was already counted");
                }
            }

            // These two values form the log object handed to the check point validation below.
            logObject["SUCode"] = suCode;
            logObject["DocEntry"] = docEntry;

            var licensePlate = LicensePlateManager.GetLicensePlate(Connection, suCode, false);

            //Check Point
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.StockCounting, CheckPointTypeEnum.StockCountingSUValidation, logObject, licensePlate);
            // All reading and updating of the counting document happens inside the lock that
            // LockObject returns for this request.
            lock (LockObject(Request))
            {
                #region Data

                var companyService = Connection.Company.GetCompanyService();
                var countingService = (InventoryCountingsService)companyService.GetBusinessService(ServiceTypes.InventoryCountingsService);

                // The counting document is fetched by its DocEntry; its lines collection is edited
                // in memory and written back only by the Update call further down.
                var countingParams = (InventoryCountingParams)countingService.GetDataInterface(InventoryCountingsServiceDataInterfaces.scsiInventoryCountingParams);
                countingParams.DocumentEntry = docEntry;
                var counting = countingService.Get(countingParams);

                var subLines = counting.InventoryCountingLines;

                //Get Item code
                var ItemCode = Connection.ExecuteScalar<string>(string.Format("SELECT \"U_Type\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = N'{0}'", safeSuCode));

                // When the SU's own U_Type names a warehouse item managed as "N", one extra
                // content row of quantity 1 is appended to the first child. Any other management
                // type throws NotImplementedException.
                if (!string.IsNullOrEmpty(ItemCode))
                {
                    if (ItemsExtensions.IsWarehouseItem(Connection, ItemCode))
                    {
                        if (ItemsExtensions.GetManageType(Connection, ItemCode).Equals(@"N", System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            var container = new SubBusinessItemContainer();
                            container["ItemCode"] = ItemCode;
                            container["Quantity"] = 1;
                            container["ManType"] = @"N";
                            container["ItemType"] = @"IT";
                            container["ManByAbs"] = 0;
                            licensePlate.Childs[0].Properties.Add(container);
                        }
                        else throw new System.NotImplementedException();
                    }
                }

                //Get Warehouse code
                string warehouseCode = licensePlate["WhsCode"];

                //Get target bin                
                int targetBinAbsEntry = 0;
                // A missing or empty BinAbs leaves the target bin at 0.
                if (licensePlate["BinAbs"] != null && !string.IsNullOrEmpty(licensePlate["BinAbs"].ToString()))
                {
                    targetBinAbsEntry = int.Parse(licensePlate["BinAbs"].ToString());
                }

                //Get if bin enabled
                bool isBinEnabled = WarehouseExtensions.BinEnabled(Connection, warehouseCode);

                #endregion

                // Each content row of the first child is merged separately, so two rows of the
                // same item add to the same counting line.
                foreach (SubBusinessItemContainer subLineProperty in licensePlate.Childs[0].Properties)
                {
                    var itemCode = (string)subLineProperty["ItemCode"];
                    var quantity = (double)subLineProperty["Quantity"];
                    var manType = (string)subLineProperty["ManType"];

                    var lineWasFound = false;
                    InventoryCountingLine ln = null;

                    // Takes the first line with the same item and warehouse, compared
                    // case-insensitively, and, when the warehouse uses bins, the same bin.
                    // Example: the SU holds item A in WH01 at bin 5 and the document has only
                    // A/WH01/bin 3; that line is skipped and a new line A/WH01/bin 5 is added with
                    // the SU quantity.
                    for (int i = 0; i < subLines.Count; i++)
                    {
                        ln = subLines.Item(i);

                        if (ln.ItemCode.Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase) &&
                            ln.WarehouseCode.Equals(warehouseCode, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (isBinEnabled && ln.BinEntry != targetBinAbsEntry) continue;

                            lineWasFound = true;
                            ln.CountedQuantity += quantity;
                            break;
                        }
                    }

                    if (!lineWasFound)
                    {
                        ln = subLines.Add();
                        ln.ItemCode = itemCode;
                        ln.WarehouseCode = warehouseCode;
                        if (isBinEnabled) ln.BinEntry = targetBinAbsEntry;
                        ln.CountedQuantity = quantity;
                    }

                    // Batch rows resolve ManByAbs to a batch number and add the quantity to each
                    // batch entry with that number on the chosen line, or create one entry if none
                    // matches.
                    if (manType.Equals("B", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        int batchNumberInternalKey = int.Parse(subLineProperty["ManByAbs"].ToString());
                        var batchNumber = WarehouseExtensions.BatchDistNumber(Connection, batchNumberInternalKey);

                        BaseLayer.DI.InventoryCountingBatchNumbers batchNumbers = ln.InventoryCountingBatchNumbers;
                        bool batchFound = false;
                        for (int i = 0; i < batchNumbers.Count; i++)
                        {
                            if (batchNumbers.Item(i).BatchNumber.Equals(batchNumber, System.StringComparison.InvariantCultureIgnoreCase))
                            {
                                batchNumbers.Item(i).Quantity += quantity;
                                batchFound = true;
                                continue;
                            }
                        }
                        if (!batchFound)
                        {
                            InventoryCountingBatchNumber newBatch = batchNumbers.Add();
                            newBatch.BatchNumber = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchDistNumber(Connection, batchNumberInternalKey);
                            newBatch.Quantity = quantity;
                        }
                    }
                    else if (manType.Equals("S", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Serial rows always add a new serial entry of quantity 1 on the chosen
                        // line, without looking for an existing one.
                        int serialNumberInternalKey = int.Parse(subLineProperty["ManByAbs"].ToString());

                        InventoryCountingSerialNumbers serialNumbers = ln.InventoryCountingSerialNumbers;
                        InventoryCountingSerialNumber newSerial = serialNumbers.Add();
                        newSerial.InternalSerialNumber = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.SerialNumber(Connection, serialNumberInternalKey);
                        newSerial.Quantity = 1;
                    }
                }
                

                // Writes every line, batch and serial change made above in a single update.
                countingService.Update(counting);

                // Registers the SU against this document and the same target type, so the
                // duplicate check at the top rejects it next time.
                StockCountingTool.SaveSUInventoryRegister(Connection, licensePlate, docEntry, 1470000065, transaction);

                companyService.Dispose();
            }

            return result;
        }
    }
}
