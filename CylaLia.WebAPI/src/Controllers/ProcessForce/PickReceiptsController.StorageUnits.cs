/*
 * Keeps the storage units (license plates) of a pick receipt in step with the quantities being
 * picked. SetSUOptions drops the workflow's first step and, depending on configuration, checks
 * whether storage units can be used and enables them. ProcessSUAction reads the value's "SUAction"
 * and hands off to a NewSU, NewSUForEachPick or ContinueSU handler. Each handler picks the current
 * plate, records it on the parent and calls AddItemToStorageUnit, which adds the quantity per
 * item, distribution number and bin. Throughout, BusinessItems[0] is the parent document and
 * BusinessItems[1] is the current pick value; UndoLastPickOnStorageUnit reverses the latest pick
 * on the parent's last plate.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using static CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        /// <summary>
        /// Asks SUManager for a fresh plate, copies the warehouse and DocEntry from the given item,
        /// and marks it with status "CR". SSCC is written only when a non-empty code is passed, so
        /// the default "" leaves the plate's SSCC as NewSU produced it.
        /// </summary>
        private LicensePlate GetNewStorageUnit(BusinessItem value, string suSSCC = "")
        {
            SUManager suManager = new SUManager(Connection);
            LicensePlate storageUnit = suManager.NewSU(false);
            // Get values from first document line and set on storage unit
            storageUnit["WhsCode"] = value.GetValue<string>("WhsCode");
            storageUnit["DocEntry"] = value.GetValue<int>("DocEntry");
            storageUnit["Status"] = "CR";
            if (!string.IsNullOrEmpty(suSSCC))
                storageUnit["SSCC"] = suSSCC;
            
            return storageUnit;
        }

        private HttpResponseMessage SetSUOptions(Workflow workflow, BusinessItem parent, string suSSCC = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // True only when automatic receipt is off and the
            // "PFPickReceiptDoNotCreateGoodsReceipt" setting is on. For example, auto receipt off
            // with the flag on gives true; auto receipt on gives false whatever the flag says.
            bool asnCreateGoodsReceipt = !ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(Connection) && CustomConfiguration.ReadBoolValue("PFPickReceiptDoNotCreateGoodsReceipt");
            // SkipSUOptions ends the method early without touching the steps, but only outside
            // goods-receipt mode. In that mode the step is still removed below.
            if (parent.GetValue<bool>("SkipSUOptions", false) && !asnCreateGoodsReceipt)
            {
                return ResponseTools.GetNoContentResponse();
            }

            var steps = workflow.Steps.ToList();

            // Removing step containing scan options
            steps.RemoveAt(0);
            workflow.Steps = steps.ToArray();
            
            var value = workflow.DataBinding.Object;
            // In this mode storage units are switched off on the bound object and the SU default
            // action below is never read.
            if (asnCreateGoodsReceipt)
            {
                value["LplEnabled"] = false;
                return ResponseTools.GetNoContentResponse();
            }

            PFPickReceiptSUDefaultAction PFPickReceiptSUDefaultAction = CustomConfiguration.ReadEnumValue<PFPickReceiptSUDefaultAction>("PFPickReceiptSUDefaultAction");

            // The order parent, value matters: ProcessSUAction and UndoLastPickOnStorageUnit read
            // index 0 as parent and index 1 as value.
            BusinessItemPlaceholder items = new BusinessItemPlaceholder()
            {
                BusinessItems = new System.Collections.Generic.List<BusinessItem>() { parent, value }
            };
            // NewSU and NewSUForEachPick both check availability first and return that failing
            // response unchanged. Only on success do they enable SU options. Nothing, or any other
            // enum value, ends with the same no-content response.
            switch (PFPickReceiptSUDefaultAction)
            {
                case PFPickReceiptSUDefaultAction.NewSU:
                    HttpResponseMessage r1 = CheckPFSettingsForSUAvailability(items, "NewSU", suSSCC);
                    if (!r1.IsSuccessStatusCode)
                        return r1;
                    EnableSU(items);
                    break;

                case PFPickReceiptSUDefaultAction.NewSUForEachPick:
                    HttpResponseMessage r2 = CheckPFSettingsForSUAvailability(items, "NewSUForEachPick", suSSCC);
                    if (!r2.IsSuccessStatusCode)
                        return r2;
                    EnableSU(items);
                    break;

                case PFPickReceiptSUDefaultAction.Nothing:
                    break;

            }

            return ResponseTools.GetNoContentResponse();
        }
        
        private void ProcessSUAction(BusinessItemPlaceholder items, SubBusinessItemContainer line = null, int binRefLineId = -1)
        {
            var parent = items.BusinessItems[0];
            var value = items.BusinessItems[1];

            // Matching ignores case. Any action other than the three names below leaves plates and
            // quantities untouched.
            string sUSAction = value.GetValue<string>("SUAction");
            if (sUSAction.Equals("NewSU", StringComparison.InvariantCultureIgnoreCase))
            {
                ProcessNewSU(line,binRefLineId, parent, value);
            }
            else if (sUSAction.Equals("NewSUForEachPick", StringComparison.InvariantCultureIgnoreCase))
            {
                ProcessNewSUForEachPick(line, binRefLineId, parent, value);
            }
            else if (sUSAction.Equals("ContinueSU", StringComparison.InvariantCultureIgnoreCase))
            {
                ProcessContinueSU(line,binRefLineId, parent, value);
            }
        }

        private void ProcessNewSU(SubBusinessItemContainer line, int binRefLineId, BusinessItem parent, BusinessItem value)
        {
            // The parent's existing units are moved to production status and the last open one is
            // closed before the new plate is attached. This way only the new plate can later be
            // found as open by ProcessContinueSU.
            ChangeSUStatusToProduction(parent);
            CloseLastSUWithOpenStatus(parent);

            // First() throws if the value carries no plate, so the caller must have prepared one
            // for NewSU.
            LicensePlate storageUnit = value.LicensePlates.First();

            parent.LicensePlates.Add(storageUnit);

            AddItemToStorageUnit(line, binRefLineId, value, storageUnit);

            // After the first pick the action becomes ContinueSU, so later picks add to this same
            // plate. The matching parent line, found by ItemCode (ignoring case) and LineNum, gets
            // the same action so the first workflow shows it.
            value["SUAction"] = "ContinueSU";
            var lns = parent.Childs[0].Properties
                .Where(k => k.GetValue<string>("ItemCode").Equals(value.GetValue<string>("ItemCode"),
                    StringComparison.InvariantCultureIgnoreCase) && k.GetValue<int>("LineNum").Equals(value.GetValue<int>("LineNum")))
                .FirstOrDefault();
            if (lns != null)
                lns["SUAction"] = value["SUAction"]; // set data in first workflow

            if (value.GetValue<bool>("ShowBinSelection", false))
            {
                string binCode = value.GetValue<string>("BinCode");
                storageUnit["BinAbs"] = Connection.BinAbsEntry(binCode, "");
                storageUnit["BinCode"] = binCode;
            }
        }

        /// <summary>
        /// Unlike NewSU, this leaves SUAction unchanged, so every pick creates its own plate.
        /// </summary>
        private void ProcessNewSUForEachPick(SubBusinessItemContainer line, int binRefLineId, BusinessItem parent, BusinessItem value)
        {
            ChangeSUStatusToProduction(parent);
            CloseLastSUWithOpenStatus(parent);
            string suSSCC = string.Empty;
            // Any SSCC already on the value's first plate is kept and moved onto the new plate. It
            // is only read when that plate's header actually has an SSCC field.
            if (value.LicensePlates != null)
            {
                if (value.LicensePlates.Count > 0)
                    if (value.LicensePlates[0].Header.Any(k => k.Name.EqualsICIC("SSCC")))
                        suSSCC = value.LicensePlates[0]["SSCC"];
            }

            LicensePlate storageUnit = GetNewStorageUnit(value);
            // The value's plates are replaced, so the value and the parent hold the same plate
            // object.
            value.LicensePlates.Clear();
            value.LicensePlates.Add(storageUnit);
            storageUnit = value.LicensePlates.First();
            if(!string.IsNullOrEmpty(suSSCC))
            {
                storageUnit["SSCC"] = suSSCC;
            }
            AddItemToStorageUnit(line, binRefLineId, value, storageUnit);

            parent.LicensePlates.Add(storageUnit);

            if (value.GetValue<bool>("ShowBinSelection", false))
            {
                string binCode = value.GetValue<string>("BinCode");
                storageUnit["BinAbs"] = Connection.BinAbsEntry(binCode, "");
                storageUnit["BinCode"] = binCode;
            }
        }

        private void ProcessContinueSU(SubBusinessItemContainer line, int binRefLineId, BusinessItem parent, BusinessItem value)
        {
            // The continued unit is the first parent plate with status "CR" or "O", compared
            // without regard to case.
            LicensePlate storageUnit = parent.LicensePlates
                .FirstOrDefault(lpl => lpl.GetValue<string>("Status")
                .Equals("CR", StringComparison.InvariantCultureIgnoreCase)
                    || lpl.GetValue<string>("Status")
                    .Equals("O", StringComparison.InvariantCultureIgnoreCase)); ;
            // With no open plate, the value's first plate becomes the unit, is marked "CR" and is
            // attached to the parent.
            if (storageUnit == null)
            {
                storageUnit = value.LicensePlates.First();
                storageUnit["Status"] = "CR";
                parent.LicensePlates.Add(storageUnit);
            }
            else
            {
                // The SSCC comes from the value's plate with the same SUCode, compared with case.
                // The value's plates are then replaced by the parent's plate, so both point to one
                // object.
                var lpls = value.LicensePlates.Where(k => k.GetValue<string>("SUCode").Equals(storageUnit.GetValue<string>("SUCode"))).FirstOrDefault();
                if (lpls != null)
                    storageUnit["SSCC"] = lpls.GetValue<string>("SSCC");
                storageUnit["Status"] = "CR";
                value.LicensePlates.Clear();
                value.LicensePlates.Add(storageUnit);
            }

            // if continued SU has different warehouse
            var warehouse = value.GetValue<string>("WhsCode");
            var suWhsCode = storageUnit.GetValue<string>("WhsCode");
            // Continuing a unit in another warehouse is refused with a translated exception; the
            // comparison ignores case.
            if (!warehouse.Equals(suWhsCode, StringComparison.InvariantCultureIgnoreCase))
                throw new Exception(Translator.Translate($"Warehouse for Storage Unit cannot be changed from {suWhsCode} to {warehouse}"));

            // if bin is different
            if (value.GetValue<bool>("ShowBinSelection", false))
            {
                var newBinCode = value.GetValue<string>("BinCode");
                var currentSUBinCode = storageUnit.GetValue<string>("BinCode");
                // A bin mismatch is refused only when the unit already has a bin. A unit with no
                // bin code accepts any bin.
                if (!string.IsNullOrEmpty(currentSUBinCode) && !currentSUBinCode.Equals(newBinCode, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(Translator.Translate($"Bin location for Storage Unit cannot be changed from: {currentSUBinCode}"));
            }

            AddItemToStorageUnit(line, binRefLineId, value, storageUnit);
        }

        private void AddItemToStorageUnit(SubBusinessItemContainer line, int binRefLineId, BusinessItem value, LicensePlate storageUnit)
        {
            // line is cloned before the null check on storageUnit, so a null line throws even when
            // no plate is passed.
            SubBusinessItemContainer lineTemp = line.Clone() as SubBusinessItemContainer;
            if (storageUnit != null)
            {
                string itemCode = line.GetValue<string>("ItemCode");
                SubBusinessItemContainer storageUnitLine = storageUnit.Childs[0].Properties
                                .FirstOrDefault(p => p.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

                double quantity = value.GetValue<double>("Quantity");
                // If the plate has no content line for this item yet, the clone is used as one.
                // Its sublines and bin allocations are cleared and its quantity starts at 0.0, so
                // only quantities added here count.
                if (storageUnitLine == null)
                {
                    lineTemp.SubLines.Clear();
                    lineTemp.BinAllocations.Clear();
                    storageUnitLine = lineTemp;
                    storageUnitLine["Quantity"] = 0.0;
                    storageUnit.Childs[0].Properties.Add(storageUnitLine);
                }
                // Quantities add up per item: picks of 5 and then 3 leave 8 on the content line.
                storageUnitLine["Quantity"] += quantity;

                string manageType = ItemsExtensions.GetManageType(Connection, itemCode);
                // Items with manage type "N" use the item code as their distribution number;
                // others use the value's DistNumber.
                string distNumber = manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase)
                        ? itemCode
                        : value.GetValue<string>("DistNumber");

                // When a bin reference line is given and a source subline has that LineId, its
                // DistNumber takes priority. That subline is also flagged as SU content.
                if (binRefLineId > -1)
                {
                    var lin = line.SubLines.FirstOrDefault(sl => sl.GetValue<int>("LineId") == binRefLineId);
                    if (lin != null)
                    {
                        distNumber = lin.GetValue<string>("DistNumber");
                        lin["SUContent"] = true;
                    }
                }

                SubBusinessItemContainer distNumberLine = storageUnitLine.SubLines
                .FirstOrDefault(sl => sl.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));

                if (distNumberLine == null)
                {
                    distNumberLine = new SubBusinessItemContainer();
                    distNumberLine["DistNumber"] = distNumber;
                    // New distribution lines are numbered by the current count, so they get
                    // LineIds 0, 1, 2 in order of first appearance.
                    distNumberLine["LineId"] = storageUnitLine.SubLines.Count;
                    distNumberLine["Quantity"] = quantity;
                    storageUnitLine.SubLines.Add(distNumberLine);
                }
                else
                    distNumberLine["Quantity"] += quantity;

                string whsCode = value.GetValue<string>("WhsCode");
                // Bin allocations are kept only for bin-enabled warehouses. An existing allocation
                // for the plate's BinAbs and the reference line grows; otherwise one is created
                // only when BinAbs is positive.
                if (Connection.BinEnabled(whsCode))
                {
                    int currBinCode = storageUnit.GetValue<int>("BinAbs");
                    SubBusinessItemContainer binAllocation = BusinessItemTools.GetBinFromLine(storageUnitLine, currBinCode, binRefLineId);
                    if (binAllocation != null)
                        binAllocation["Quantity"] += value.GetValue<double>("Quantity");
                    else
                    {
                        if (currBinCode > 0)
                        {
                            binAllocation = new SubBusinessItemContainer();
                            binAllocation["BinAbsEntry"] = currBinCode;
                            binAllocation["BinCode"] = value.GetValue<string>("BinCode");
                            binAllocation["Quantity"] = value.GetValue<double>("Quantity");
                            binAllocation["LineId"] = binRefLineId;
                            storageUnitLine.BinAllocations.Add(binAllocation);
                        }
                    }
                }
            }
        }

        public void UndoLastPickOnStorageUnit(BusinessItemPlaceholder items, int numOfCreates, double lastPickedQuantity)
        {
            var connection = Connection;
            var parent = items.BusinessItems[0];
            var value = items.BusinessItems[1];
            // The plate being undone is the last one on the parent. The lookup then takes the
            // first parent plate with the same SUCode, ignoring case, which may be that same
            // plate.
            var lastSU = parent.LicensePlates.Last();
            string suCode = lastSU.GetValue<string>("SUCode");
            LicensePlate parentSU = parent.LicensePlates.FirstOrDefault(su => su.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase));

            SUManager suManager = new SUManager(connection);
            suManager.UndoLastSU(parent, suCode, numOfCreates);
            if (parentSU.Childs.Count > 0)
            {
                var line = parentSU.Childs[0].Properties.FirstOrDefault();

                // Each undone create removes the last bin allocation and the last subline of the
                // first content line. This assumes each create added one of each at the end.
                for (int i = 0; i < numOfCreates; i++)
                {
                    if (line.BinAllocations.Count > 0)
                        line.BinAllocations.RemoveAt(line.BinAllocations.Count - 1);
                    if (line.SubLines.Count > 0)
                        line.SubLines.RemoveAt(line.SubLines.Count - 1);
                }

                try
                {
                    // QtyWithSU is read as a number followed by text, for example "12 with SU".
                    // The first token, 12, is parsed with the quantity number format.
                    var packProportionString = ((string)line["QtyWithSU"]).Trim().Split(' ')[0];
                    var packProportion = double.Parse(packProportionString, FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    if (packProportion > 0)
                    {
                        // Picked 4 from 12 gives "8" plus the translated "with SU". Both display
                        // fields are updated only when the parsed value is positive.
                        var qtysum = $"{(packProportion - lastPickedQuantity).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)} {Translator.Translate("with SU")}";
                        line["QtyWithSU"] = qtysum;
                        line["QtyShowSU"] = qtysum;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
