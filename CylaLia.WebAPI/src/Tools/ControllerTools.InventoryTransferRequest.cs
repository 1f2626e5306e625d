/*
 * Adds a scanned item as a new line on an inventory transfer request held in a BusinessItem.
 * AddNewItem is reached through the lazily created Manager instance. It checks the code with the
 * custom query manager and picks a unit of measure, either the given one or one taken from the
 * item details and configuration. If the first child already holds a line with the same item,
 * warehouse and unit, it adds nothing; otherwise it appends a line with zero quantities. The new
 * line then goes to checkpoint validation and extra-field loading, in that order, and the same
 * BusinessItem is returned.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Configuration;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;





namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            
        }

        public partial class InventoryTransferRequest
        {
            private static InventoryTransferRequest _manager;

            public static InventoryTransferRequest Manager
            {
                get
                {
                    // Created on the first read; later reads return the same instance.
                    if (_manager == null)
                        _manager = new InventoryTransferRequest();
                    return _manager;
                }
            }

            /// <summary>
            /// Returns value unchanged when itemCode is null or empty or when a matching line
            /// already exists, and throws with a translated message when the scanner validation
            /// rejects the code.
            /// </summary>
            public BusinessItem AddNewItem(
                HttpRequestMessage request,
                BusinessItem value, 
                string itemCode,
                string whsCode,
                WMSConnection conn, 
                string uom)
            {
                string itemUom;

                Translator translator = conn.Translator(); //Task 52280

                if (string.IsNullOrEmpty(itemCode))
                    return value;

                // Lines are kept under the first child, so an empty child list gets one to make
                // Childs[0] below valid.
                if(!value.Childs.Any())
                    value.Childs.Add(new SubBusinessItem());



                SubBusinessItem mainLine = value.Childs[0];


                int wmsLine = 0;
                // The new line number is one past the highest WMSLineNum present, so lines
                // numbered 0, 1 and 4 give 5, while an empty list starts at 0.
                if (mainLine.Properties.Count > 0)
                {
                    wmsLine = mainLine.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                    wmsLine++;
                }

                TransactionWMS t = (TransactionWMS)value["TransactionWMS"];








                // Holds only the source warehouse and is passed to the validation query as the
                // line context.
                BusinessItem lineHeader = new BusinessItem();
                lineHeader.Header["WhsCode"] = whsCode; // Task 52278

                // The query type depends on whether conn reports PF as installed, and a false
                // result means the code is not accepted.
                var type = conn.IsPFInstalled ? QueryTypeEnum.ItemForWorkCenterWHSOrders : QueryTypeEnum.ItemForWorkCenterWHS;
                if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, t, type, value, lineHeader, (SubBusinessItemContainer)null, value.UserFields, true))
                {
                    throw new Exception(translator.Translate("Incorrect Item Code"));
                }

                SimpleBusinessItem details = conn.GetItemDetails(itemCode);
                itemUom = uom;

                // A given unit code with no entry, where the lookup returns -1, becomes empty and
                // stays empty, because the default branch below runs only when no unit was passed.
                if (!string.IsNullOrEmpty(itemUom))
                {
                    var uomEntry = CylaLia.WMS.API.Queries.Items.ItemsQueries.GetUomEntryFromUomCode(conn.Token, conn.IsHana, itemUom);
                    if (uomEntry == -1)
                        itemUom = string.Empty;
                }
                else if (string.IsNullOrEmpty(itemUom) && details!=null)
                {
                    //Task 42668
                    bool changeUoMToSales = CustomConfigurationManager.GetReader(conn).ReadBoolValue("StockTransferUseSalesUoM");
                    // With StockTransferUseSalesUoM on, the sales unit is preferred, and the
                    // inventory UoM is used when the item has no sales unit.
                    itemUom = changeUoMToSales
                        ? details.Header["RealSalesUoM"]
                        : itemUom = details.Header["UoM"];
                    if (string.IsNullOrEmpty(itemUom))
                        itemUom = details.Header["UoM"];
                }

                // Item, warehouse and unit are compared ignoring case, so scanning the same item
                // again at the same warehouse adds no second line.
                if (mainLine.Properties.Count(

                    pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                          && pp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase)
                          && pp.Properties["UoM"].Equals(itemUom, StringComparison.InvariantCultureIgnoreCase)

                ) > 0)
                    return value;

                SubBusinessItemContainer line = new SubBusinessItemContainer();


                line.Properties.Add(new BusinessProperty { Name = "ItemCode", Value = itemCode });
                line.Properties.Add(new BusinessProperty { Name = "ItemName", Value = details.Header["ItemName"] });
                // Both quantities start at zero, so the line only registers the item for later
                // counting.
                line.Properties.Add(new BusinessProperty { Name = "Quantity", Value = 0d });
                line.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = 0d });
                line.Properties.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode }); //Task 46593
                line.Properties.Add(new BusinessProperty { Name = "DisplayFromWhs", Value = $"{translator.Translate("From Whs:")} {whsCode}" }); //Task 52278
                // The destination warehouse starts empty, and its display text shows just the
                // translated label.
                line.Properties.Add(new BusinessProperty { Name = "ToWhsCode", Value = "" }); //Task 46593
                line.Properties.Add(new BusinessProperty { Name = "DisplayToWhs", Value = $"{translator.Translate("To Whs:")} {""}" }); //Task 52278
                line.Properties.Add(new BusinessProperty { Name = "UoM", Value = itemUom });

                // Base units per one itemUom, stored on the line as NumPerMsr.
                var t_numPerMsr = CylaLia.WMS.API.Queries.Items.ItemsQueries.GetItemBaseQtyForUom(conn.Token,conn.IsHana, itemCode, itemUom);
                
                line.Properties.Add(new BusinessProperty { Name = "NumPerMsr", Value = t_numPerMsr });
                line.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = wmsLine });
                line.Properties.Add(new BusinessProperty { Name = "ManageType", Value = details.Header["ManageType"] });
                line.Properties.Add(new BusinessProperty { Name = "CardCode", Value = "" });
                

                // The line has to be added first, because the checkpoint receives
                // mainLine.Properties.Last(), which is this line.
                mainLine.Properties.Add(line);
                CheckPointValidationManager.Manager.ExecuteValidation(conn, request, t, CheckPointTypeEnum.NewLineAdded, value, null, mainLine.Properties.Last(), null);
                // Extra fields are written into the line object that is already in the list.
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.InventoryTransferRequest, value, line, conn, null);

                return value;
            }
        }
    }
}
