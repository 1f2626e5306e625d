/*
 * Serves the V2 production receipt endpoints: it builds the planned-receipt view of a production
 * order, returns receipt schemas, and passes create and undo requests on to other code.
 * StartProductionOrderReceipt calls GetProductionOrderStartReceiptItem, which calls
 * GetProductionOrderPlannedItem. That method loads the order, fills a header from its first line,
 * and turns the rows from GetPreReceiptItems into lines under one SubBusinessItem. The schema
 * actions return the base BusinessItem schema, and the receipt routes add a receipt line container
 * to it. The undo and start actions catch errors and join them with the connection's last error
 * description into one internal server error response.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Interfaces;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Core2;
using CylaLia.Core2.DI;
using CylaLia.Core2.Interfaces;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Documents.Receipt;
using CylaLia.SAP.DI;
using CylaLia.SAP.DI.Company;
using CylaLia.SAP.DI.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Email.Models.DI;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.HanaQueryModels;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;
using CylaLia.WebAPI.Tools.Extensions.MESProductionOrderExtensions;
using CylaLia.WebAPI.Tools.Extensions.SAPProductionOrderExtensions;
using CylaLia.WebAPI.Tools.Logger;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class SAPProductionReceiptController : BaseController
    {
        /// <summary>
        /// Like the other label properties below, this has no backing field, so
        /// Connection.GetTranslation runs on every read and the text always follows the current
        /// connection's language.
        /// </summary>
        private string ParentLabel
        {
            get
            {
                return Connection.GetTranslation("Parent");
            }
        }

        private string ChildrenLabel
        {
            get
            {
                return Connection.GetTranslation("Children");
            }
        }

        private string WIPLabel
        {
            get
            {
                return Connection.GetTranslation("WIP");
            }
        }

        private string ReceiptedLabel
        {
            get
            {
                return Connection.GetTranslation("Receipted");
            }
        }

        private string ParentShortLabel
        {
            get
            {
                return Connection.GetTranslation("ParentShort");
            }
        }

        private string ChildrenShortLabel
        {
            get
            {
                return Connection.GetTranslation("ChildrenShort");
            }
        }

        private string WIPShortLabel
        {
            get
            {
                return Connection.GetTranslation("WIPShort");
            }
        }
        /// <summary>
        /// The batch, serial and location labels follow the same pattern, but no code in this file
        /// reads them.
        /// </summary>
        private string BatchNumberLabel
        {
            get
            {
                return Connection.GetTranslation("BatchNumber");
            }
        }
        private string SerialNumberLabel
        {
            get
            {
                return Connection.GetTranslation("SerialNumber");
            }
        }
        private string LocationLabel
        {
            get
            {
                return Connection.GetTranslation("Location");
            }
        }

        /// <summary>
        /// Builds the planned-receipt document for one production order: a header describing the
        /// finished item, plus one container whose lines are the receiptable rows from
        /// GetPreReceiptItems. The header starts with defaults so the shape is the same even when
        /// no order is loaded; a null docEntry becomes "-1".
        /// </summary>
        private BusinessItem GetProductionOrderPlannedItem(string docEntry, CylaLia.Core2.Interfaces.IConnection conn)
        {
            BusinessItem value = new BusinessItem()
            {
                Header = new BusinessItemDictionary
                {
                    {
                        "DocEntry",
                        docEntry ?? "-1"
                    },
                    {
                        "ItemCode",
                        string.Empty
                    },
                    {
                        "ItemName",
                        string.Empty
                    },
                    {
                        "Quantity",
                        0.0
                    },
                    {
                        "OpenQuantity",
                        0.0
                    },
                    {
                        "Completed",
                        "0"
                    },
                    {
                        "WhsCode",
                        string.Empty
                    },
                    {
                        "UoM",
                        string.Empty
                    },
                    {
                        "ItemType",
                        "MI"
                    },
                    {
                        "Receipted",
                        string.Empty
                    },
                    {
                        "ReceiptedQty",
                        0.0
                    },
                    {
                        "PlannedQty",
                        0.0
                    }
                }
            };
            // The single line container is added before the early return, so callers always get
            // exactly one SubBusinessItem in Properties, even an empty one.
            SubBusinessItem c = new SubBusinessItem();
            value.Properties.Add(c);
            // With no document entry the placeholder header is returned as is, without the WIP
            // keys and without touching the database.
            if (docEntry.IsNullOrEmpty())
            {
                return value;
            }
            // The WIP keys start at -1 and 0 and keep these values unless the WIP lookup further
            // down succeeds.
            value.Header.SetValue("WIPParentProductObject", -1);
            value.Header.SetValue("WIPParentProductParentId", 0);
            IProductionOrder productionOrder = conn.ProductionOrders();
            // GetByKey loads the order into productionOrder; every later read of its lines depends
            // on this succeeding, so a failed load stops here with the DI error text.
            if (!productionOrder.GetByKey(docEntry.toInt()))
            {
                throw new Exception($"There was an error reading back created {nameof(ProductionOrder)}: {conn.CompanyService.GetLastErrorDescription()}");
            }
            TransactionWMS[] array = GetPackingAndWMSTransactionType(productionOrder, conn);
            MESOrderTypes mESOrderType = productionOrder.GetMesType();
            // MES orders, and normal orders that have MES header rows, use the first transaction
            // type offset by 20; all other orders use the first transaction type unchanged. The
            // result drives the location property and the extra-field loading for every line.
            TransactionWMS transactionWMS = (TransactionWMS)(((mESOrderType == MESOrderTypes.mes_ProductionOrder) || ((mESOrderType == MESOrderTypes.Normal) && conn.GetHanaQueryResults(MESProductionOrderExtensions.MESHeaderQuery(productionOrder.AbsoluteEntry)).Count > 0)) ? (array[0] + 20) : array[0]);
            // The first production order line supplies the item code shown in the header, not the
            // order's ItemNo.
            string text = productionOrder.ProductionOrderLines[0].ItemCode;
            ProductionOrderStatusEnum statusEnum = productionOrder.ProductionOrderStatus.GetEnumValue<ProductionOrderStatusEnum>();

            // Open orders take warehouse and UoM from the first line; closed and cancelled orders
            // pick them differently in the else branch.
            if (statusEnum != ProductionOrderStatusEnum.Closed && statusEnum != ProductionOrderStatusEnum.Cancelled)
            {
                value.Header.SetValue("WhsCode", productionOrder.ProductionOrderLines[0].Warehouse);
                value.Header.SetValue("UoM", productionOrder.ProductionOrderLines[0].WarehouseInfo.MeasureUnit);

                // The WIP parent lookup runs only when the first line has a nonzero WIP account
                // and its item can be loaded by code; otherwise the -1/0 defaults stay.
                if (productionOrder.ProductionOrderLines[0].WipAccountNumber != 0 && conn.Items().GetByKey(productionOrder.ProductionOrderLines[0].ItemCode))
                {
                    value.Header.SetValue("WIPParentProductObject", productionOrder.ProductionOrderLines[0].ProductType);
                    IList<object> enumerator;
                    // The ProcessForce Unicode setting chooses between the NVARCHAR and plain
                    // variants of the production lines query; both get the same five parameters,
                    // with item and warehouse codes quoted for the database.
                    if (conn.ProcessForceConfig().UnicodeSupport == "Y")
                    {
                        if (!conn.InvokeHanaQuery(
                            SAPProductionOrderExtensions.NVarCharProductionLinesQuery,
                            new (string, string)[]
                            {
                            ("$DocEntry", productionOrder.AbsoluteEntry.ToString()),
                            ("$ProductType", ((int)productionOrder.ProductionOrderLines[0].ProductType).ToStringInvariant()),
                            ("$VisOrder", productionOrder.ProductionOrderLines[0].LineNumber.ToStringInvariant()),
                            ("$ItemCode", text.ToDbQuotedString()),
                            ("$WarehouseCode", productionOrder.ProductionOrderLines[0].Warehouse.ToDbQuotedString())
                            },
                            out enumerator))
                        {
                            throw new Exception($"There was an error getting the {nameof(WIPParent)} line for the created {nameof(ProductionOrder)}: {conn.CompanyService.GetLastErrorDescription()}");
                        }
                    }
                    else
                    {
                        if (!conn.InvokeHanaQuery(
                            SAPProductionOrderExtensions.ProductionLinesQuery,
                            new (string, string)[]
                            {
                            ("$DocEntry", productionOrder.AbsoluteEntry.ToString()),
                            ("$ProductType", ((int)productionOrder.ProductionOrderLines[0].ProductType).ToStringInvariant()),
                            ("$VisOrder", productionOrder.ProductionOrderLines[0].LineNumber.ToStringInvariant()),
                            ("$ItemCode", text.ToDbQuotedString()),
                            ("$WarehouseCode", productionOrder.ProductionOrderLines[0].Warehouse.ToDbQuotedString())
                            },
                            out enumerator))
                        {
                            throw new Exception($"There was an error getting the {nameof(WIPParent)} line for the created {nameof(ProductionOrder)}: {conn.CompanyService.GetLastErrorDescription()}");
                        }
                    }
                    // Exactly one row must match; zero or several matching rows are both treated
                    // as not found.
                    if (enumerator.Count != 1)
                    {
                        throw new Exception("There was an error getting the WIPParent line for the created ProductionOrder: Not found!");
                    }
                    Dictionary<string, object> dictionary = ((IEnumerable<object>)enumerator).First().ToDictionary();
                    // A missing ParentId column, or a null value, gives 0.
                    value.Header.SetValue("WIPParentProductParentId", dictionary.GetValueOrDefaultIfNotExists("ParentId", 0) ?? 0);
                }
            }
            else
            {
                // For closed or cancelled orders the warehouse comes from the first warehouse-type
                // line whose item differs from the order's ItemNo (case-insensitive). UoM is
                // cleared so the fallback below replaces it.
                value.Header.SetValue("WhsCode", productionOrder.ProductionOrderLines
                    .FirstOrDefault(x => !x.ItemCode.Equals(productionOrder.ItemNo, StringComparison.OrdinalIgnoreCase)
                                         && x.ItemType.GetEnumValue<ProductionOrderLineType>() == ProductionOrderLineType.warehouse)?.Warehouse);
                value.Header.SetValue("UoM", string.Empty);

                // If no such line exists, or its warehouse is blank, the first line's warehouse is
                // used instead.
                if (string.IsNullOrWhiteSpace(value.Header.GetValue<string>("WhsCode")))
                {
                    value.Header.SetValue("WhsCode", productionOrder.ProductionOrderLines[0].Warehouse);
                }
            }

            value.Header.SetValue("ItemCode", text.ToString());
            value.Header.SetValue("ItemName", productionOrder.ItemName.ToString());
            // Quantity, OpenQuantity and PlannedQty all start at the order's planned quantity;
            // nothing here subtracts what has already been receipted at header level.
            value.Header.SetValue("Quantity", productionOrder.PlannedQuantity);
            value.Header.SetValue("OpenQuantity", productionOrder.PlannedQuantity);
            value.Header.SetValue("Completed", "0");

            // When UoM is empty, the first line's VisualResourceCode is used. This always happens
            // for closed or cancelled orders, and for open orders only when the warehouse measure
            // unit is empty.
            if (value.Header.GetValue<string>("UoM").IsNullOrEmpty())
            {
                value.Header.SetValue("UoM", productionOrder.ProductionOrderLines[0].VisualResourceCode.ToString());
            }

            value.Header.SetValue("ItemType", "IT");
            // The interpolated literal 0 gives text such as "<label>: 0".
            value.Header.SetValue("Receipted", $"{ReceiptedLabel}: {0}");
            value.Header.SetValue("ReceiptedQty", "0");
            value.Header.SetValue("PlannedQty", productionOrder.PlannedQuantity);
            int counter = 0;
            string receiptedString = ReceiptedLabel;
            // One instance is shared by every line in the loop, so all bin-enabled checks for
            // warehouses go through the same object.
            BinEnabledCached binEnabledCached = new BinEnabledCached();

            List<SimpleBusinessItem> preReceiptItems = GetPreReceiptItems(productionOrder, conn);

            preReceiptItems.ForEach(
                item =>
            {
                // Remaining quantity is planned minus receipted, clamped at zero. ReceiptedQty was
                // built as PlannedQty - OpenQuantity, so for planned 10 and open 4, receipted is 6
                // and the remaining quantity shown is 4. For open 12, receipted is -2 and the
                // result 12 is not clamped; the clamp only acts on a negative difference.
                double plannedQty = item.Header.GetValue<double>("PlannedQty");
                double num3 = item.Header.GetValue<double>("ReceiptedQty");
                plannedQty -= num3;
                if (plannedQty < 0.0)
                {
                    plannedQty = 0.0;
                }

                string itemCode = item.Header["ItemCode"];
                string whsCode = item.Header["WhsCode"];

                // Each line starts with Quantity 0, so the user enters the amount to receipt;
                // OpenQuantity and PlannedQty both carry the remaining quantity calculated above.
                BusinessProperties properties = new BusinessProperties
                {
                    new BusinessProperty()
                    {
                        Name = "DocEntry",
                        Value = item.Header["DocEntry"]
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
                        Value = plannedQty
                    },
                    new BusinessProperty
                    {
                        Name = "Completed",
                        Value = "0"
                    },
                    new BusinessProperty
                    {
                        Name = "WhsCode",
                        Value = whsCode
                    },
                    new BusinessProperty
                    {
                        Name = "UoM",
                        Value = item.Header["UoM"]
                    },
                    new BusinessProperty
                    {
                        Name = "WMSLineNum",
                        Value = counter,
                        DataType = PropertyDataType.IntegerOrEmpty
                    },
                    new BusinessProperty
                    {
                        Name = "ManageType",
                        Value = conn.GetManageType(itemCode)
                    },
                    new BusinessProperty
                    {
                        Name = "ItemType",
                        Value = "IT"
                    },
                    new BusinessProperty
                    {
                        Name = "Receipted",
                        Value = $"{receiptedString}: {num3}"
                    },
                    new BusinessProperty
                    {
                        Name = "ReceiptedQty",
                        Value = num3
                    },
                    new BusinessProperty
                    {
                        Name = "PlannedQty",
                        Value = plannedQty
                    }
                };

                var subBusinessItem = new SubBusinessItemContainer()
                {
                    Properties = properties
                };

                // The line is attached to the container before location and extra fields are
                // added, and those later calls fill in the same subBusinessItem object.
                c.Properties.Add(subBusinessItem);
                // The first location property uses the order's WMS transaction type and whether
                // the line's warehouse is bin-enabled.
                transactionWMS.AddFirstLocationProperty(subBusinessItem, Connection, itemCode, whsCode, binEnabledCached.BinEnabled(Connection, whsCode));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(transactionWMS, value, subBusinessItem, conn);
                counter++;
            });
            return value;
        }

        /// <summary>
        /// Returns the planned-receipt document; when readOnlyCompleted is set and the order is
        /// closed, top-level properties named LineId are also removed.
        /// </summary>
        private BusinessItem GetProductionOrderStartReceiptItem(string docEntry, CylaLia.Core2.Interfaces.IConnection conn, bool readOnlyCompleted)
        {
            var value = GetProductionOrderPlannedItem(docEntry, conn);
            if (!readOnlyCompleted) return value;

            // The order is loaded again here. If it cannot be loaded, the status counts as Closed,
            // so the LineId removal still runs.
            ProductionOrderStatusEnum productionOrderStatusEnum = conn.ProductionOrders().GetByKey(docEntry.toInt()) ?
                conn.ProductionOrders().ProductionOrderStatus.GetEnumValue<ProductionOrderStatusEnum>() : ProductionOrderStatusEnum.Closed;

            if (productionOrderStatusEnum != ProductionOrderStatusEnum.Closed) return value;

            // Only the document's top-level properties are searched; lines inside the
            // sub-container are not touched.
            value.Properties.RemoveAll(prp => prp.Name == "LineId");

            return value;
        }

        /// <summary>
        /// Collects one row per division-warehouse batch or serial entry of the order. The list is
        /// empty whenever any line is a warehouse-type line with ProductType 0.
        /// </summary>
        private List<SimpleBusinessItem> GetPreReceiptItems(IProductionOrder productionOrder, CylaLia.Core2.Interfaces.IConnection conn)
        {
            List<SimpleBusinessItem> preReceiptItems = new List<SimpleBusinessItem>();
            if (!(from x in productionOrder.ProductionOrderLines
                  where x.ItemType == (int)ProductionOrderLineType.warehouse && x.ProductType == 0
                  select x).Any())
            {
                string divWhsBatchQuery = SAPProductionOrderExtensions.DivWhsBatchProductionLinesQuery;
                string divWhsBatchQueryUnicode = SAPProductionOrderExtensions.DivWhsBatchProductionLinesQueryUnicode;
                // The status is read from a separately created ProductionOrders object, not from
                // the productionOrder argument. A Released status switches both query variants to
                // the serial versions; any other status uses the batch versions.
                if (conn.ProductionOrders().ProductionOrderStatus.GetEnumValue<ProductionOrderStatusEnum>() == ProductionOrderStatusEnum.Released)
                {
                    divWhsBatchQuery = SAPProductionOrderExtensions.DivWhsSerialProductionLinesQuery;
                    divWhsBatchQueryUnicode = SAPProductionOrderExtensions.DivWhsSerialProductionLinesQueryUnicode;
                }

                // As in GetProductionOrderPlannedItem, the Unicode setting picks the query
                // variant; the order's AbsoluteEntry is the only argument.
                List<ProductionOrderDivisionWarehouseBatch> hanaQueryResults = (conn.ProcessForceConfig().UnicodeSupport == "Y" ? conn.GetHanaQueryResults(divWhsBatchQueryUnicode, productionOrder.AbsoluteEntry.ToString()) : conn.GetHanaQueryResults(divWhsBatchQuery, productionOrder.AbsoluteEntry.ToString()));
                // subLineId is not reset between source lines, so it counts rows across the whole
                // result.
                int subLineId = 0;
                hanaQueryResults.ForEach(delegate (ProductionOrderDivisionWarehouseBatch pr)
                {
                    preReceiptItems.Add(new SimpleBusinessItem
                    {
                        Header = new BusinessItemDictionary
                {
                    {
                        "DocEntry",
                        productionOrder.AbsoluteEntry
                    },
                    {
                        "ItemCode",
                        pr.ItemCode
                    },
                    {
                        "ItemName",
                        pr.ItemName
                    },
                    {
                        "OpenQuantity",
                        pr.OpenQuantity
                    },
                    {
                        "Completed",
                        pr.Completed
                    },
                    {
                        "WhsCode",
                        pr.WhsCode
                    },
                    {
                        "BatchNum",
                        pr.BatchNum
                    },
                    {
                        "IntrSerial",
                        pr.IntrSerial
                    },
                    {
                        "UoM",
                        pr.UoM
                    },
                    {
                        "ReceiptedQty",
                        pr.PlannedQty - pr.OpenQuantity
                    },
                    {
                        "PlannedQty",
                        pr.PlannedQty
                    },
                    {
                        "MfrSerial",
                        pr.MfrSerial
                    },
                    {
                        "SystemSerial",
                        pr.SystemSerial
                    }
                }
                    });
                    // Sets LineId to source LineId × 10000 + subLineId, then advances subLineId by
                    // one. For example, rows with LineId 2 then 3 get 20000 then 30001.
                    subLineId = (preReceiptItems.Last().Header["LineId"] = pr.LineId * 10000 + subLineId) - pr.LineId * 10000 + 1;
                });
            }

            return preReceiptItems;
        }

        #region [Schema]

        /// <summary>
        /// Route without a transaction type; returns the generic receipt schema.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Authorize]
        [System.Web.Http.Route("V2/ProductionReceipt/Schema")]
        public virtual System.Web.Http.IHttpActionResult ProductionReceiptSchema()
        {
            return ProductionReceiptV2SchemaWithoutTransactionType();
        }

        [System.Web.Http.HttpGet]
        [System.Web.Http.Authorize]
        [System.Web.Http.Route("V2/ProductionReceipt/Schema/{transactionType?}")]
        public virtual System.Web.Http.IHttpActionResult ProductionReceiptSchema(string transactionType)
        {
            // An empty or missing optional segment falls back to the generic schema, the same as
            // the route without a segment.
            if (transactionType.IsNullOrEmpty())
            {
                return ProductionReceiptV2SchemaWithoutTransactionType();
            }

            // transactionType is treated as a production order document entry in
            // ProductionReceiptV2Schema.
            return ProductionReceiptV2Schema(transactionType);
        }

        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("V2/ProductionIssue/Schema/{transactionType?}")]
        public virtual System.Web.Http.IHttpActionResult ProductionIssueSchema(string transactionType)
        {
            // Returns only the base BusinessItem schema with empty properties removed;
            // transactionType is not used and no line container is added.
            return SchemaResult(BusinessItem.GetSchema()).WithoutEmptyProperties();
        }

        /// <summary>
        /// Adds one line container to the base schema. Item code, item name, open quantity and UoM
        /// are marked as output; Quantity, Completed and WhsCode are left without a PropertyType.
        /// </summary>
        private System.Web.Http.IHttpActionResult ProductionReceiptV2SchemaWithoutTransactionType()
        {
            BusinessItem schema = BusinessItem.GetSchema();

            schema.Properties.Add(new SubBusinessItemContainer
            {
                Properties = new BusinessProperties
                {
                    new BusinessProperty
                    {
                        Name = itemCode,
                        PropertyType = PropertyType.Output
                    },
                    new BusinessProperty
                    {
                        Name = itemName,
                        PropertyType = PropertyType.Output
                    },
                    new BusinessProperty
                    {
                        Name = "Quantity"
                    },
                    new BusinessProperty
                    {
                        Name = openQuantity,
                        PropertyType = PropertyType.Output
                    },
                    new BusinessProperty
                    {
                        Name = "Completed",
                    },
                    new BusinessProperty
                    {
                        Name = "WhsCode"
                    },
                    new BusinessProperty
                    {
                        Name = "UoM",
                        PropertyType = PropertyType.Output
                    }
                }
            });
            return SchemaResult(schema).WithoutEmptyProperties();
        }
        /// <summary>
        /// Int32.Parse throws on text that is not a whole number; the exception is not caught in
        /// this method. An order that cannot be loaded counts as Closed.
        /// </summary>
        private System.Web.Http.IHttpActionResult ProductionReceiptV2Schema(string transactionType)
        {
            var schemaResult = BusinessItem.GetSchema();
            var productionOrder = conn.ProductionOrders();

            ProductionOrderStatusEnum statusEnum = ProductionOrderStatusEnum.Closed;
            if (productionOrder.GetByKey(Int32.Parse(transactionType)))
            { statusEnum = productionOrder.ProductionOrderStatus.GetEnumValue<ProductionOrderStatusEnum>(); }

            // Both branches add the same seven properties with the same property types. The only
            // difference is order: for closed or cancelled orders WhsCode comes right after
            // Quantity, otherwise it comes after Completed.
            if (statusEnum == ProductionOrderStatusEnum.Closed || statusEnum == ProductionOrderStatusEnum.Cancelled)
            {
                schemaResult.Properties.Add(new SubBusinessItemContainer
                {
                    Properties = new BusinessProperties
                    {
                        new BusinessProperty
                        {
                            Name = itemCode,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = itemName,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = "Quantity"
                        },
                        new BusinessProperty
                        {
                            Name = "WhsCode"
                        },
                        new BusinessProperty
                        {
                            Name = openQuantity,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = "Completed",
                        },
                        new BusinessProperty
                        {
                            Name = "UoM",
                            PropertyType = PropertyType.Output
                        }
                    }
                });
            }
            else
            {
                schemaResult.Properties.Add(new SubBusinessItemContainer
                {
                    Properties = new BusinessProperties
                    {
                        new BusinessProperty
                        {
                            Name = itemCode,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = itemName,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = "Quantity"
                        },
                        new BusinessProperty
                        {
                            Name = openQuantity,
                            PropertyType = PropertyType.Output
                        },
                        new BusinessProperty
                        {
                            Name = "Completed",
                        },
                        new BusinessProperty
                        {
                            Name = "WhsCode"
                        },
                        new BusinessProperty
                        {
                            Name = "UoM",
                            PropertyType = PropertyType.Output
                        }
                    }
                });
            }

            return SchemaResult(schemaResult).WithoutEmptyProperties();
        }

        #endregion

        #region [Methods]
        /// <summary>
        /// Creation is delegated to CreateProductionReceiptInternal, whose two-part result is
        /// passed unchanged to InternalResult to build the response.
        /// </summary>
        [System.Web.Http.HttpPost]
        [System.Web.Http.Authorize]
        [System.Web.Http.Route("V2/ProductionReceipt")]
        public virtual System.Web.Http.IHttpActionResult CreateProductionReceipt([System.Web.Http.FromBody]BusinessItem value)
        {
            var result = CreateProductionReceiptInternal(value);
            return InternalResult(result.Item1, result.Item2);
        }

        
        /// <summary>
        /// Undoes a receipt identified by the body's DocEntry, passing along the configured extra
        /// receipt fields read from the same body.
        /// </summary>
        [System.Web.Http.HttpPost]
        [System.Web.Http.Authorize]
        [System.Web.Http.Route("V2/ProductionReceipt/Undo")]
        public virtual System.Web.Http.IHttpActionResult UndoProductionReceipt([System.Web.Http.FromBody]BusinessItem value)
        {
            try
            {
                string number = value.GetValue("DocEntry");

                // Only DocEntry is checked here; whether the document exists is left to
                // UndoReceipt.
                if (number.IsNullOrEmpty())
                {
                    throw new Exception("Document entry filed must not be empty");
                }

                BusinessProperties businessPropertyList = new BusinessProperties();

                // Each configured extra field name is copied with its request value, which may be
                // null when the body lacks that field, and then turned into key/value pairs for
                // the undo call.
                IEnumerable<string> fields = conn.GetProductionReceiptExtraFieldsPropertyNames();

                foreach (var field in fields)
                    businessPropertyList.Add(new BusinessProperty { Name = field, Value = value.GetValue(field) });

                var fieldsKeyValue = businessPropertyList.ToFieldsKeyValue();

                bool b = conn.Customization().Receipt().UndoReceipt(number, fieldsKeyValue, out string message);

                // A false result throws with the message from UndoReceipt, so the catch block
                // handles it like any other error.
                if (!b) throw new Exception(message);

                return Ok();
            }
            catch (Exception ex)
            {
                // The DI layer's last error, if any, is listed before the exception details; the
                // entries are joined with a newline and "- ", so each one after the first starts a
                // new dash-prefixed line.
                var error = conn.GetLastErrorDescription();
                List<string> errors = new List<string>();
                if (string.IsNullOrEmpty(error) == false)
                    errors.Add(error);
                errors.AddRange(BuildMainException(ex, BusinessObjectInfo.FormID));
                return InternalServerError(string.Join($"{Environment.NewLine}- ", errors));
            }
        }

        /// <summary>
        /// Returns the planned-receipt document for the order in DocEntry; a ReadOnlyCompleted
        /// property equal to exactly "Y" enables the closed-order LineId removal.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Authorize]
        [System.Web.Http.Route("V2/ProductionReceipt/StartReceipt")]
        public virtual System.Web.Http.IHttpActionResult StartProductionOrderReceipt([System.Web.Http.FromBody]BusinessItem value)
        {
            try
            {
                string text = value.GetValue("DocEntry");

                if (text.IsNullOrEmpty())
                {
                    // The missing-DocEntry message is translated, unlike the fixed English text in
                    // the undo action.
                    throw new Exception(Connection.GetTranslation("NoDocEntry"));
                }

                return Json(GetProductionOrderStartReceiptItem(text, conn, value.GetProperty("ReadOnlyCompleted")?.Value == "Y"));
            }
            catch (Exception ex)
            {
                var error = conn.GetLastErrorDescription();
                List<string> errors = new List<string>();
                if (string.IsNullOrEmpty(error) == false)
                    errors.Add(error);
                errors.AddRange(BuildMainException(ex, BusinessObjectInfo.FormID));
                return InternalServerError(string.Join($"{Environment.NewLine}- ", errors));
            }
        }

        /// <summary>
        /// Reads the maximum receipt DocEntry/LineID pair through the query factory and builds one
        /// UPDATE statement per configured extra field for that row of the receipt table. The built
        /// text is kept only in final_string.
        /// </summary>
        private void changeReceiptItemExtraFields(int i, IDictionary<string, IDbDataParameter> dic, BusinessItem item)
        {
            // Single() throws unless the query returns exactly one row.
            var query = (MaxReceiptQuery)CylaLia.ProcessForce.API.Query.QueryFactory.GetSeriesService(dic).Execute(new Query.GetMaxReceiptIdQuery()).Single();

            var queryString = new StringBuilder();

            foreach (var field in conn.GetProductionReceiptExtraFieldsPropertyNames())
                queryString.AppendLine($@"Update ""@CT_PF_OPRR"" SET {field} = '{item.GetValue(field)?.Replace("'", "''")}' WHERE DocEntry = {query.DocEntry} AND LineId = {query.LineID} ");

            var final_string = queryString.ToString();
        }

        #endregion
    }
}
