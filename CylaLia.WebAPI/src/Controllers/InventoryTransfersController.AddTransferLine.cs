/*
 * Builds one stock-transfer line from a source document line and appends it to a parent item's
 * line collection. AddTransferLine reads the source line's header values and fills a property set
 * with a zero picked quantity, open and ordered quantities, warehouses, bins and base-document
 * references. It then chooses a first pick location, first from an explicit source bin, then from
 * a preloaded FIFO bin map, and otherwise through BusinessItemTools. Extra field values are loaded
 * onto the line last, and the caller's line counter advances by one per call.
 */
using CylaLia.WMS.API.Queries.Items;
using CylaLia.Base.Managers;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// The i counter is passed by ref so that numbering carries across successive calls. The
        /// dictionary maps an item and warehouse pair to a bin and is only read here.
        /// </summary>
        private void AddTransferLine(SimpleBusinessItem item, ref int i, Dictionary<ItemWhsManage, string> itemFIFOBinsWitnOnHandQty, CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, SubBusinessItem from, WMSConnection conn, int docEntry, bool isPFInstalled, TransactionWMS transactionWMS, bool stockTransferSkipSAPAllocationQuantity, bool deliverySkipSAPAllocationQuantity, bool managerExtraFieldSQLInMainListItemOnTransaction, string sqlQueryOne, string sqlQueryTwo)
        {
            BusinessProperties properties = new BusinessProperties();
            bool isCatchWeightItem = item.Header.GetValue<string>("CatchWeightItem").EqualsICIC("Y");

            properties.Add(new BusinessProperty() { Name = "ItemCode", Value = item.Header["ItemCode"] });
            properties.Add(new BusinessProperty() { Name = "ItemName", Value = item.Header["ItemDescription"] });
            properties.Add(new BusinessProperty() { Name = "UseBaseUnits", Value = item.Header["UseBaseUnits"] });
            // Catch-weight items get a fixed factor of 1 instead of the header's
            // units-of-measurement value.
            properties.Add(new BusinessProperty() { Name = "NumPerMsr", Value = !isCatchWeightItem ? item.Header["UnitsOfMeasurment"] : (object)1 });
            properties.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
            properties.Add(new BusinessProperty() { Name = "QuantityBaseUnits", Value = 0 });
            properties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = item.Header["RemainingOpenQuantity"] });
            properties.Add(new BusinessProperty() { Name = "OpenQuantityBaseUnits", Value = item.Header["RemainingOpenInventoryQuantity"] });
            properties.Add(new BusinessProperty() { Name = "Ordered", Value = item.Header["RemainingOpenQuantity"] });
            properties.Add(new BusinessProperty() { Name = "OrderedBaseUnits", Value = item.Header["RemainingOpenInventoryQuantity"] });
            // Quantity was just set to 0, so Completed is "1" only when the open quantity is not
            // above zero; an open quantity of 5 gives "0".
            properties.Add(new BusinessProperty() { Name = "Completed", Value = properties["Quantity"] >= properties["OpenQuantity"] ? "1" : "0" });
            // Shows picked over open quantity in the configured quantity number format; with an
            // open quantity of 5 this reads like "0/5".
            properties.Add(new BusinessProperty()
            {
                Name = "DisplayQty",
                Value = string.Format("{0}/{1}",
                    properties["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                    properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo))
            });
            properties.Add(new BusinessProperty() { Name = "WhsCode", Value = item.Header["FromWarehouseCode"] });
            properties.Add(new BusinessProperty() { Name = "ToWhsCode", Value = item.Header["ToWarehouseCode"] });
            // Stores the counter's current value and then increments the caller's variable: with i
            // at 3, this line gets 3 and the caller continues with 4.
            properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = i++ });
            properties.Add(new BusinessProperty() { Name = "ManageType", Value = item.Header["ManageType"] });
            properties.Add(new BusinessProperty() { Name = "BaseDocEntry", Value = docEntry });
            properties.Add(new BusinessProperty() { Name = "BaseDocLineNum", Value = item.Header["LineNum"] });
            properties.Add(new BusinessProperty() { Name = "CardCode", Value = string.Empty });
            properties.Add(new BusinessProperty() { Name = "PickNumber", Value = 0 });
            properties.Add(new BusinessProperty() { Name = "LineCount", Value = 0 });
            // Revision is added only when isPFInstalled is true, so the property may be absent
            // from the line.
            if (isPFInstalled)
                properties.Add(new BusinessProperty() { Name = "Revision", Value = item.Header["U_Revision"] });
            // For a warehouse that is not bin-enabled the bin code is an empty string, and for the
            // source bin this sends the FirstLocation step into the FIFO lookup.
            if (item.Header.GetValue<string>("ToWarehouseCodeBinEnabled").EqualsICIC("Y"))
                properties.Add(new BusinessProperty() { Name = "ToBinCode", Value = item.Header["U_ToBinCode"] });
            else
                properties.Add(new BusinessProperty() { Name = "ToBinCode", Value = "" });
            if (item.Header.GetValue<string>("FromWarehouseCodeBinEnabled").EqualsICIC("Y"))
                properties.Add(new BusinessProperty() { Name = "FromBinCode", Value = item.Header["U_FromBinCode"] });
            else
                properties.Add(new BusinessProperty() { Name = "FromBinCode", Value = "" });
            properties.Add(new BusinessProperty() { Name = "UoM", Value = item.Header["UoM"] });
            properties.Add(new BusinessProperty() { Name = "NumInSale", Value = item.Header["NumInSale"] });

            SubBusinessItemContainer subBusinessItem = new SubBusinessItemContainer() { Properties = properties };

            // An explicit source bin takes priority over any FIFO or looked-up location.
            if (!string.IsNullOrEmpty(properties["FromBinCode"]))
                subBusinessItem.Properties["FirstLocation"] = properties["FromBinCode"];
            else
            {
                // This is a linear scan matching item code and source warehouse with EqualsICIC.
                // When nothing matches, FirstOrDefault returns a default pair whose Key is null,
                // which the next check detects.
                KeyValuePair<ItemWhsManage, string> fifoBin = itemFIFOBinsWitnOnHandQty.FirstOrDefault(k => k.Key.ItemCode.EqualsICIC(item.Header.GetValue<string>("ItemCode")) && k.Key.WhsCode.EqualsICIC(item.Header.GetValue<string>("FromWarehouseCode")));
                if (fifoBin.Key != null)
                    subBusinessItem.Properties["FirstLocation"] = fifoBin.Value;
                else
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS, subBusinessItem, Connection, item.Header["ItemCode"], item.Header["FromWarehouseCode"], item.Header.GetValue<string>("FromWarehouseCodeBinEnabled").EqualsICIC("Y"), manageType: properties["ManageType"], stockTransferSkipSAPAllocationQuantity: stockTransferSkipSAPAllocationQuantity, deliverySkipSAPAllocationQuantity: deliverySkipSAPAllocationQuantity);
            }
            // Extra fields are filled for the stock-transfer transaction before the line is added,
            // so the appended line already carries them.
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.twmsStockTransfer, value, subBusinessItem, conn, null, managerExtraFieldSQLInMainListItemOnTransaction, sqlQueryOne, sqlQueryTwo);
            from.Properties.Add(subBusinessItem);
        }
    }
}
