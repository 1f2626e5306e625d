/*
 * Adds scanned items as lines of a return document held in a BusinessItem and chooses a default
 * bin for returned stock. AddNewItem validates the scanned code, checks serialization
 * prerequisites, and then either reuses the line already matching the item and warehouse or builds
 * a new line. A new line gets the next WMS line number, its quantity set, before-add checkpoint
 * validation and extra field values. GetDefaultBinAbsToReturn reads a configuration value to take
 * the bin from the item default or the warehouse default, or to signal that it should come from
 * the base document. Return and ReturnPO each expose a shared instance created on first access.
 */
using System;
using CylaLia.Core.DI.Tools;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Managers;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools.Extensions;
using PropertyDataType = CylaLia.WebAPI.Model.BusinessItem.PropertyDataType;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class Return
        {
            /// <summary>
            /// Filled on the first read of Manager and reused on later reads.
            /// </summary>
            static Return _manager;
            public static Return Manager => _manager ?? (_manager = new Return());

            /// <summary>
            /// Mutates and returns the same value object; wmsLineNum receives the line number of
            /// the new or the reused line.
            /// </summary>
            public BusinessItem AddNewItem(HttpRequestMessage request, BusinessItem value, string itemCode,
                string whsCode, WMSConnection conn,
                out int wmsLineNum, WMSSession session)
            {
                // Lines live in the Properties of the first child, so one empty child is created
                // when none exists.
                if (value.Childs.Count == 0)
                    value.Childs.Add(new SubBusinessItem());

                // A separate item that carries only the warehouse goes to validation, and the
                // query type switches to PF_Items when conn reports that module installed.
                var businessItemForValidation = new BusinessItem();
                businessItemForValidation.Header["WhsCode"] = whsCode;
                var queryType = conn.IsPFInstalled ? QueryTypeEnum.PF_Items : QueryTypeEnum.Items;
                var ok = Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request,
                    TransactionWMS.Return_DN, queryType, value,
                    businessItemForValidation);
                // A failed validation throws a translated message before any line is added,
                // although the empty child from above remains.
                if (!ok)
                    throw new Exception(conn.Translator().Translate("Incorrect Item Code"));
                // Serialized items need serialization enabled in configuration and a Service Layer
                // connection, and each missing condition throws its own translated message.
                if (conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                {
                    if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("SerializationEnabled"))
                        throw new Exception(conn.Translator().Translate("Serialization is disabled"));
                    if (!ServiceLayerConnection.IsServiceLayerConnected(conn, session))
                        throw new Exception(
                            conn.Translator().Translate("Cannot connect to CylaLia AppEngine"));
                }

                var parent = value.Childs[0];
                wmsLineNum = 0;
                // Matches on ItemCode and WhsCode, ignoring case, so scanning the same item again
                // for the same warehouse reuses the existing line instead of adding a second one.
                var firstItem =
                    parent.Properties.FirstOrDefault(prp =>
                        prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) &&
                        prp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase));

                if (firstItem == null)
                {
                    var item = conn.GetItemDetails(itemCode);
                    var binEnabled = conn.BinEnabled(whsCode);
                    // A new line starts with zero Quantity and OpenQuantity, not completed,
                    // FirstLocation set to the warehouse, and -1 in both base document fields.
                    var newBusinessProperties = new BusinessProperties
                    {
                        new BusinessProperty
                        {
                            Name = "Completed",
                            Value = 0
                        },
                        new BusinessProperty
                        {
                            Name = "ItemCode",
                            Value = itemCode
                        },
                        new BusinessProperty
                        {
                            Name = "ItemName",
                            Value = item.Header["ItemName"]
                        },
                        new BusinessProperty
                        {
                            Name = "Quantity",
                            Value = 0
                        },
                        new BusinessProperty
                        {
                            Name = "OpenQuantity",
                            Value = 0
                        },
                        new BusinessProperty
                        {
                            Name = "WhsCode",
                            Value = whsCode
                        },
                        new BusinessProperty
                        {
                            Name = "BinEnabled",
                            Value = binEnabled
                        },
                        new BusinessProperty
                        {
                            Name = "UoM",
                            Value = item.Header["UoM"]
                        },
                        new BusinessProperty
                        {
                            Name = "BaseDocEntry",
                            Value = -1
                        },
                        new BusinessProperty
                        {
                            Name = "BaseDocLineNum",
                            Value = -1
                        },
                        new BusinessProperty
                        {
                            Name = "FirstLocation",
                            Value = whsCode
                        }
                    };

                    // The next number is the highest existing WMSLineNum plus one, and the first
                    // line gets 0; for example, existing numbers 0, 1 and 4 give 5, so gaps are
                    // never refilled.
                    if (parent.Properties.Count > 0)
                    {
                        wmsLineNum = parent.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                        wmsLineNum += 1;
                    }

                    newBusinessProperties.Add(new BusinessProperty
                        {Name = "WMSLineNum", Value = wmsLineNum, DataType = PropertyDataType.Integer});
                    newBusinessProperties.Add(new BusinessProperty {Name = "Highlighted", Value = false});
                    newBusinessProperties.Add(new BusinessProperty
                        {Name = "ManageType", Value = item.Header["ManageType"]});

                    var newBusinessItem = new SubBusinessItemContainer
                    {
                        Properties = newBusinessProperties,
                    };

                    // The line is added before the quantity helper and validation run, because the
                    // validation call takes it back as parent.Properties.Last().
                    parent.Properties.Add(newBusinessItem);
                    // The helper receives the whole document, the new property set and the line
                    // number so it can set the Quantity property on this line.
                    var helperQty = new HelperQty(value, newBusinessProperties, conn, itemCode, wmsLineNum);
                    helperQty.SetQuantityProperty();
                    CheckPointValidationManager.Manager.ExecuteValidation(conn, request, TransactionWMS.Return_DN,
                        CheckPointTypeEnum.BeforeAdd, value, null, parent.Properties.Last());
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.Return_DN, value, newBusinessItem,
                        conn);
                }
                else
                    wmsLineNum = firstItem.GetValue<int>("WMSLineNum");

                // Clears the header's ItemCode on both paths before the document is returned.
                value["ItemCode"] = "";
                return value;
            }

            /// <summary>
            /// Returns a bin absolute entry, or 0 when no bin is chosen here;
            /// copyBinFromBaseDocument is true only for the SameAsBaseDocument setting.
            /// </summary>
            public int GetDefaultBinAbsToReturn(WMSConnection conn, string whsCode, string itemCode,
                out bool copyBinFromBaseDocument)
            {
                // Assigned first so that every branch leaves the out parameter set.
                copyBinFromBaseDocument = false;
                var parameter =
                    Base.CustomConfig.CustomConfigurationManager.GetReader(conn)
                        .ReadEnumValue<Base.Enums.ReturnDeliveryLocationEnum>("ReturnAutoSelectLocationToReturn");
                switch (parameter)
                {
                    case Base.Enums.ReturnDeliveryLocationEnum.DefaultForItem:
                        return conn.Token.GetDefaultItemBinLocationForWarehouse(whsCode, itemCode);

                    case Base.Enums.ReturnDeliveryLocationEnum.DefaultForWarehouse:
                        return conn.DefaultBinAbsForWarehouse(whsCode);

                    case Base.Enums.ReturnDeliveryLocationEnum.SameAsBaseDocument:
                        copyBinFromBaseDocument = true;
                        // 0 together with a true flag tells the caller to take the bin from the
                        // base document instead.
                        return 0;
                    // Any other setting gives 0 with the flag left false.
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Discards the flag, so under SameAsBaseDocument the caller receives only 0, the same
            /// value as when no default exists.
            /// </summary>
            public int GetDefaultBinAbsToReturn(WMSConnection conn, string whsCode, string itemCode)
            {
                var copyBinFromBaseDocument = false;
                return GetDefaultBinAbsToReturn(conn, whsCode, itemCode, out copyBinFromBaseDocument);
            }
        }

        public partial class ReturnPO
        {
            private static ReturnPO _manager;

            /// <summary>
            /// Same pattern as Return.Manager: the instance is created when _manager is null and
            /// returned on every later access.
            /// </summary>
            public static ReturnPO Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new ReturnPO();
                    return _manager;
                }
            }
        }
    }
}
