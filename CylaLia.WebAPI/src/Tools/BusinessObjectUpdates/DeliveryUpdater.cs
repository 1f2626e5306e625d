/*
 * Applies storage-unit actions to a delivery business item, turning each StorageUnitAction into
 * license plates and "SU" lines on the item's first child collection. Creating a new SU loads it
 * by SUCode, tags it for the delivery and adds one SU line. Inserting hands off to the base
 * item-detail routine. Picking and taking out share one helper that registers the root SU once,
 * trimmed to the items already on the item, and then adds the item details.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;
using System;
using System.Linq;

using BaseBusinessItemTools = CylaLia.Base.Tools.BusinessItemTools;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class DeliveryUpdater : BusinessObjectUpdater
    {
        public DeliveryUpdater(WMSConnection conn) : base(conn)
        {
        }

        public override void CreateNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            var suManager = new Base.SU.SUManager(Connection);
            LicensePlate newSU = suManager.GetSU(line.SUCode);
            newSU["InDb"] = true;
            newSU["CardCode"] = bi["CardCode"];
            newSU["BaseDocEntry"] = line.BaseDocEntry;
            newSU["ParentWorkflowID"] = "Delivery";
            newSU["Type"] = "SU";

            newSU["ExistingSU"] = false;

            // Empties the loaded SU's first child collection, so the plate is added without the
            // contents it held when loaded; this needs Childs to have at least one entry.
            newSU.Childs[0].Properties.Clear();
            bi.LicensePlates.Add(newSU);

            BaseBusinessItemTools.AddLineToBusinessItem(bi.Childs[0], newSU["SUCode"], newSU["SSCC"], newSU["WhsCode"], newSU["WhsCode"], bi["CardCode"], "1", "STU", "SU", -1, -1, 1, 0, 1, "", "1");
        }

        public override void InsertToNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            AddItemDetailsToBusinessItem(Connection, bi, updateParent, line);
        }

        public override void PickFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
        }

        public override void TakeOutFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
            // HandleExistingSU runs first because it adds the plate when it is missing, so this
            // lookup finds the root SU before it is flagged.
            bi.LicensePlates.FirstOrDefault(x => x.GetValue<string>("SUCode").EqualsICIC(line.RootSU))["TakeOut"] = true;
        }

        private void HandleExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            var suManager = new Base.SU.SUManager(Connection);
            // A plate already present for this RootSU skips the load, so repeated picks from the
            // same root SU register it only once.
            var suFullyPicked = bi.LicensePlates.Where(x => x.GetValue<string>("SUCode").EqualsICIC(line.RootSU)).FirstOrDefault();

            if (suFullyPicked == null)
            {
                LicensePlate newSU = suManager.GetSU(line.RootSU, false, true);
                newSU["InDb"] = true;
                newSU["CardCode"] = bi["CardCode"];
                newSU["BaseDocEntry"] = line.BaseDocEntry;
                newSU["ParentWorkflowID"] = "Delivery";
                newSU["Type"] = "SU";
                newSU["SUFullyPicked"] = true;

                newSU["ExistingSU"] = true;

                // Lines with no ItemType, or with an ItemType other than SU, give their ItemCodes;
                // for lines A, A, an SU line and B, the result is "A,B".
                var suLines = string.Join(",", bi.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w["ItemCode"]).Distinct());

                SUPickAndPackTools.RemoveUnnecessaryItemsFromSU(newSU, suLines);

                bi.LicensePlates.Add(newSU);

                BaseBusinessItemTools.AddLineToBusinessItem(bi.Childs[0], newSU["SUCode"], newSU["SSCC"], newSU["WhsCode"], newSU["WhsCode"], bi["CardCode"], "1", "STU", "SU", -1, -1, 1, 0, 1, "", "1", highlighted:"true", isExistingSU:true);
            }
            // Runs whether the plate was just added or was already present.
            AddItemDetailsToBusinessItemExistingSU(Connection, bi, updateParent, line);
        }
    }
}
