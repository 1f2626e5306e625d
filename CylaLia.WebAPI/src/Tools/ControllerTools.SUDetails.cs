/*
 * Builds the detail view of a storage unit for a workflow step: the unit is loaded by code, and
 * each batch under each bin becomes one line carrying the bin's fields plus batch number,
 * warehouse, a selected quantity and display labels. Quantities already selected on the matching
 * license plate of the incoming business item are taken off each bin before its lines are built,
 * and in picking the remaining quantity of related job lines is shown as the amount to pick. Flags
 * such as transaction type, action and parent line number are then written onto both the new item
 * and the loaded unit. Checkpoint validation runs on the unit, and the result is kept in the
 * session under the workflow id and returned.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;

namespace CylaLia.WebAPI.Tools
{

    public partial class ControllerTools
    {
        public partial class StorageUnit
        {
            /// <summary>
            /// The bi argument may be null; each read of it falls back to a default, so a null item
            /// yields full bin quantities and a zero pick total. A parentWMSLineNum of -1 means no
            /// parent line was given.
            /// </summary>
            public BusinessItem ProcessSuDetails(WMSConnection conn, HttpRequestMessage request, BusinessItem bi, string suCode, string biUid, string parentUid = "", string suAction = "", int parentWMSLineNum = -1, Base.Session.WMSSession session = null)
            {
                var toValue = new BusinessItem();
                toValue.Childs.Add(new SubBusinessItem());
                var su = new SUManager(conn).GetSU(suCode);

                toValue.Header.AddRange(su.Header);

                // Running line number across all batches of all bins; it gives each created line
                // its WMSLineNum and is also the key used to find what was already selected for a
                // bin.
                int LinNum = 0;
                var transactionWMS = bi?.GetValue("TransactionWMS", TransactionWMS.None) ?? TransactionWMS.None;

                foreach (var itemBin in su.Childs[0].Properties)
                {//Bin
                    var itemPlateSource = bi?.LicensePlates.FirstOrDefault(lpl => lpl.Header.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase));

                    var item = (transactionWMS == TransactionWMS.SUPicking && parentWMSLineNum == -1) ? (itemPlateSource?.Childs[0].Properties.ElementAtOrDefault(LinNum)?.GetValue<double>("SelectedQty") ?? 0) : (itemPlateSource?.Childs[0].Properties.FirstOrDefault(p => p.GetValue<int>("WMSLineNum") == LinNum)?.GetValue<double>("SelectedQty") ?? 0);

                    double toPick = 0;
                    //Item
                    itemBin["Quantity"] -= item;
                    if (transactionWMS == TransactionWMS.SUPicking)
                    {
                        string itemCode = itemBin["ItemCode"];
                        // Without a parent line, every job line for the same item code in the
                        // unit's warehouse counts; with one, only the job lines carrying that line
                        // number do. Their remaining quantities are summed into toPick, so the
                        // same total appears on every batch line of this bin.
                        var relatedJobs = (parentWMSLineNum == -1) ? bi?.Childs[0].Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode) && pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode", ""))).ToList() ?? new List<SubBusinessItemContainer>() : bi?.Childs[0].Properties.Where(pp => pp.GetValue<int>("WMSLineNum") == parentWMSLineNum).ToList() ?? new List<SubBusinessItemContainer>();

                        foreach (var job in relatedJobs)
                        {
                            toPick += job.GetRemainingQuantity();
                        }
                    }
                    foreach (var itemBatch in itemBin.SubLines)
                    {//Batch
                        // Each property of the bin is copied into a new property object, so batch
                        // lines do not share property objects with the bin and can take their own
                        // additions.
                        var subItem = new SubBusinessItemContainer()
                        {
                            Properties = new BusinessProperties(itemBin.Properties.Select(p => new BusinessProperty() { Name = p.Name, Value = p.Value, DataType = p.DataType, FormatString = p.FormatString, Required = p.Required }))
                        };
                        toValue.Childs[0].Properties.Add(subItem);

                        subItem.Properties.Add(
                            new BusinessProperty()
                            {
                                Name = "DistNumber",
                                Value = itemBatch.Properties["DistNumber"]
                            });

                        subItem.Properties.Add(
                            new BusinessProperty()
                            {
                                Name = "Highlighted",
                                Value = false
                            });

                        subItem.Properties.Add(
                            new BusinessProperty()
                            {
                                Name = "WhsCode",
                                Value = su["WhsCode"]
                            });

                        // The CreateEmpty action starts every line at zero; otherwise the line's
                        // Quantity, already reduced above, is offered as selected.
                        subItem.Properties.Add(
                            new BusinessProperty()
                            {
                                Name = "SelectedQty",
                                Value = (suAction == ((int)SUActionEnum.CreateEmpty).ToString()) ? (double)0 : subItem.GetValue<double>("Quantity")
                            });

                        if (transactionWMS == TransactionWMS.SUPicking)
                        {
                            subItem.Properties.Add(
                            new BusinessProperty()
                            {
                                Name = "ToPick",
                                Value = $"/ {toPick}"
                            });

                            subItem.Properties.Add(
                                new BusinessProperty()
                                {
                                    Name = "SelectedToPick",
                                    Value = conn.Translator().Translate("Selected/To pick")
                                });
                        }
                        else
                        {
                            subItem.Properties.Add(
                                new BusinessProperty()
                                {
                                    Name = "Selected",
                                    Value = conn.Translator().Translate("Selected")
                                });
                        }

                        // WMSLineNum is set before the increment and SubLineID after it, so a
                        // batch's SubLineID is always one more than its line's WMSLineNum: the
                        // line with WMSLineNum 0 gets SubLineID 1.
                        subItem["WMSLineNum"] = LinNum;
                        LinNum += 1;

                        itemBatch.Properties.Add(new BusinessProperty()
                        {
                            Name = "SubLineID",
                            Value = LinNum,
                        });
                    }
                }

                toValue["TransactionWMS"] = transactionWMS;
                su["TransactionWMS"] = transactionWMS;

                su.WorkflowID = biUid;
                toValue.WorkflowID = biUid;

                toValue["SUAction"] = suAction;
                su["suAction"] = suAction;

                toValue["EditBatchQty"] = false;
                su["EditBatchQty"] = false;
                // A parent line given by the caller wins; otherwise it comes from the business
                // item, and -1 remains when neither has one.
                parentWMSLineNum = parentWMSLineNum != -1 ? parentWMSLineNum : bi?.GetValue("ParentWMSLineNum", -1) ?? -1;
                toValue["ParentWMSLineNum"] = parentWMSLineNum;
                su["ParentWMSLineNum"] = parentWMSLineNum;

                var suFullyPicked = bi?.GetValue("SUFullyPicked", false) ?? false;

                toValue["SUFullyPicked"] = suFullyPicked;
                su["SUFullyPicked"] = suFullyPicked;

                // The job line whose number equals the parent line number, or null if there is
                // none, is passed to validation.
                var itm = bi?.Childs.FirstOrDefault()?.Properties.FirstOrDefault(ln =>
                ln["WMSLineNum"] == parentWMSLineNum);

                // Validation runs after the flags are written onto su, because the unit is handed
                // to validation carrying them and its transaction type is read back from it here.
                CheckPointValidationManager.Manager.ExecuteValidation(conn, request, (TransactionWMS)su["TransactionWMS"], CheckPointTypeEnum.UserDefiendEvent, su, bi, itm);
                if (!string.IsNullOrEmpty(parentUid))
                    toValue["WorkflowParentID"] = parentUid;
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(conn, toValue, bi, request);
                // The item is stored only when a session is given, and only after the
                // manual-quantity option has been applied, so the stored item already carries that
                // option.
                session?.Set(biUid, toValue);
                return toValue;
            }
        }
    }
}
