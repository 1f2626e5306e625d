/*
 * Adds a scanned item to a production goods receipt document held in a BusinessItem, where every
 * receipt line lives in the first child container. AddNewItem validates the scanned code first. It
 * then either reuses the line that already holds the same item and warehouse, or builds a new line
 * with default fields and runs the quantity helper, checkpoint validation and extra-field loading
 * on it. The line's WMSLineNum is returned through the out parameter. Callers reach the code
 * through the lazily created shared instance exposed by Manager.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.Extensions;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.CheckPointValidation.Configuration;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class Common
        {
        }

        public partial class GoodsReceipt
        {
            /// <summary>
            /// Single cached instance handed out by Manager and shared by every caller.
            /// </summary>
            private static ControllerTools.GoodsReceipt _manager;

            public static ControllerTools.GoodsReceipt Manager
            {
                get
                {
                    // Created on the first read of Manager; later reads return the same object.
                    if (ControllerTools.GoodsReceipt._manager == null)
                        ControllerTools.GoodsReceipt._manager = new ControllerTools.GoodsReceipt();
                    return ControllerTools.GoodsReceipt._manager;
                }
            }

            /// <summary>
            /// Mutates and returns the same document it receives; throws before any line change
            /// when the scanned code is rejected.
            /// </summary>
            public BusinessItem AddNewItem(
              HttpRequestMessage request,
              BusinessItem value,
              string itemCode,
              string whsCode,
              CylaLia.Connection.WMSConnection conn,
              out int wmsLineNum)
            {
                // Guarantees Childs[0] exists, because all lines are read from and added to that
                // first child.
                if (value.Childs.Count == 0)
                    value.Childs.Add(new SubBusinessItem());
                // An empty or null whsCode falls back to the document header's WhsCode.
                if (string.IsNullOrEmpty(whsCode))
                    whsCode = (string)value["WhsCode"];
                SubBusinessItem lines = value.Childs[0];
                // The out value must be set before the validation can throw; a first line on an
                // empty document keeps this 0.
                wmsLineNum = 0;
                BusinessItem warehouseItem = new BusinessItem();
                warehouseItem.Header["WhsCode"] = (object)whsCode;
                // The scan is checked against the PF item query when PF is installed, otherwise
                // against the production item query.
                QueryTypeEnum wmsType = conn.IsPFInstalled ? QueryTypeEnum.PFGetItem : QueryTypeEnum.ProductionGetItem;
                // The scanned code is checked before any line is touched, so a rejected scan
                // throws without changing the document; warehouseItem only carries the warehouse
                // into the check.
                if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, TransactionWMS.ProductionGoodsReceipt, wmsType, value, warehouseItem, (SubBusinessItemContainer)null, (BusinessProperties)value.UserFields, false))
                    throw new Exception(conn.Translator().Translate("Incorrect Item Code"));
                // A line matches only when both item and warehouse match, ignoring case, so "abc"
                // in "w1" reuses a line holding "ABC" in "W1". The same item in another warehouse
                // gets its own line.
                SubBusinessItemContainer existingLine = lines.Properties.FirstOrDefault<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase)));
                // A matching line is left untouched; only its WMSLineNum is passed back.
                if (existingLine == null)
                {
                    // The item master supplies the name, UoM, revision and manage type copied onto
                    // the line below.
                    SimpleBusinessItem itemDetails = conn.GetItemDetails(itemCode);
                    bool binEnabled = conn.BinEnabled(whsCode);
                    BusinessProperties businessProperties = new BusinessProperties();
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "Completed",
                        Value = (object)"0"
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "ItemCode",
                        Value = (object)itemCode
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "ItemName",
                        Value = itemDetails.Header["ItemName"]
                    });
                    // Quantity and OpenQuantity start at zero here; the HelperQty call after the
                    // line is added sets the quantity.
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "Quantity",
                        Value = (object)0
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "OpenQuantity",
                        Value = (object)0
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "WhsCode",
                        Value = (object)whsCode
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "BinEnabled",
                        Value = (object)binEnabled
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "UoM",
                        Value = itemDetails.Header["UoM"]
                    });
                    // FirstLocation starts as the warehouse code itself.
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "FirstLocation",
                        Value = (object)whsCode
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "Revision",
                        Value = itemDetails.Header["Revision"]
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "RevisionName",
                        Value = itemDetails.Header["RevisionName"]
                    });
                    // IsSerializedItem is only queried when serialization is installed, because &&
                    // short-circuits.
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "SerializedItem",
                        Value = (object)(conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                    });
                    // New numbers are the current maximum plus one, so existing numbers 0, 1 and 4
                    // give 5. Gaps are kept, and an empty line list keeps the initial 0.
                    if (lines.Properties.Count > 0)
                    {
                        wmsLineNum = lines.Properties.Max<SubBusinessItemContainer>((Func<SubBusinessItemContainer, int>)(p => p.GetValue<int>("WMSLineNum")));
                        ++wmsLineNum;
                    }
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "WMSLineNum",
                        Value = (object)wmsLineNum
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "Highlighted",
                        Value = (object)false
                    });
                    businessProperties.Add(new BusinessProperty()
                    {
                        Name = "ManageType",
                        Value = itemDetails.Header["ManageType"]
                    });
                    SubBusinessItemContainer newLine = new SubBusinessItemContainer()
                    {
                        Properties = businessProperties
                    };
                    // The line is added before the quantity, validation and extra-field steps, so
                    // those steps see it in the document, and Last() on the next calls returns
                    // this new line.
                    lines.Properties.Add(newLine);
                    // The helper finds the line through the document, item code and the line
                    // number just assigned.
                    new HelperQty(value, businessProperties, conn, itemCode, wmsLineNum, (System.Collections.Generic.List<LicensePlate>)null, -1, false, "", false, false, true, false, new bool?(), false).SetQuantityProperty();
                    // Runs the line-modification checkpoints of the production goods receipt
                    // against the newly added line.
                    CheckPointValidationManager.Manager.ExecuteValidation(conn, request, TransactionWMS.ProductionGoodsReceipt, CheckPointTypeEnum.OnSubBusinessItemModification, value, (BusinessItem)null, lines.Properties.Last<SubBusinessItemContainer>(), (BusinessProperties)null);
                    // Extra fields are loaded with the GoodsReceipt transaction setting, not
                    // ProductionGoodsReceipt, and are written into newLine.
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsReceipt, value, newLine, conn, (BusinessProperties)null, new bool?(), "", "");
                }
                else
                    wmsLineNum = existingLine.GetValue<int>("WMSLineNum");
                // The header ItemCode is cleared on both the new-line and existing-line paths
                // before the same document instance is returned.
                value["ItemCode"] = (object)"";
                return value;
            }
        }
    }
}
