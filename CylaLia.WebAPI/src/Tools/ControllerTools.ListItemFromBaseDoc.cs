/*
 * Builds the list of lines a user can pick from when a storage-unit document is based on another
 * document. The private helper empties the target's first line list and refills it with eligible
 * base lines from the target's warehouse, resetting each one's quantities. It then sets
 * ShowListItemBaseDoc to say whether any line was copied. Both public entry points call the helper
 * first, and the goods receipt variant also records existing SSCC codes and bin flags.
 */
namespace CylaLia.WebAPI.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CylaLia.Base.Extensions.Warehouse;
    using CylaLia.Connection;
    using CylaLia.Tools.WMSConfiguration;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Tools.Extensions;

    public partial class ControllerTools
    {
        public partial class StorageUnit
        {

            /// <summary>
            /// toValue.Childs must hold at least one child, because index 0 is read before any
            /// check.
            /// </summary>
            private void PrepareListItemFromBaseDoc(WMSConnection conn, BusinessItem baseValue, BusinessItem toValue)
            {
                ((List<SubBusinessItemContainer>)((List<SubBusinessItem>)toValue.Childs)[0].Properties).Clear();
                // Only the base document's first child is read; with no children the target list
                // stays empty and the flag ends up false.
                if (((List<SubBusinessItem>)baseValue.Childs).Count > 0)
                {
                    // Warehouse codes are compared ignoring case.
                    foreach (SubBusinessItemContainer subBusinessItemContainer in Enumerable.Where<SubBusinessItemContainer>((IEnumerable<SubBusinessItemContainer>)((List<SubBusinessItem>)baseValue.Childs)[0].Properties, (Func<SubBusinessItemContainer, bool>)(prp => prp.Properties["WhsCode"].Equals(toValue["WhsCode"], StringComparison.InvariantCultureIgnoreCase))))
                    {
                        // Lines marked Completed "1" and non-inventory items are skipped.
                        if (!(subBusinessItemContainer.Properties["Completed"] == "1" || !conn.IsInventoryItem(subBusinessItemContainer.GetValue<string>("ItemCode"))))
                        {
                            // The part of DisplayQty before the slash is the quantity already
                            // entered. For example, "3/10" with OpenQuantity 10 gives OpenQuantity
                            // 7 and DisplayQty "0/7".
                            string[] strArray = subBusinessItemContainer.Properties["DisplayQty"].Split('/');
                            // Parsing uses the configured quantity format, so the decimal
                            // separator must match it.
                            subBusinessItemContainer.Properties["Quantity"] = (object)double.Parse(strArray[0], FormattingSapSettings.Manager.QtyNumberFormatInfo);
                            subBusinessItemContainer.Properties["OpenQuantity"] = subBusinessItemContainer.Properties["OpenQuantity"] - subBusinessItemContainer.Properties["Quantity"];
                            subBusinessItemContainer.Properties["Quantity"] = (object)0;
                            subBusinessItemContainer.Properties["DisplayQty"] = string.Format("{0}/{1}", 0, subBusinessItemContainer.Properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                            ((List<SubBusinessItemContainer>)subBusinessItemContainer.BatchNumbers).Clear();
                            ((List<SubBusinessItemContainer>)subBusinessItemContainer.BinAllocations).Clear();
                            ((List<SubBusinessItemContainer>)subBusinessItemContainer.SerialNumbers).Clear();
                            ((List<SubBusinessItemContainer>)subBusinessItemContainer.SubLines).Clear();
                            ((List<BusinessProperty>)subBusinessItemContainer.UserFields).Clear();
                            ((List<SubBusinessItemContainer>)((List<SubBusinessItem>)toValue.Childs)[0].Properties).Add(subBusinessItemContainer);
                        }
                    }
                }
                // WMSLineNum is cleared only when at least one line was copied.
                if (((List<SubBusinessItemContainer>)((List<SubBusinessItem>)toValue.Childs)[0].Properties).Count > 0)
                {
                    toValue["WMSLineNum"] = (object)"";
                    toValue["ShowListItemBaseDoc"] = (object)true;
                }
                else
                    toValue["ShowListItemBaseDoc"] = (object)false;
            }

            public void PrepareListItemFromBaseDocGoodsReceiptPO(
              WMSConnection conn,
              BusinessItem baseValue,
              BusinessItem toValue)
            {
                this.PrepareListItemFromBaseDoc(conn, baseValue, toValue);
                // Plates with an empty or missing SSCC are dropped, and the rest are joined with
                // ";"; with no plates the result is an empty string.
                IEnumerable<object> objects = baseValue.LicensePlates.Where<LicensePlate>((Func<LicensePlate, bool>)(prp => !string.IsNullOrEmpty((string)((BusinessItemBase)prp).Header["SSCC"]))).Select<LicensePlate, object>((Func<LicensePlate, object>)(prp => ((BusinessItemBase)prp).Header["SSCC"]));
                toValue["ExistSSCC"] = (object)string.Join(";", objects);
                // ShowBinEntry and ShowBinSelection use the same bin check on the target header's
                // warehouse.
                toValue["ShowBinEntry"] = (object)conn.BinEnabled(((BusinessItemBase)toValue).Header.GetValue<string>("WhsCode"));
                toValue["ShowBinSelection"] = (object)conn.BinEnabled(((BusinessItemBase)toValue).Header.GetValue<string>("WhsCode"));
            }

            public void PrepareListItemFromBaseDocSUPickAndPack(
              WMSConnection conn,
              BusinessItem baseValue,
              BusinessItem toValue)
            {
                // Pick-and-pack needs only the shared line list.
                this.PrepareListItemFromBaseDoc(conn, baseValue, toValue);
            }
        }
    }
}
