/*
 * Builds one Goods Receipt PO business item from a purchase request and the open purchase-order
 * lines already read from the database. The header gets the document key, the supplier and the
 * current dates. Each line becomes a sub-item carrying its quantities, units of measure, revision
 * data, extra fields, first location and quantity helpers. The method reads and updates
 * class-level state (cardCode, vendorRefNo and wmsLineNum), so their values carry from one line to
 * the next and from earlier calls. It throws if the lines belong to more than one supplier.
 */
using System;
using CylaLia.Base.Managers;
using System.Web.Mvc;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.Connection;
using System.Collections.Generic;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private SimpleBusinessItem ProcessHeader(PurchaseInformation Data, List<SimpleBusinessItem> lines)
        {
            // Header values come from the first request line, so Data.Lines must hold at least one
            // entry. The posting date, document date and due date all take the same current local
            // time.
            BusinessProperties prop = new BusinessProperties(new Dictionary<string, object>() { { "DocEntry", Data.Lines[0].BaseDocumentInternalEntry }, { "DocNum", Data.TransactionDocNum }, 
                                                                                                                  { "PostingDate", DateTime.Now },
                                                                                                                  { "W1_TransactionType", ((int)TransactionWMS.GoodsReceiptPO).ToString() },
                                                                                                                  { "W1_DocDate", DateTime.Now },
                                                                                                                  { "W1_CardCode", Data.Lines[0].BaseCustomerCode },
                                                                                                                  { "W1_DocDueDate", DateTime.Now }
                                                                                                                });

            SimpleBusinessItem defBusinessItem = new SimpleBusinessItem(BIKeys.BusinessItemKey,
                                                                         prop);

            // Lines are handled in list order, and that order decides which supplier and vendor
            // reference are kept.
            foreach (var Line in lines)
            {
                if (string.IsNullOrEmpty(cardCode))
                {
                    cardCode = Line.Header["CardCode"];
                }
                else if (!cardCode.Equals(Line.Header["CardCode"], StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception(Translator.Translate("Can not create Goods Receipt PO for various Supplier"));
                }
                // Only the first non-empty NumAtCard is kept. Lines with an empty value leave the
                // field open for a later line to fill.
                if (String.IsNullOrEmpty(vendorRefNo))
                    vendorRefNo = Line.Header["NumAtCard"];

                string itemCode = Line.Header["ItemCode"];
                string whsCode = Line.Header["WhsCode"];
                string manageType = Line.Header["ManageType"];
                // Purchase-unit quantities apply only when the setting is on and the item's manage
                // type is not "S". Serial-managed lines therefore always use inventory units.
                bool RealOpenQuantity = GRPOUsePurchaseUoMFromBaseDocument && !manageType.Equals("S");
                bool catchWeightItem = Line.Header.GetValue<string>("catchWeightItem").EqualsICIC("Y");

                if (RealOpenQuantity && catchWeightItem && string.IsNullOrEmpty(Line.Header.GetValue<string>("unitMsr")))
                {
                    Line.Header["unitMsr"] = "BOX";
                }

                // With purchase units and UseBaseUn "N", the open quantity is OpenQty in purchase
                // units. Otherwise it is OpenInvQty in inventory units.
                double openQuantity = RealOpenQuantity && Line.Header.GetValue<string>("UseBaseUn").Equals("N") ? Line.Header["OpenQty"] : Line.Header["OpenInvQty"];
                double numInBuy = Line.Header["NumPerMsr"];
                string invntryUom = (RealOpenQuantity && Line.Header.GetValue<string>("UseBaseUn").Equals("N") && !string.IsNullOrEmpty(Line.Header["unitMsr"])) ? Line.Header["unitMsr"] : Line.Header["InvntryUom"];
                // In inventory units, UpQty is scaled by units per purchase unit. For example,
                // UpQty 3 with NumPerMsr 12 gives 36, rounded to QtyPrecision with midpoints away
                // from zero.
                double upQuanity = (RealOpenQuantity && Line.Header.GetValue<string>("UseBaseUn").Equals("N")) ? Line.Header["UpQty"] : Math.Round((double)Line.Header["UpQty"] * numInBuy, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                string invntryUom1 = Line.Header.GetValue<string>("InvntryUom1");
                string buyUnitMsr = Line.Header.GetValue<string>("BuyUnitMsr");

                var businessProperties = new BusinessProperties();
                businessProperties.Add(new BusinessProperty() { Name = "DocEntry", Value = Line.Header["DocEntry"] });
                businessProperties.Add(new BusinessProperty() { Name = "LineNum", Value = Line.Header["LineNum"] });
                businessProperties.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
                businessProperties.Add(new BusinessProperty() { Name = "ItemName", Value = Line.Header["ItemName"] });
                // Each line starts with zero received quantity and Completed "0". The open
                // quantity above is what remains to be received.
                businessProperties.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
                businessProperties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = openQuantity });
                businessProperties.Add(new BusinessProperty() { Name = "Completed", Value = "0" });
                businessProperties.Add(new BusinessProperty() { Name = "WhsCode", Value = Line.Header["WhsCode"] });
                businessProperties.Add(new BusinessProperty() { Name = "UoM", Value = invntryUom });
                businessProperties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum,DataType = PropertyDataType.Integer});
                businessProperties.Add(new BusinessProperty() { Name = "CardCode", Value = cardCode });
                businessProperties.Add(new BusinessProperty() { Name = "BaseDocEntry", Value = Line.Header["DocEntry"] });
                businessProperties.Add(new BusinessProperty() { Name = "BaseDocLineNum", Value = Line.Header["LineNum"] });
                businessProperties.Add(new BusinessProperty() { Name = "ManageType", Value = manageType });
                businessProperties.Add(new BusinessProperty() { Name = "ItemType", Value = "IT" });
                businessProperties.Add(new BusinessProperty() { Name = "UpQty", Value = upQuanity });
                // This runs one lookup through conn for each line, keyed by item code.
                businessProperties.Add(new BusinessProperty() { Name = "ManageMethodOnReleaseOnly", Value = conn.GetManageSerialMethodOnReleaseOnly(itemCode) });
                businessProperties.Add(new BusinessProperty() { Name = "NumPerMsr", Value = numInBuy });
                businessProperties.Add(new BusinessProperty() { Name = "InvntryUom", Value = invntryUom1 });
                businessProperties.Add(new BusinessProperty() { Name = "BuyUnitMsr", Value = buyUnitMsr });

                if (Connection.IsPFInstalled)
                {
                    // The document entry and line number are converted to integers before being
                    // formatted into the query text. The query reads the revision stored on the
                    // purchase-order line.
                    SimpleBusinessItem rows = conn.ExecuteMultiFieldQuery(string.Format(@"SELECT ""U_Revision"", ""U_RevisionName"" FROM ""POR1"" WHERE ""DocEntry"" = {0} AND ""LineNum"" = {1}", Convert.ToInt32(Line.Header["DocEntry"]), Convert.ToInt32(Line.Header["LineNum"])));
                    // If no row comes back, or the line's revision is empty, both revision values
                    // fall back to the item master through GetItemDetails.
                    if (rows.Header.Count > 0 && !string.IsNullOrEmpty(rows.Header["U_Revision"]))
                    {
                        businessProperties.Add(new BusinessProperty() { Name = "Revision", Value = rows.Header["U_Revision"], DataType = PropertyDataType.Text });
                        businessProperties.Add(new BusinessProperty() { Name = "RevisionName", Value = rows.Header["U_RevisionName"], DataType = PropertyDataType.Text });
                    }
                    else
                    {
                        var item = Connection.GetItemDetails(itemCode);
                        businessProperties.Add(new BusinessProperty() { Name = "Revision", Value = item.Header["Revision"], DataType = PropertyDataType.Text });
                        businessProperties.Add(new BusinessProperty() { Name = "RevisionName", Value = item.Header["RevisionName"], DataType = PropertyDataType.Text });
                    }
                    // Classification is read from the same purchase-order line and added as given,
                    // empty or not.
                    string Classification = conn.ExecuteScalar<string>(string.Format(@"SELECT ""U_Classification"" FROM ""POR1"" WHERE ""DocEntry"" = {0} AND ""LineNum"" = {1}", Convert.ToInt32((object)Line.Header["DocEntry"]), Convert.ToInt32((object)Line.Header["LineNum"])));
                    businessProperties.Add(new BusinessProperty() { Name = "Classification", Value = Classification });
                }
                else
                {
                    // Without that feature, Revision and RevisionName are still added as empty
                    // text, so every line carries both properties.
                    businessProperties.Add(new BusinessProperty() { Name = "Revision", Value = "", DataType = PropertyDataType.Text });
                    businessProperties.Add(new BusinessProperty() { Name = "RevisionName", Value = "", DataType = PropertyDataType.Text });
                }

                SubBusinessItemContainer subBusiness = new SubBusinessItemContainer() { Properties = businessProperties };

                // The sub-item is attached to the header before extra fields, location and
                // quantities are filled in. Those later steps change the same properties object
                // that the header now holds.
                defBusinessItem.Properties.Add(subBusiness);

                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsReceiptPO, Data, subBusiness, conn, null, managerExtraFieldSQLInMainListItemOnTransaction);

                // The first location is chosen for this item and warehouse. Whether the warehouse
                // uses bins comes from the binEnabledCached cache.
                BusinessItemTools.AddFirstLocationProperty(TransactionWMS.GoodsReceiptPO, subBusiness, Connection, itemCode, whsCode, binEnabledCached.BinEnabled(Connection, whsCode), deliverySkipSAPAllocationQuantity: deliverySkipSAPAllocationQuantity, stockTransferSkipSAPAllocationQuantity: stockTransferSkipSAPAllocationQuantity);
                // HelperQty receives the request data, this line's properties and its WMS line
                // number. SetQuantityProperty then fills in the quantity properties for the line.
                var helper = new HelperQty(Data, subBusiness.Properties, Connection, itemCode, wmsLineNum, hideSUOptions: hideSUOptions);
                helper.SetQuantityProperty();
                // The counter is never reset in this method. Numbering continues from whatever
                // value wmsLineNum held when the call began.
                wmsLineNum++;
            }
            return defBusinessItem;
        }
    }
}
