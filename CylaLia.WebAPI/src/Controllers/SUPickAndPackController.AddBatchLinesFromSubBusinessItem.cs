/*
 * Turns one picking item's header into a new line and appends it to a sub-item's property
 * collection. The header values are copied into a property set where the picked quantity starts at
 * zero and the open and ordered quantities both equal the open inventory quantity. The container
 * is then given a first location, a stock status and the configured extra fields before it is
 * added. The bin-enabled lookup object is a field, so it lasts as long as the controller instance.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using CylaLia.ProcessForce.API;
using WMS = CylaLia.WMS.API;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : CylaLia.Base.BaseController
    {
        private BinEnabledCached binEnabledCached = new BinEnabledCached();
        /// <summary>
        /// Requires the header to hold ItemCode, WhsCode, OpenInvQty and the other keys read below,
        /// and adds exactly one container to subBusinessItem on each call.
        /// </summary>
        private void AddBatchLinesFromSubBusinessItem(SimpleBusinessItem item, SubBusinessItem subBusinessItem)
        {
            {
                string itemCode = item.Header["ItemCode"];
                string whsCode = item.Header["WhsCode"];
                double openInvQty = item.Header["OpenInvQty"];
                BusinessProperties properties = new BusinessProperties
                {
                    new BusinessProperty { Name = "ItemCode", Value = itemCode},
                    new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] },
                    new BusinessProperty { Name = "Quantity", Value = 0 },
                    new BusinessProperty { Name = "QuantityBaseUnits", Value = 0 },
                    new BusinessProperty { Name = "OpenQuantity", Value = openInvQty },
                    new BusinessProperty { Name = "Ordered", Value = openInvQty },
                };
                // Quantity was just set to 0, so Completed is "1" only when openInvQty is zero or
                // negative. For example, openInvQty 5 gives "0". The flag is stored as a string.
                properties.Add(new BusinessProperty { Name = "Completed", Value = $"{(properties["Quantity"] >= openInvQty ? 1 : 0)}" });
                // BaseDocumentType, PickAbsEntry, PickLineNum and ItemType are constants, so every
                // line built here carries the same values for them.
                properties.AddRange(new[]
                {
                    new BusinessProperty { Name = "WhsCode", Value = whsCode},
                    new BusinessProperty { Name = "CardCode", Value = item.Header["CardCode"] },
                    new BusinessProperty { Name = "UoM", Value = item.Header["InvntryUom"]},
                    new BusinessProperty { Name = "HiddenRow", Value = item.Header["HiddenRow"]},
                    new BusinessProperty { Name = "WMSLineNum", Value = item.Header["WMSLineNum"]},
                    new BusinessProperty { Name = "BaseDocEntry", Value = item.Header["BaseDocEntry"]},
                    new BusinessProperty { Name = "BaseDocLineNum", Value = item.Header["BaseDocLineNum"]},
                    new BusinessProperty { Name = "BaseDocumentType", Value = 17 },
                    new BusinessProperty { Name = "PickAbsEntry", Value = -1 },
                    new BusinessProperty { Name = "PickLineNum", Value = -1 },
                    new BusinessProperty { Name = "ItemType", Value = "IT" },
                    new BusinessProperty { Name = "SAPQty", Value = item.Header["SAPQty"] },
                });
                SubBusinessItemContainer subBusinessItemContainer = new SubBusinessItemContainer
                {
                    Properties = properties,
                };
                // The bin-enabled flag is looked up for the header's warehouse and passed in, so
                // the first location depends on whether that warehouse uses bins.
                BusinessItemTools.AddFirstLocationProperty(transactionWMS, subBusinessItemContainer, this.Connection, item.Header["ItemCode"], item.Header["WhsCode"], this.binEnabledCached.BinEnabled(this.Connection, item.Header.GetValue<string>("WhsCode")));
                var quantity = this.Connection.ItemOnHandQuantityForWhs(this.transactionWMS, itemCode, whsCode, false, 1, false);
                // The stock status is checked against the full open inventory quantity for a
                // picking transaction, not against the zero picked quantity.
                BusinessItemTools.SetStockStatusProperty(subBusinessItemContainer, this.Connection, TransactionWMS.Picking, itemCode, whsCode, openInvQty, true);
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.Picking, value, subBusinessItemContainer, conn);
                // The container is appended only after its location, stock status and extra fields
                // are set, so callers see a complete line.
                subBusinessItem.Properties.Add(subBusinessItemContainer);
            }
        }
    }
}
