/*
 * Adds a scanned item to the first child collection of a goods receipt document, or finds a row
 * already holding it, and returns that same document. The scan is first checked through the custom
 * query manager. A new row is built only for an item the database marks as a purchase item, and
 * outside the GoodsReceiptPO workflow also as an inventory item. New rows get the next WMS line
 * number, go before any SU row, and then pass through after-add checkpoint validation and
 * extra-field loading, before HelperQty sets quantities on the new or matched row.
 */
using System;
using CylaLia.Base.Managers;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class GoodsReceiptPO
        {
            /// <summary>
            /// Adds a new item row to the items collection in a Goods Receipt Purchase Order document
            /// </summary>
            /// <param name="uomGroup">name of selected UomGroup</param>
            /// <returns>BusinessItem with new row</returns>
            public BusinessItem AddNewItem(HttpRequestMessage request, BusinessItem value, string itemCode, string whsCode, Connection.WMSConnection conn,out int wmsLineNum, string uomGroup = "")
            {
                // Rows live in Childs[0], so an empty child list gets one collection before it is
                // read below.
                if (value.Childs.Count == 0) value.Childs.Add(new SubBusinessItem());
                if (string.IsNullOrEmpty(whsCode))
                {
                    // With no warehouse passed in, the header's WhsCode is used for both the
                    // scanner check and row matching.
                    whsCode = value["WhsCode"];
                }
                SubBusinessItem items = value.Childs[0];
                wmsLineNum = 0;
                // tmpBi holds only the warehouse and is passed to the scanner check alongside the
                // document.
                BusinessItem tmpBi = new BusinessItem();
                tmpBi.Header["WhsCode"] = whsCode;
                // Without a TransactionWMS header property the transaction stays unassigned; when
                // present, its integer value is cast to the enum.
                var transactionWMS = TransactionWMS.TransactionWMSNotAssigned;
                if (value.Header.Count(pr => pr.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    transactionWMS = (TransactionWMS)value.Header.GetValue<int>("TransactionWMS");
                }
                // A scan rejected by the ItemScanning custom query aborts with a translated error
                // before any row is searched or added.
                if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, transactionWMS, QueryTypeEnum.ItemScanning,
                    value, tmpBi, null, value.UserFields, false))
                    throw new Exception(conn.Translator().Translate("Incorrect Item Code"));
                bool isBaseOn = Common.Manager.IsBasedOn(value);
                // A row matches on item code and warehouse, case-insensitively; with an empty
                // uomGroup any UoM matches, otherwise the row's UoM must equal uomGroup. Example:
                // scanning A1 into W1 with uomGroup BOX skips an A1/W1 row in EA, so a new row is
                // created.
                SubBusinessItemContainer existing = items.Properties.FirstOrDefault(prp => (bool)(prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) &&
                        prp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase) &&
                        ((String.IsNullOrEmpty(uomGroup) & isBaseOn) ||
                        (String.IsNullOrEmpty(uomGroup) || (!String.IsNullOrEmpty(uomGroup) && prp.Properties["UoM"].Equals(uomGroup, StringComparison.InvariantCultureIgnoreCase))))));
                SubBusinessItemContainer addedItemRow = null;


                // A new row is built only on this branch; the database check below doubles single
                // quotes in the item code and puts the connection's no-lock hint after the table
                // name.
                if (existing == null)
                {
                    // checking item existing in db
                    if (conn.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""OITM"" {1} WHERE ""ItemCode"" = N'{0}' AND ""PrchseItem"" = 'Y'", itemCode?.Replace("'", "''"),conn.GetWithNoLock())) <= 0 ||
                        (!value.WorkflowID.Equals("GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase) && !ItemsExtensions.IsInventoryItem(conn, itemCode)))
                    {
                        // An unknown or non-purchase item, or a non-inventory item outside the
                        // GoodsReceiptPO workflow, leaves the document unchanged and wmsLineNum at
                        // 0.
                        return value;
                    }

                    var item = ItemsExtensions.GetItemDetails(conn, itemCode);
                    bool binEnabled = conn.BinEnabled(whsCode);

                    // The new row starts with zero quantities and -1 in its document and
                    // base-document keys.
                    var pr = new BusinessProperties();
                    pr.Add(new BusinessProperty { Name = "Completed", Value = "0" });
                    pr.Add(new BusinessProperty { Name = "CardCode", Value = value["CardCode"] });
                    pr.Add(new BusinessProperty { Name = "DocEntry", Value = -1 });
                    pr.Add(new BusinessProperty { Name = "LineNum", Value = -1 });
                    pr.Add(new BusinessProperty { Name = "BaseDocEntry", Value = -1 });
                    pr.Add(new BusinessProperty { Name = "BaseDocLineNum", Value = -1 });
                    pr.Add(new BusinessProperty { Name = "ItemCode", Value = itemCode });
                    pr.Add(new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] });
                    pr.Add(new BusinessProperty { Name = "Quantity", Value = 0 });
                    pr.Add(new BusinessProperty { Name = "OpenQuantity", Value = 0 });
                    pr.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode });
                    pr.Add(new BusinessProperty { Name = "BinEnabled", Value = binEnabled });
                    // UoM takes uomGroup when it is given, else the item's own UoM; the UoMGroup
                    // property is added only in the first case.
                    pr.Add(new BusinessProperty { Name = "UoM", Value = String.IsNullOrEmpty(uomGroup) ? (object)item.Header["UoM"] : uomGroup });
                    if (!String.IsNullOrEmpty(uomGroup))
                        pr.Add(new BusinessProperty { Name = "UoMGroup", Value = uomGroup });
                    pr.Add(new BusinessProperty { Name = "InvntryUom", Value = item.Header["InvntryUom"] });
                    pr.Add(new BusinessProperty { Name = "BuyUnitMsr", Value = item.Header["BuyUnitMsr"] });
                    pr.Add(new BusinessProperty { Name = "FirstLocation", Value = whsCode });
                    pr.Add(new BusinessProperty { Name = "Revision", Value = item.Header["Revision"] });
                    pr.Add(new BusinessProperty { Name = "RevisionName", Value = item.Header["RevisionName"] });
                    pr.Add(new BusinessProperty { Name = "ItemType", Value = "IT" });
                    pr.Add(new BusinessProperty { Name = "UpQty", Value = 0d });
                    if (items.Properties.Count > 0)
                    {
                        // The new number is one past the highest WMSLineNum present, so rows 0, 1
                        // and 3 give 4, while the first row of an empty collection keeps 0.
                        var w = items.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                        wmsLineNum = ++w;
                    }
                    pr.Add(new BusinessProperty { Name = "Highlighted", Value = false });
                    pr.Add(new BusinessProperty { Name = "ManageType", Value = item.Header["ManageType"] });
                    pr.Add(new BusinessProperty { Name = "ManageMethodOnReleaseOnly", Value = ItemsExtensions.GetManageSerialMethodOnReleaseOnly(conn, itemCode) });
                    pr.Add(new BusinessProperty { Name = "WMSLineNum", Value = wmsLineNum, DataType = PropertyDataType.Int });

                    // In the SUWizardGRPO workflow the row also gets a translated display text
                    // filled with 0 and 0 SU.
                    if (value.WorkflowID.Equals("SUWizardGRPO", StringComparison.InvariantCultureIgnoreCase))
                        pr.Add(new BusinessProperty { Name = "DisplayQtyInSU", Value = string.Format(conn.Translator().Translate("{0} with {1} SU"), 0, 0) });

                    // This is the SUCode of the first row whose ItemType is SU, or empty when no
                    // such row exists or its SUCode is null.
                    var SU = items.Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && k.GetValue<string>("ItemType").EqualsICIC("SU")).FirstOrDefault()?["SUCode"] ?? string.Empty;

                    addedItemRow = new SubBusinessItemContainer { Properties = pr };
                    if (string.IsNullOrEmpty(SU))
                        items.Properties.Add(addedItemRow);
                    else
                    {
                        // When an SU row exists, the item is inserted just before that first SU
                        // row, so item rows stay ahead of it; otherwise it is appended.
                        items.Properties.Insert(items.Properties.IndexOf(items.Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && k.GetValue<string>("ItemType").EqualsICIC("SU")).FirstOrDefault()), addedItemRow);
                    }

                    // The checkpoint runs on the row after it is inserted, and extra field values
                    // are then loaded with an unassigned transaction type, whatever the header
                    // holds.
                    CheckPointValidationManager.Manager.ExecuteValidation(conn, request, transactionWMS, CheckPointTypeEnum.AfterAddingItem, value, null, addedItemRow);
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.TransactionWMSNotAssigned, value, addedItemRow, conn);
                }
                else
                    wmsLineNum = existing.GetValue<int>("WMSLineNum");

                // For a reused item, quantities go to the matched row.
                var helper = new HelperQty(value, addedItemRow != null ? addedItemRow.Properties : existing.Properties, conn, itemCode, wmsLineNum);
                // Quantities are set only after the target row and wmsLineNum are settled, so new
                // and matched rows take the same path.
                helper.SetQuantityProperty();

                // prevent the same item code to be added repeatedly
                value["ItemCode"] = "";
                // The document passed in is returned, changed in place.
                return value;
            }
        }
    }
}
