/*
 * Builds inventory-transfer lines from license plates (storage units) for a single item code. Each
 * matching row is sent to a Manager helper chosen by its manage type (batch, serial or
 * non-managed), and that helper returns storage-info properties. These properties are then tagged
 * with the plate's SUCode and a From/In location note, and given sequential LineId values. AddLp
 * appends the result to an existing parent's Childs, while AddLicensePlates gathers rows from many
 * plates into a new container and returns it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer;
using System.Linq.Expressions;
using BaseModel = CylaLia.Base;
using CylaLia.WebAPI.Controllers;

using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            /// <summary>
            /// Builds transfer lines for one storage unit and attaches them to parent's lines.
            /// </summary>
            public static void AddLp(Connection.WMSConnection conn, SubBusinessItem parent, LicensePlate lp, DataTable dt, string itemCode, bool useWMSLineNum, int wmsLineNum, bool fromWhsBinEnabled)
            {
                // Line is seeded from the parent's current child count, but only this container's
                // Properties, not the container itself, are appended to parent.Childs at the end.
                var childsToAdd = new SubBusinessItem()
                {
                    Line = parent.Childs.Count
                };

                // Because && binds tighter than ||, the line-number clause is always true when
                // useWMSLineNum is false and requires WMSLineNum == wmsLineNum when it is true.
                // This check looks at every child of the plate, while the rows below are read only
                // from the first child.
                if (lp.Childs.Any(z => z.Properties.Any(p => p.GetValue<string>(Const.WmsLpFilling.ItemCode).EqualsICIC(itemCode) && (useWMSLineNum && p["WMSLineNum"] == wmsLineNum || !useWMSLineNum))))
                {

                    // The counter is shared by all rows, so LineIds keep counting upward: a first
                    // row giving two properties gets 0 and 1, and a second row giving one property
                    // gets 2.
                    int lineId = 0;

                    var rows = ((List<SubBusinessItem>)lp.Childs)[0].Properties.Where(p => p.GetValue<string>(Const.WmsLpFilling.ItemCode).EqualsICIC(itemCode) && (useWMSLineNum && p["WMSLineNum"] == wmsLineNum || !useWMSLineNum));
                    foreach (var line in rows)
                    {
                        SubBusinessItem newItem = null;
                        var manageType = line.GetValue<string>(Const.WmsLpFilling.ManageType);
                        // A manage type outside these six cases leaves newItem null, so that row
                        // adds nothing.
                        switch (manageType)
                        {
                            case Const.SAP.BatchSerialSelection.Types.BatchManaged:
                            case Const.SAP.BatchSerialSelection.Types.Batch:
                                newItem = Manager.AddStorageInfoForBatch(conn, line, fromWhsBinEnabled);
                                break;
                            case Const.SAP.BatchSerialSelection.Types.SerialManaged:
                            case Const.SAP.BatchSerialSelection.Types.Serial:
                                newItem = Manager.AddStorageInfoForSerial(conn, line, fromWhsBinEnabled);
                                break;
                            case Const.SAP.BatchSerialSelection.Types.NonManaged:
                            case Const.SAP.BatchSerialSelection.Types.None:
                                newItem = Manager.AddStorageInfoForNonItem(conn, line, fromWhsBinEnabled);
                                break;
                        }
                        if (newItem != null)
                        {
                            newItem.Properties.ForEach(k =>
                            {
                                k["SUCode"] = lp["SUCode"];
                                // Appends to the existing Location, choosing "From" when the plate
                                // has InDB set and its row's first sub-line has an OutFromSU
                                // property, otherwise "In"; for SUCode A1 that appends " From
                                // SU:A1" or " In SU:A1".
                                k["Location"] += String.Format(" {0} SU:{1}", ((lp.GetValue<bool>("InDB") && ((List<SubBusinessItemContainer>)line.SubLines).Count() > 0 && ((List<BusinessProperty>)(((List<SubBusinessItemContainer>)line.SubLines).FirstOrDefault()).Properties).Exists(v => v.Name.EqualsICIC("OutFromSU"))) ? "From" : "In"), lp["SUCode"]);
                            });

                            newItem.Properties.ForEach(k => k[Const.WmsLpFilling.LineId] = lineId++);
                           
                            childsToAdd.Properties.AddRange(newItem.Properties);
                        }
                    }

                    // Reached only when the match check passed; otherwise the parent is left
                    // unchanged.
                    parent.Childs.AddRange(childsToAdd.Properties);
                }
            }

            /// <summary>
            /// Collects transfer lines for itemCode across many plates into one new container
            /// instead of attaching them to a parent.
            /// </summary>
            public static SubBusinessItem AddLicensePlates(Connection.WMSConnection conn, IEnumerable<LicensePlate> licensePlates, string itemCode, bool useWMSLineNum, int wmsLineNum, bool fromWhsBinEnabled)
            {
                var childsToAdd = new SubBusinessItem();
                int lineId = 0;

                // Plates are selected by ItemCode alone, in any child; the line-number and
                // quantity filters are applied per row from the first child only.
                licensePlates.Where(kk => kk.Childs.Any(z => z.Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode)))).ToList().ForEach(lp =>
                {
                    // A row is kept only if its quantity is nonzero, using SelectedQty when the
                    // row has that property and Quantity otherwise.
                    var rows = ((List<SubBusinessItem>)lp.Childs)[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode)
                        && (useWMSLineNum && k["WMSLineNum"] == wmsLineNum || !useWMSLineNum)
                        && (((List<BusinessProperty>)k.Properties).Exists(z => z.Name.EqualsICIC("SelectedQty")) ? k["SelectedQty"] != 0f : k["Quantity"] != 0f));
                    foreach (var line in rows)
                    {
                        SubBusinessItem newItem = null;
                        var manageType = line.GetValue<string>("ManageType");
                        switch (manageType)
                        {
                            case "BN":
                            case "B":
                                // Each Manager call here passes an extra true argument that AddLp
                                // does not pass.
                                newItem = Manager.AddStorageInfoForBatch(conn, line, fromWhsBinEnabled, true);
                                break;
                            case "SN":
                            case "S":
                                newItem = Manager.AddStorageInfoForSerial(conn, line, fromWhsBinEnabled, true);
                                break;
                            case "N":
                            case "None":
                                newItem = Manager.AddStorageInfoForNonItem(conn, line, fromWhsBinEnabled, true);
                                break;
                        }
                        if (newItem != null)
                        {
                            newItem.Properties.ForEach(k =>
                            {
                                k["SUCode"] = lp["SUCode"];
                                // Location is replaced rather than appended here, so it holds only
                                // the From/In SU note with its leading space.
                                k["Location"] = String.Format(" {0} SU:{1}", ((lp.GetValue<bool>("InDB") && ((List<SubBusinessItemContainer>)line.SubLines).Count() > 0 && ((List<BusinessProperty>)(((List<SubBusinessItemContainer>)line.SubLines).FirstOrDefault()).Properties).Exists(v => v.Name.EqualsICIC("OutFromSU"))) ? "From" : "In"), lp["SUCode"]);
                            });

                            childsToAdd.Properties.AddRange(newItem.Properties);
                        }
                    }
                });

                // LineIds are assigned once after all plates are processed, running from 0 to n-1
                // over the whole result in plate-then-row order.
                childsToAdd.Properties.ForEach(k => k.Properties["LineId"] = lineId++);

                // Returns an empty container when no plate or row matches.
                return childsToAdd;
            }
        }
    }
}
