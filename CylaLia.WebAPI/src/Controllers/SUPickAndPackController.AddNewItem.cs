/*
 * Adds a scanned item as a new line under the first child of a pick-and-pack business item, unless
 * a line for that item and warehouse already exists. Missing warehouse and business-partner codes
 * are taken from the item's own fields. The scanned code is then checked through the custom query
 * manager, which throws if it is invalid. The item master record supplies the name and inventory
 * unit for the new line, whose quantities start at zero. After the line is appended, extra line
 * fields are loaded, the after-add-item checkpoint runs and quantities are set up, and the same
 * instance passed in is returned.
 */
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.Core.DI.Tools;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;
using System.Net.Http;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
        private BusinessItem AddNewItem(BusinessItem value, string itemCode, string whsCode, string cardCode)
        {
            WMSConnection oConnection = Connection;
            TransactionWMS transactionWMS = value.GetTransactionWMS();
            // The header ItemCode is cleared before any early return, so an empty itemCode still
            // yields an item whose header ItemCode is empty.
            value.Header["ItemCode"] = "";
            if (string.IsNullOrEmpty(itemCode))
                return value;

            if (string.IsNullOrEmpty(cardCode))
                cardCode = value["CardCode"];
            if (string.IsNullOrEmpty(whsCode))
                whsCode = value["WhsCode"];
            BusinessItem whsOnly = new BusinessItem();
            whsOnly.Header["WhsCode"] = whsCode;
            // When IsPFInstalled is true the scan is validated against ExpectedQuantitiesForSL;
            // otherwise it is validated against all active item-warehouse pairs.
            var qType = oConnection.IsPFInstalled
                     ? QueryTypeEnum.ExpectedQuantitiesForSL
                     : QueryTypeEnum.AllActiveItemWarehousePairs;

            // whsOnly carries only the warehouse code into the validation; on failure the
            // translated "Incorrect Item Code" exception is thrown and no line is added.
            if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, oConnection, base.Request, transactionWMS, qType, value, whsOnly, null, value.UserFields, false))
                throw new Exception(Translator.Translate("Incorrect Item Code"));


            // Guarantees that Childs[0] exists, because all lines are kept in the first child.
            if (value.Childs.Count == 0)
                value.Childs.Add(new SubBusinessItem());

            SubBusinessItem SU = value.Childs[0];
            // The duplicate check ignores case on both ItemCode and WhsCode; when a match exists,
            // no master lookup happens and the item comes back unchanged.
            if (SU.Properties.Count(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && pp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase)) == 0)
            {
                var itm = this.Connection.Company.GetBusinessObject(CylaLia.BaseLayer.DI.BoObjectTypes.oItems) as CylaLia.BaseLayer.DI.Items;
                // If the item code is not found in the item master, nothing is added, but the
                // object is still disposed below.
                if (itm.GetByKey(itemCode))
                {
                    // A null warehouse, left after the header fallback, is stored as an empty
                    // string and is also passed that way to the bin-location check.
                    if (whsCode == null)
                        whsCode = "";



                    BusinessProperties newItemProps = new BusinessProperties();

                    newItemProps.Add(new BusinessProperty() { Name = "Completed", Value = "1" });
                    newItemProps.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
                    newItemProps.Add(new BusinessProperty() { Name = "ItemName", Value = itm.ItemName });
                    newItemProps.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
                    newItemProps.Add(new BusinessProperty() { Name = "OpenQuantity", Value = 0 });
                    newItemProps.Add(new BusinessProperty() { Name = "Ordered", Value = 0 });
                    newItemProps.Add(new BusinessProperty() { Name = "WhsCode", Value = whsCode });
                    int uomEntry = itm.InventoryUoMEntry;
                    string uomCode = oConnection.GetUomCodeByUomEntry(uomEntry);
                    newItemProps.Add(new BusinessProperty() { Name = "UoM", Value = uomCode });
                    newItemProps.Add(new BusinessProperty() { Name = "HiddenRow", Value = "false" });
                    // A value of -1 in the base document and pick-list fields leaves the new line
                    // unlinked to any source document line.
                    newItemProps.Add(new BusinessProperty() { Name = "BaseDocEntry", Value = -1 });
                    newItemProps.Add(new BusinessProperty() { Name = "BaseDocLineNum", Value = -1 });
                    newItemProps.Add(new BusinessProperty() { Name = "PickAbsEntry", Value = -1 });
                    newItemProps.Add(new BusinessProperty() { Name = "PickLineNum", Value = -1 });
                    newItemProps.Add(new BusinessProperty() { Name = "sAbsID", Value = 0 });
                    newItemProps.Add(new BusinessProperty() { Name = "CardCode", Value = cardCode });
                    int wmsLineNum = 0;
                    if (SU.Properties.Count > 0)
                    {
                        // The line number is the highest existing WMSLineNum plus one; for
                        // example, existing numbers 0, 1 and 4 give 5, and the first line in an
                        // empty child gets 0.
                        wmsLineNum = SU.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                        wmsLineNum++;
                    }
                    newItemProps.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum });
                    newItemProps.Add(new BusinessProperty() { Name = "Highlighted", Value = false });
                    newItemProps.Add(new BusinessProperty() { Name = "ItemType", Value = "IT" });
                    newItemProps.Add(new BusinessProperty()
                    {
                        Name = "ManageType",
                        Value = ItemUtils.GetItemManageType(base.Connection.Token, itemCode)
                    });
                    newItemProps.Add(new BusinessProperty() { Name = "SAPQty", Value = 0 });

                    SubBusinessItemContainer newItemPropsContainer = new SubBusinessItemContainer()
                    {
                        Properties = newItemProps
                    };
                    // Whether bin locations are enabled for the warehouse is passed in, so the
                    // first location property can depend on bin management.
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS,
                            newItemPropsContainer,
                            this.Connection, itemCode, whsCode, this.Connection.BinEnabled(whsCode));

                    SU.Properties.Add(newItemPropsContainer);

                    // This runs after the append, so the newly added line is among those loaded.
                    Delivery.Manager.LoadLineExtraFieldValue(oConnection, value, null);

                    // Last() hands the validation the container just appended, and the transaction
                    // type is read back from the item's TransactionWMS field.
                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (TransactionWMS)value["TransactionWMS"], CheckPointTypeEnum.AfterAddItem, value, null, SU.Properties.Last());

                    SUTools suTools = new SUTools();
                    // HelperQty receives the same property set and line number, so
                    // SetQuantityProperty acts on the new line, using the license plate resolved
                    // from value.LicensePlates.
                    var helperQty = new HelperQty(value, newItemProps, this.Connection, itemCode, wmsLineNum, suTools.GetLicensePlateFromShortValue(oConnection, value.LicensePlates, true));
                    helperQty.SetQuantityProperty();
                }
                itm.Dispose();
            }
            return value;
        }
    }
}
