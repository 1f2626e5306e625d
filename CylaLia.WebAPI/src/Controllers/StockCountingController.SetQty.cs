/*
 * Stock counting is edited over HTTP PUT, and every endpoint returns the BusinessItem as JSON.
 * setqty loads an inventory counting document through the company service and finds the line
 * matching lineNum. It then adds to or replaces that line's counted quantity, sets its UoM,
 * counted flag and dimensions, and saves the document inside a lock. The three Edit endpoints
 * touch no document. They only fill the BusinessItem for an edit dialog and set Type to "EDIT",
 * the value setqty checks to replace rather than add the quantity.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Tools.Documents;
using CylaLia.Tools.CheckPointValidation.Configuration;
using System.Diagnostics;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Base.CheckPointValidation;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : BaseController
    {
        [HttpPut]
        [Route("api/stockcounting/{docEntry}/{lineNum}/setqty", Name = "setqty")]
        public HttpResponseMessage setqty(BusinessItem bi, int docEntry, int lineNum)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            string type = bi["Type"];
            double qty = CylaLia.WebAPI.Model.NumberParser.ParseToDouble(bi["Quantity"].ToString());
            double calculatedQty = qty;
            string invUoM = bi.GetValue<string>("InvUoM");
            double itemNumPerMeasure = bi.GetValue<double>("NumPerMsr", 0);
            // When InvUoM is "N", the entered quantity is multiplied by NumPerMsr and rounded away
            // from zero to the configured precision. For example, 2 with NumPerMsr 12 gives 24.
            if (invUoM.EqualsICIC("N"))
            {
                calculatedQty = Math.Round(qty * itemNumPerMeasure, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
            }
            bool edit = type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase);
            // Pre checkpoint validation for stock taking runs on the incoming item before the
            // document is loaded or changed.
            var modifiedBitem = CheckPointValidationManager.Manager.ExecuteValidation(
                Connection,
                this.Request,
                TransactionWMS.StockTaking,
                CheckPointTypeEnum.Pre,
                bi);
            // The timing covers service setup, loading, the line change and the save, and it is
            // written to the console after Update.
            Stopwatch stopwatch = Stopwatch.StartNew();
            var companyService = Connection.Company.GetCompanyService();
            var inventoryCountingService = companyService.GetBusinessService(ServiceTypes.InventoryCountingService);
            var inventoryCountingParams =
                (InventoryCountingParams)
                    inventoryCountingService.GetDataInterface(InventoryCountingsServiceDataInterfaces
                        .icsInventoryCountingParams);
            inventoryCountingParams.DocumentEntry = docEntry;
            // Get, line change and Update all run while holding the lock object for this request,
            // so callers sharing that object cannot interleave between reading and saving the
            // document.
            lock (LockObject(this.Request))
            {
                var inventoryCountingDocument = inventoryCountingService.Get(inventoryCountingParams);
                var lines = inventoryCountingDocument.InventoryCountingLines;
                var userId = Connection.Company.UserSignature;
                // The loop stops at the first line with a matching line number. If none matches,
                // the document is still passed to Update without changes.
                for (int index = 0, maxIndex = lines.Count; index < maxIndex; index++)
                {
                    var line = lines.Item(index);
                    if (line.LineNumber == lineNum)
                    {
                        // The counted flag is cleared first and only set again when the
                        // StockCountingAfterUpdateLineMarkAsCounted setting is true.
                        line.Counted = BoYesNoEnum.tNO;
                        double addQty = calculatedQty;
                        // In edit mode the difference from the current count is added, so the line
                        // ends at the new value. With 10 counted and 7 entered, addQty is -3 and
                        // the result is 7. Otherwise 7 is added, giving 17.
                        if (edit)
                        {
                            var countedQty = line.CountedQuantity;
                            addQty = calculatedQty - countedQty;
                        }
                        line.CountedQuantity += addQty;
                        var uomCode = bi.GetValue<string>("UoM");
                        if (!String.IsNullOrEmpty(uomCode))
                            line.UoMCode = uomCode;
                        var itemUoMCode = bi.GetValue<string>("ItemUoM");
                        var itemCode = bi.GetValue<string>("ItemCode");

                        // ItemUoM overrides UoM when it is non-empty and the item's UoM group
                        // entry is above -1.
                        if (!String.IsNullOrEmpty(itemUoMCode) && Connection.GetItemUomGroupEntry(itemCode) > -1)
                            line.UoMCode = itemUoMCode;
                        if(CustomConfiguration.ReadBoolValue("StockCountingAfterUpdateLineMarkAsCounted"))
                            line.Counted = BoYesNoEnum.tYES;
                        InventoryCountingDimensions linesDimensions = InventoryCountingSerivice.SetDimensions(Connection.Token, Connection.IsHana, line);
                        var itemCode1 = line.ItemCode;
                        var warehouseCode = line.WarehouseCode;
                        bool isWarehouseManagedByBins =
                            Connection.BinEnabled((string)warehouseCode);
                        // Dimensions are copied to the document's other rows only when
                        // SetDimensions returned a value and the line's warehouse is bin-enabled.
                        if (linesDimensions != null && isWarehouseManagedByBins)
                        {
                            int baseEntry = line.BinEntry;
                            InventoryCountingSerivice.UpdateDimensionsForOtherRows(Connection.Token, Connection.IsHana, docEntry, itemCode1, warehouseCode, baseEntry, lines, line, linesDimensions);
                        }
                        break;
                    }
                }
                inventoryCountingService.Update(inventoryCountingDocument);
                stopwatch.Stop();
                Console.WriteLine("Updating stock taking: {0}ms", stopwatch.ElapsedMilliseconds);
                // The company service is disposed after the update and before the lock is
                // released.
                companyService.Dispose();
            }
            
            
            // The returned item has Quantity reset to 0.
            bi["Quantity"] = 0;
            msg.Content = new ObjectContent<BusinessItem>(bi,new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        
        [HttpPut]
        [Route("api/stockcounting/EditBatch")]
        public HttpResponseMessage EditBatch(BusinessItem bi,double qty,string batch)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            // Catch weight items get Quantity 0 in the dialog, while DisplayCounted still shows
            // qty. With qty 5 it reads the translated "Counted" label, then ": 5".
            bool isCatchWeightItem = Connection.IsCatchWeightItem(bi.GetValue<string>("ItemCode"));
            /// Copy old quantity setted by user to edit dialog
            if (!isCatchWeightItem)
                bi["Quantity"] = qty;
            else
                bi["Quantity"] = 0;
            bi["DisplayCounted"] = String.Format("{0}: {1}", Translator.Translate("Counted"), qty);
            /// Set bacth number setted by user to edit dialog
            bi["DistNumber"] = batch;
            /// Set bi type to EDIT
            bi["Type"] = "EDIT";

            msg.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        
        /// <summary>
        /// A serial edit always carries Quantity 1, and both serial fields start with the same
        /// value.
        /// </summary>
        [HttpPut]
        [Route("api/stockcounting/EditSerial")]
        public HttpResponseMessage EditSerial(BusinessItem bi, string serial)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            /// Copy old quantity setted by user to edit dialog
            bi["Quantity"] = 1;
            /// Set serial adn oryginal serial setted by user to edit dialog
            bi["SerialNumber"] = serial;
            bi["OryginalSerialNumber"] = serial;
            /// Set bi type to EDIT
            bi["Type"] = "EDIT";

            msg.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Only the quantity and the EDIT type are set, with no batch or serial fields.
        /// </summary>
        [HttpPut]
        [Route("api/stockcounting/EditNonManaged")]
        public HttpResponseMessage EditNonManaged(BusinessItem bi, double qty)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            /// Copy old quantity setted by user to edit dialog
            bi["Quantity"] = qty;
           
            /// Set bi type to EDIT
            bi["Type"] = "EDIT";

            msg.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }
    }
}
