/*
 * Turns one row of a source document into a line on a shared receipt item. A caller sets the
 * builder's public fields, then calls AddLine once per source row. Each call reads the row's
 * header values and fills a new property list with item, warehouse, unit, open quantity, base
 * document links, manage type and revision data. It appends that list to receiptLine, then lets
 * the extra-field, first-location and quantity helpers add to the same container. The counter
 * field carries over between calls and numbers the lines in call order, and a small holder class
 * carries one line-number integer.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.Base.Managers;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.Documents;
using System;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private sealed partial class ClosedOrderLineBuilder
        {
            /// <summary>
            /// Supplies the custom configuration and the two connection members, conn and
            /// Connection, that AddLine queries.
            /// </summary>
            public GoodsReceiptPOController controller;
            public int counter;
            /// <summary>
            /// Receipt header item: its CardCode is copied onto every line, and it is passed whole
            /// to the extra-field loader and to HelperQty.
            /// </summary>
            public BusinessItem value;
            /// <summary>
            /// Collects one property container per AddLine call.
            /// </summary>
            public SubBusinessItem receiptLine;
            /// <summary>
            /// Passed to the first-location lookup, while the extra-field loader always uses
            /// TransactionWMS.GRPO.
            /// </summary>
            public TransactionWMS transactionWMS;
            /// <summary>
            /// Answers, per warehouse code, whether the warehouse is bin-enabled, for the
            /// first-location lookup.
            /// </summary>
            public BinEnabledCached binEnabledCached;

            internal void AddLine(SimpleBusinessItem item)
            {
                string itemCode = item.Header["ItemCode"];
                string whsCode = item.Header["WhsCode"];
                // The base-document unit path applies only when the configuration flag is on and
                // the item's WMS manage type is not SN, so SN items always use inventory quantity
                // and unit.
                bool useBaseUoMFromBaseDoc = controller.CustomConfiguration.ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument")
                    && controller.conn.GetManageTypeWMS(itemCode).EqualsICIC("SN") == false;
                // Example: flag on, non-SN item and UseBaseUn "N" take OpenQty; the flag off or
                // any other UseBaseUn value takes OpenInvQty. The comparison with "N" is exact and
                // case-sensitive.
                double openQuantity = useBaseUoMFromBaseDoc && item.Header.GetValue<string>("UseBaseUn").Equals("N") 
                    ? item.Header["OpenQty"] 
                    : item.Header["OpenInvQty"];
                // Same condition as the quantity, and unitMsr must also be non-empty, otherwise
                // InvntryUom is used.
                string uom = useBaseUoMFromBaseDoc && item.Header.GetValue<string>("UseBaseUn").Equals("N") && !string.IsNullOrEmpty(item.Header["unitMsr"])
                    ? item.Header["unitMsr"] 
                    : item.Header["InvntryUom"];
                // Catch-weight items get the inventory unit whatever was chosen above; the open
                // quantity chosen above is kept.
                if (item.Header.GetValue<string>("catchWeightItem").EqualsICIC("Y"))
                {
                    uom = item.Header["InvntryUom"];
                }

                BusinessProperties businessProperties = new BusinessProperties();
                businessProperties.Add(new BusinessProperty
                {
                    Name = "ItemCode",
                    Value = itemCode
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "ItemName",
                    Value = item.Header["ItemName"]
                });
                // Quantity starts at 0 and Completed at "0"; HelperQty.SetQuantityProperty runs at
                // the end against this same property list.
                businessProperties.Add(new BusinessProperty
                {
                    Name = "Quantity",
                    Value = 0
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "OpenQuantity",
                    Value = openQuantity
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "Completed",
                    Value = "0"
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "WhsCode",
                    Value = item.Header["WhsCode"]
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "UoM",
                    Value = uom
                });
                // Stamped with the counter before the increment at the end of the method.
                businessProperties.Add(new BusinessProperty
                {
                    Name = "WMSLineNum",
                    Value = counter,
                    DataType = PropertyDataType.INTEGER
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "CardCode",
                    Value = value["CardCode"]
                });
                // BaseDocEntry and BaseDocLineNum link the line to its source row; the same two
                // values key the revision and classification queries below.
                businessProperties.Add(new BusinessProperty
                {
                    Name = "BaseDocEntry",
                    Value = item.Header["DocEntry"]
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "BaseDocLineNum",
                    Value = item.Header["LineNum"]
                });
                // Filled from GetManageType, while the unit decision above used GetManageTypeWMS.
                businessProperties.Add(new BusinessProperty
                {
                    Name = "ManageType",
                    Value = controller.conn.GetManageType(itemCode)
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "ItemType",
                    Value = "IT"
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "UpQty",
                    Value = item.Header["UpQty"]
                });
                businessProperties.Add(new BusinessProperty
                {
                    Name = "BuyUnitMsr",
                    Value = item.Header["BuyUnitMsr"]
                });
                // Revision data is looked up only when IsPFInstalled; otherwise both revision
                // properties are empty strings and no Classification property is added.
                if (controller.Connection.IsPFInstalled)
                {
                    // The query text is built with string.Format from the source row's DocEntry
                    // and LineNum and reads both revision columns of the matching PCH1 row.
                    SimpleBusinessItem revisionData = controller.Connection.ExecuteMultiFieldQuery(
                        string.Format("SELECT \"U_Revision\", \"U_RevisionName\" FROM \"PCH1\" WHERE \"DocEntry\" = {0} AND \"LineNum\" = {1}", item.Header["DocEntry"], item.Header["LineNum"]));
                    // The row's revision is used only if a row came back and U_Revision is
                    // non-empty; otherwise both values come from the item details, so Revision and
                    // RevisionName always come from one source.
                    if (revisionData.Header.Count > 0 && !string.IsNullOrEmpty(revisionData.Header["U_Revision"]))
                    {
                        businessProperties.Add(new BusinessProperty
                        {
                            Name = "Revision",
                            Value = revisionData.Header["U_Revision"],
                            DataType = PropertyDataType.STRING
                        });
                        businessProperties.Add(new BusinessProperty
                        {
                            Name = "RevisionName",
                            Value = revisionData.Header["U_RevisionName"],
                            DataType = PropertyDataType.STRING
                        });
                    }
                    else
                    {
                        SimpleBusinessItem itemDetails = controller.Connection.GetItemDetails(itemCode);
                        businessProperties.Add(new BusinessProperty
                        {
                            Name = "Revision",
                            Value = itemDetails.Header["Revision"],
                            DataType = PropertyDataType.STRING
                        });
                        businessProperties.Add(new BusinessProperty
                        {
                            Name = "RevisionName",
                            Value = itemDetails.Header["RevisionName"],
                            DataType = PropertyDataType.STRING
                        });
                    }

                    // Read from the same PCH1 row and added without checking for an empty result.
                    string classification = controller.conn.ExecuteScalar<string>(string.Format("SELECT \"U_Classification\" FROM \"PCH1\" WHERE \"DocEntry\" = {0} AND \"LineNum\" = {1}", (object)item.Header["DocEntry"], (object)item.Header["LineNum"]));
                    businessProperties.Add(new BusinessProperty
                    {
                        Name = "Classification",
                        Value = classification
                    });
                }
                else
                {
                    // Without PF the revision keys are still present, with empty values.
                    businessProperties.Add(new BusinessProperty
                    {
                        Name = "Revision",
                        Value = "",
                        DataType = PropertyDataType.STRING
                    });
                    businessProperties.Add(new BusinessProperty
                    {
                        Name = "RevisionName",
                        Value = "",
                        DataType = PropertyDataType.STRING
                    });
                }

                SubBusinessItemContainer subBusinessItemContainer = new SubBusinessItemContainer
                {
                    Properties = businessProperties
                };
                // The container joins receiptLine before the helpers run; each following call
                // receives this same container and adds to it.
                receiptLine.Properties.Add(subBusinessItemContainer);
                // Adds the configured extra fields for GRPO, using the header item as well as the
                // line.
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GRPO, value, subBusinessItemContainer, controller.conn);
                // Whether the warehouse is bin-enabled is taken from binEnabledCached for this
                // line's WhsCode and passed to the first-location helper.
                BusinessItemTools.AddFirstLocationProperty(transactionWMS,
                    subBusinessItemContainer, controller.Connection, itemCode, whsCode, binEnabledCached.BinEnabled(controller.Connection, whsCode));
                // HelperQty gets the header item, this line's property list and the item code; the
                // remaining arguments are fixed constants for this builder.
                HelperQty helperQty = new HelperQty(value, subBusinessItemContainer.Properties,
                    controller.Connection, itemCode, -1, null, -1, false, "", false, false, true, false);
                // Runs last, so the extra-field and location properties are already in the list it
                // works on.
                helperQty.SetQuantityProperty();
                // Advances the shared counter only after the line is complete, so the next call
                // gets the next WMSLineNum.
                counter++;
            }
        }

        private sealed partial class WmsLineNumScope
        {
            /// <summary>
            /// Single line-number value; the empty constructor leaves it at the int default of 0.
            /// </summary>
            public int wmsLineNum;
            public WmsLineNumScope()
            { }
        }
    }
}
