/*
 * Builds the default field values for the pick-receipt item screen and attaches a manufacturing
 * order to an existing pick receipt. GetBusinessObjectDefaultValues reads configuration flags
 * through a reader bound to the connection and finds the child line matching wmsLineNum. It then
 * loads the item master record and fills a string-keyed dictionary of values and UI switches whose
 * contents depend on batch, serial or plain management and on catch weight.
 * AddNewManufacturingOrderToPickReceipt runs a caller-supplied action against the pick receipt and
 * then locks lines on the manufacturing order, inside one transaction that is rolled back on
 * failure. Both methods are reached through the shared instance exposed by Manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;

using NLog;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PickAndPack
        {
        }

        internal partial class PFPickReceipt
        {
            /// <summary>
            /// Static backing field for Manager, so one instance is shared by every caller in the
            /// process once it has been created.
            /// </summary>
            private static PFPickReceipt _manager { get; set; }

            /// <summary>
            /// Creates the instance on first read and returns the same object on every later read.
            /// </summary>
            public static PFPickReceipt Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new PFPickReceipt();
                    return _manager;
                }
            }

            /// <summary>
            /// Only an id equal to "PickItem", compared case-insensitively, produces item fields.
            /// Any other id returns a dictionary holding just TransactionWMS.
            /// </summary>
            public Dictionary<string, object> GetBusinessObjectDefaultValues(BusinessItem value, CylaLia.Connection.WMSConnection conn, string id, int wmsLineNum = -1)
            {
                var reader = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn);

                Dictionary<string, object> result = new Dictionary<string, object>();
                // Set for every id, before the id is checked, so even the minimal result carries
                // it.
                result["TransactionWMS"] = 6;

                if (id.Equals("PickItem", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first child collection is searched, and the first property set
                    // whose WMSLineNum equals the argument is used.
                    SubBusinessItemContainer subItem = value.Childs[0].Properties.FirstOrDefault(p => p.GetValue<int>("WMSLineNum") == wmsLineNum);
                    bool alwaysToDefaultBin = reader.ReadBoolValue("PFPickReceiptAlwaysToDefaultBin");
                    bool copyAvailableQty = reader.ReadBoolValue("PFCopyAvailableQuantitiesPickReceipt");
                    bool autoReceiptEnabled = ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(conn);
                    // True only when the pick list is not updated on each pick and SU options are
                    // not skipped.
                    bool showSUOptions = reader.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked") &&
                        !reader.ReadBoolValue("PFPickReceiptSkipSUOptions");
                    string itemCode = subItem.GetValue<string>("ItemCode");
                    double plannedQty = subItem.GetValue<double>("PlannedQty");
                    double qty = subItem.GetValue<double>("Quantity");
                    string locationCode = subItem.GetValue<string>("WhsCode");
                    int morDocEntry = subItem.GetValue<int>("MorDocEntry");
                    bool binEnabled = Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(conn, locationCode);
                    double openQty = subItem.GetValue<double>("OpenQuantity");

                    // The item master record is loaded by code to supply the name, inventory UoM
                    // and the batch and serial flags that choose the branch below; the using block
                    // disposes it when done.
                    using (Items item = conn.Company.GetBusinessObject(BoObjectTypes.oItems) as Items)
                    {
                        item.GetByKey(itemCode);

                        string qtyString = qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        string plannedQtyString = plannedQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        result["ItemCode"] = itemCode;
                        result["ItemName"] = item.ItemName;
                        result["WhsCode"] = locationCode;
                        result["Location"] = locationCode;
                        result["OpenQuantity"] = openQty;
                        // Picked over planned quantity, both formatted with the configured
                        // quantity format, e.g. Quantity 3 and PlannedQty 10 give "3/10".
                        result["DisplayQty"] = $"{qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{plannedQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                        result["LineNum"] = subItem.GetValue<int>("LineNum");
                        int uomEntry = item.InventoryUoMEntry;
                        // The inventory UoM entry is used when it is zero or greater; otherwise
                        // the line's own UoM value is used, or an empty string if the line has
                        // none.
                        string uom = uomEntry >= 0 ? ItemsExtensions.GetUomCodeByUomEntry(conn, uomEntry) : subItem.GetValue("UoM", string.Empty);

                        result["UoM"] = uom;
                        // BinEnabled and BinLocationTbxDisabled are always opposites: forcing the
                        // default bin turns off free bin entry. ShowBinSelection follows the
                        // warehouse's bin setting instead.
                        result["BinEnabled"] = !alwaysToDefaultBin;
                        result["BinLocationTbxDisabled"] = alwaysToDefaultBin;
                        result["ShowBinSelection"] = binEnabled;
                        result["Classification"] = subItem.GetValue<string>("Classification");
                        result["MorDocEntry"] = morDocEntry;
                        result["MorLineNum"] = subItem.GetValue<int>("MorLineNum");
                        result["LplEnabled"] = value.GetValue<bool>("LplEnabled", false);
                        result["WMSLineNum"] = wmsLineNum;
                        result["DocEntry"] = subItem.GetValue<int>("DocEntry");
                        result["PickedQuantity"] = qty;
                        result["ShowUDF"] = Base.UDF.UDFConfigReader.ShowUDFButton(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.PickReceipt);
                        result["TimeStampCheckPoint"] = DateTime.Now;
                        result["EnableTimer"] = value.GetValue<bool>("EnableTimer", false);
                        // Starts as the open quantity when copying is configured, otherwise 0. The
                        // serial branch below overrides this to 1.0.
                        result["Quantity"] = copyAvailableQty ? result["OpenQuantity"] : 0;
                        // Requires the data-level flag plus either auto receipt being off or the
                        // pick list being updated only at the end. For example, auto receipt on
                        // and per-pick updates on gives false.
                        result["EnableReceiptOnDataLvl"] = reader.ReadBoolValue("PFEnableReceiptFromProductionOnDataLvl") &&
                            (!autoReceiptEnabled || reader.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked"));
                        result["EnableSelectEmployee"] = reader.ReadBoolValue("PFEnableReceiptEnableSelectEmployee");
                        result["ShowSUOptions"] = showSUOptions;
                        result["RevisionCode"] = subItem.GetValue<string>("Revision");
                        result["RevisionName"] = subItem.GetValue<string>("RevisionName");
                        // The configured workflow maps to two booleans; any other enum value
                        // leaves both false.
                        var pickReceiptScanningReturnWorkflow =
                        reader.ReadEnumValue<Base.Managers.PFPickReceiptScanningReturnWorkflowEnum>("PFPickReceipAfterScanningReturn");
                        result["ReturnToDocDetailsAfterReceipt"] = pickReceiptScanningReturnWorkflow == Base.Managers.PFPickReceiptScanningReturnWorkflowEnum.ReturnToDocDetails;
                        result["ReturnToRemarksAfterReceipt"] = pickReceiptScanningReturnWorkflow == Base.Managers.PFPickReceiptScanningReturnWorkflowEnum.ReturnToRemarks;
                        result["DoNotSaveAfterScan"] = reader.ReadBoolValue("PFPickReceiptDoNotSaveAfterScan");
                        result["UpdatePickListLastWorkflow"] = reader.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked");
                        result["SkipSUOptions"] = reader.ReadBoolValue("PFPickReceiptSkipSUOptions");
                        // Can only be true when auto receipt is disabled, whatever the
                        // configuration flag says.
                        result["DoNotCreateGoodsReceipt"] = !autoReceiptEnabled && reader.ReadBoolValue("PFPickReceiptDoNotCreateGoodsReceipt");

                        // Batch management is tested first, so an item flagged for both batch and
                        // serial numbers is treated as batch-managed.
                        if (item.ManageBatchNumbers == BoYesNoEnum.tYES)
                        {
                            result["Type"] = "BN";
                            result["ShowUDFBatch"] = Base.UDF.UDFConfigReader.ShowUDFButton(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.PickReceiptBatch);
                            result["ShowBatch"] = true;
                            result["ShowBtnAutoCreation"] = true;
                            result["ShowGenLastBatch"] = true;
                            result["ShowUndoButton"] = true;

                            // Prefills the batch recorded when production of this order started;
                            // the key is left absent when none is found.
                            string DistNumber = GetMORBatchAtProductionStart(conn, morDocEntry);
                            if (!string.IsNullOrEmpty(DistNumber))
                                result["DistNumber"] = DistNumber;
                        }
                        else if (item.ManageSerialNumbers == BoYesNoEnum.tYES)
                        {
                            result["Type"] = "SN";
                            result["ShowUDFSerial"] = Base.UDF.UDFConfigReader.ShowUDFButton(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.PickReceiptSerial);
                            result["ShowSerial"] = true;
                            result["ShowBtnAutoCreation"] = true;
                            result["ShowUndoButton"] = true;
                            // Each serial number covers one unit, so the entry quantity starts at
                            // one.
                            result["Quantity"] = 1.0;
                        }
                        else
                        {
                            result["Type"] = "None";
                            result["ShowQty"] = true;
                        }
                        // The default bin is looked up only when the warehouse uses bins and the
                        // configuration forces the default bin. A result of 0 or less leaves all
                        // bin keys unset.
                        if (binEnabled && alwaysToDefaultBin)
                        {
                            int defaultBinLocationForWarehouse = ItemUtils.GetDefaultItemBinLocationForWarehouse(conn.Token, locationCode, itemCode);
                            if (defaultBinLocationForWarehouse > 0)
                            {
                                string binCode = Base.Extensions.Warehouse.WarehouseExtensions.BinCode(conn, defaultBinLocationForWarehouse);
                                result["BinAbsEntry"] = defaultBinLocationForWarehouse;
                                result["DefaultBinCode"] = binCode;
                                result["BinCode"] = binCode;
                            }
                        }

                        // Catch-weight items get a separate UoM and a catch-weight quantity of 1
                        // alongside the normal quantity fields.
                        bool isCatchWeightItem = ItemsExtensions.IsCatchWeightItem(conn, itemCode);
                        if (isCatchWeightItem)
                        {
                            result["UoMCatchWeight"] = ItemsExtensions.GetCatchWeightInventoryUoM(conn, itemCode);
                            result["CatchWeightItem"] = true;
                            result["QuantityCatchWeight"] = 1;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Loads the pick receipt and lets the action fill a required-item line through its
            /// DoAction method. It then saves the receipt, locks the order's qualifying lines and
            /// advances a started order, committing all changes together.
            /// </summary>
            public void AddNewManufacturingOrderToPickReceipt(ICreatePickReceiptForProductionReceipt action,
                Connection.WMSConnection conn, int morDocEntry, string pickReceiptDocEntry)
            {
                IPickReceipt pickReceipt = ((conn.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.PickReceipt) as IPickReceipt);
                pickReceipt.GetByKey(pickReceiptDocEntry);

                // Positions on the last required-item line and appends a blank one only if that
                // line already holds an item code, so the action always writes into an empty line.
                pickReceipt.RequiredItems.SetCurrentLine(pickReceipt.RequiredItems.Count - 1);

                if (!string.IsNullOrEmpty(pickReceipt.RequiredItems.U_ItemCode))
                    pickReceipt.RequiredItems.Add();

                try
                {
                    // Loading and line positioning happen before the transaction starts; only the
                    // updates below are transactional.
                    conn.StartTransaction();
                    var actionType = action.GetType();
                    // DoAction is found by its by-reference IPickReceipt parameter. With Invoke, a
                    // replacement object assigned by the action would land in the argument array,
                    // not in pickReceipt, which is the object updated next.
                    var actionDoActionMethodInfo = actionType.GetMethod("DoAction", new Type[] { typeof(IPickReceipt).MakeByRefType() });
                    actionDoActionMethodInfo.Invoke(action, new object[] { pickReceipt });

                    // The receipt is saved before the order is loaded, so a failure in the order
                    // update also rolls this change back.
                    pickReceipt.Update();

                    IManufacturingOrder manufacturingOrder = ((conn.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.ManufacturingOrder) as IManufacturingOrder);
                    manufacturingOrder.GetByKey(morDocEntry.ToString());
                    // Only lines whose issue type is "M", compared case-insensitively, and that
                    // have an item code are locked.
                    var manufacturingOrderItems = manufacturingOrder.Items.Where(p => p.U_IssueType.Equals("M", StringComparison.InvariantCultureIgnoreCase) &&
                                                                                     !string.IsNullOrEmpty(p.U_ItemCode));
                    foreach (IManufacturingOrderItems item in manufacturingOrderItems)
                    {
                        var itemType = item.GetType();
                        // U_Locked is set through reflection on each line's runtime type rather
                        // than through the interface.
                        var propertyInfo = itemType.GetProperty("U_Locked");
                        propertyInfo.SetValue(item, ProcessForce.API.Enumerators.YesNoType.ynYes);
                    }
                    // Only an order in Started status moves to PartiallyFinished; any other status
                    // is saved unchanged.
                    if (manufacturingOrder.U_Status == ProcessForce.API.Enumerators.ManufacturingOrderStatus.tStarted)
                    {
                        manufacturingOrder.U_Status = ProcessForce.API.Enumerators.ManufacturingOrderStatus.tPartiallyFinished;
                    }
                    manufacturingOrder.Update();

                    // Commits only after both the pick receipt and the order updates have
                    // succeeded.
                    conn.EndTransaction(BoWfTransOpt.wf_Commit);
                }
                catch (Exception ex)
                {
                    // The error is logged, and the transaction is rolled back only if one is still
                    // open; a failure before StartTransaction leaves none. A new exception with
                    // the same message is thrown, with the original as inner exception.
                    _logger.Error(ex, ex.Message);
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw new Exception(ex.Message, ex);
                }
            }
        }
    }
}
