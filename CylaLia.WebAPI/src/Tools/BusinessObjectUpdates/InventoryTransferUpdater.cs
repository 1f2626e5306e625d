/*
 * Turns storage unit actions into changes on a business item. Each SU is added to the item's
 * LicensePlates list and gets an "SU" line in the first child collection. Item details are then
 * added by helpers inherited from BusinessObjectUpdater. A new SU is fetched through SUManager and
 * marked as not in the database. An existing SU is first looked up in LicensePlates, so each root
 * SU is loaded and given a line at most once per business item.
 */
using System;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.SU;
using CylaLia.WMS.API.Services.SUAction;
using System.Web.Http.Results;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class InventoryTransferUpdater : BusinessObjectUpdater
    {
        public InventoryTransferUpdater(WMSConnection conn) : base(conn) { }

        public override void CreateNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            var suManager = new SUManager(this.Connection);
            var su = suManager.GetSU(line.SUCode, false, false);

            su["InDb"] = false;
            su["CardCode"] = bi["CardCode"];
            su["BaseDocEntry"] = line.BaseDocEntry;
            su["ParentWorkflowID"] = "PickAndPack";
            su["Type"] = string.Empty;
            su["ExistingSU"] = false;
            su["Save"] = true;
            // Empties the first child's properties so the fetched SU brings no content lines of
            // its own into the business item.
            su.Childs[0].Properties.Clear();

            bi.LicensePlates.Add(su);

            BusinessItemTools.AddLineToBusinessItem(bi.Childs[0]
                    , su["SUCode"], su["SSCC"], su["WhsCode"], su["WhsCode"]
                    , bi["CardCode"], "1"
                    , "STU", "SU"
                    , -1
                    , -1
                    , 1
                    , 0
                    , 1
                    , ""
                    , "1");
        }

        public override void InsertToNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            // Only adds item details; unlike CreateNewSU, it neither loads an SU nor adds an SU
            // line.
            AddItemDetailsToBusinessItem(Connection, bi, updateParent, line);
        }

        public override void PickFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
        }

        public override void TakeOutFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            HandleExistingSU(bi, line, updateParent);
        }

        /// <summary>
        /// Shared by picking and taking out, which the updater treats the same way.
        /// </summary>
        private void HandleExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            var suManager = new SUManager(this.Connection);
            // The root SU code is matched case-insensitively, so "ab1" reuses an already attached
            // "AB1" instead of loading it again.
            var su = bi.LicensePlates.Where(x => x.GetValue<string>("SUCode").EqualsICIC(line.RootSU)).FirstOrDefault();
            if (su == null)
            {
                su = suManager.GetSU(line.RootSU, false, true);
                su["InDb"] = true;
                su["CardCode"] = bi["CardCode"];
                su["BaseDocEntry"] = line.BaseDocEntry;
                su["ParentWorkflowID"] = "PickAndPack";
                su["Type"] = string.Empty;
                su["SUFullyPicked"] = true;
                su["ExistingSU"] = true;

                // Collects the ItemCode of every line with no ItemType or with an ItemType other
                // than "SU", which skips SU lines. For example, item lines A, B, A plus one SU
                // line give "A,B" after Distinct.
                var lines = bi.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w["ItemCode"] as object);
                string linesString = string.Join(",", lines.Distinct());

                SUPickAndPackTools.RemoveUnnecessaryItemsFromSU(su, linesString);
                bi.LicensePlates.Add(su);

                BusinessItemTools.AddLineToBusinessItem(bi.Childs[0]
                    , su["SUCode"], su["SSCC"], su["WhsCode"], su["WhsCode"], bi["CardCode"], "1"
                    , "STU", "SU"
                    , -1
                    , -1
                    , 1
                    , 0
                    , 1
                    , ""
                    , "1"
                    , highlighted: "true", isExistingSU: true);
            }
            // Runs whether the SU was just attached or already present, so every action adds its
            // item details.
            AddItemDetailsToBusinessItemExistingSU(Connection, bi, updateParent, line);
        }
    }
}
