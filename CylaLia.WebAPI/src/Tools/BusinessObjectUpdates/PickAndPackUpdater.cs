/*
 * Turns pick-and-pack storage-unit actions into changes on a BusinessItem. Creating a unit loads
 * it through SUManager, adds it to bi.LicensePlates and appends a matching "SU" line to
 * bi.Childs[0]. Inserting into a new unit only adds item details, through an inherited helper.
 * Picking from and taking out of an existing unit share one path: it adds the unit and its SU line
 * only once, matched case-insensitively by SUCode, then records item details. bi.Childs[0] must
 * exist, since lines are read from and written to it.
 */
using System;
using System.Linq;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;

using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
        public PickAndPackUpdater(WMSConnection conn) : base(conn)
        {
        }

        public override void CreateNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            CylaLia.Base.SU.SUManager t = new Base.SU.SUManager(Connection);
            LicensePlate newSU = t.GetSU(line.SUCode, false, false);
            newSU["InDb"] = true;

            // CardCode from bi is used only when the loaded unit has none of its own.
            string cardCode = newSU.GetValue<string>("CardCode", null);
            if (string.IsNullOrEmpty(cardCode))
                newSU["CardCode"] = bi["CardCode"];
            newSU["BaseDocEntry"] = line.BaseDocEntry;
            newSU["ParentWorkflowID"] = "PickAndPack";
            newSU["Type"] = "SU";
            newSU["ExistingSU"] = false;
            // Empties the unit's first child list, so the unit is attached to bi without the
            // contents it was loaded with.
            newSU.Childs[0].Properties.Clear();
            bi.LicensePlates.Add(newSU);
            BusinessItemTools.AddLineToBusinessItem(
                bi.Childs[0],
                (string)newSU["SUCode"],
                (string)newSU["SSCC"],
                (string)newSU["WhsCode"],
                (string)newSU["WhsCode"],
                (string)bi["CardCode"],
                "1",
                "STU",
                "SU",
                -1,
                -1,
                1,
                0,
                1,
                "",
                "1");
        }

        public override void InsertToNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            AddItemDetailsToBusinessItem(Connection, bi, updateParent, line);
        }

        /// <summary>
        /// Picking and taking out follow the same HandleExistingSU path.
        /// </summary>
        public override void PickFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
        }

        public override void TakeOutFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
        }
        private void HandleExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            CylaLia.Base.SU.SUManager t = new Base.SU.SUManager(Connection);
            // A unit already in bi with this RootSU is reused, so a second pick from the same root
            // adds no duplicate unit or SU line; only item details are appended.
            LicensePlate newSU = bi.LicensePlates.Where(x => x.GetValue<string>("SUCode", null).EqualsICIC(line.RootSU)).FirstOrDefault();
            if (newSU == null)
            {

                newSU = t.GetSU(line.RootSU, false, false);
                newSU["InDb"] = true;

                // Unlike CreateNewSU, the unit's CardCode is always overwritten with bi's.
                newSU["CardCode"] = bi["CardCode"];
                newSU["BaseDocEntry"] = line.BaseDocEntry;
                newSU["ParentWorkflowID"] = "PickAndPack";
                newSU["Type"] = "SU";
                newSU["SUFullyPicked"] = true;
                newSU["ExistingSU"] = true;
                // Lists distinct ItemCodes of lines that have no ItemType or an ItemType other
                // than "SU", case-insensitively, so lines A, A, B plus an SU line give "A,B".
                string items = string.Join(",", bi.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => (object)w["ItemCode"]).Distinct());
                SUPickAndPackTools.RemoveUnnecessaryItemsFromSU(newSU, items);
                bi.LicensePlates.Add(newSU);

                BusinessItemTools.AddLineToBusinessItem(
                    bi.Childs[0],
                    (string)newSU["SUCode"],
                    (string)newSU["SSCC"],
                    (string)newSU["WhsCode"],
                    (string)newSU["WhsCode"],
                    (string)bi["CardCode"],
                    "1",
                    "STU",
                    "SU",
                    -1,
                    -1,
                    1,
                    0,
                    1,
                    "",
                    "1",
                    highlighted: "true",
                    isExistingSU: true
                    );
            }
            // Runs whether the unit was just added or already present.
            AddItemDetailsToBusinessItemExistingSU(Connection, bi, updateParent, line);
        }
    }
}
