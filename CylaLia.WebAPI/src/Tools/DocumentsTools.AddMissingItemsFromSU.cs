/*
 * Adds to the sub-item `c` each item line of a license plate whose item code `c` does not yet
 * hold, and returns the plate's content as listed by SUTools. The plate is wrapped in a temporary
 * business item so the shared iteration helper can be applied to it. New lines start with zeroed
 * base-unit quantities. When asked, their WMS line numbers are synchronized once all lines exist.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.WMS.API.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;
using CylaLia.WebAPI;
using model = CylaLia.WebAPI.Model;
using Newtonsoft.Json;
using CylaLia.Connection;
using CylaLia.Base;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        public static List<ItemIndex> AddMissingItemsFromSU(WMSConnection conn, BusinessItem value, LicensePlate suToAdd, SubBusinessItem c, bool synchronizeWSMLineNum = false)
        {
            BusinessItem tmpBI = new BusinessItem();
            tmpBI.LicensePlates.Add(suToAdd as LicensePlate);
            List<SubBusinessItemContainer> listMissingItems = null;
            // The predicate drops "SU" lines and keeps lines that either lack SelectedQty or have
            // a nonzero SelectedQty.
            listMissingItems = IterateActionOverItemsLicencePlates(tmpBI, listMissingItems, (kk => kk["ItemType"] != "SU" && (!kk.Properties.Exists(h => h.Name.EqualsICIC("SelectedQty")) || kk["SelectedQty"] != 0f)));
            var suContentItems = new List<ItemIndex>();

            var suToolsObj = new CylaLia.Base.SU.SUTools();
            suToolsObj.Connection = conn;
            // Fills `suContentItems`, which is the returned list and is independent of
            // `listMissingItems`.
            suToolsObj.ListItemInSU(suToAdd, suContentItems);

            var addedItems = new List<SubBusinessItemContainer>();

            listMissingItems
             .Where(k => !c.Properties.Any(z => z["ItemCode"] == k["ItemCode"]))
             .ToList()
             .ForEach(line =>
             {
                 string itemCode = line["ItemCode"];
                 // The second check ignores case, so a code differing only by case from an
                 // existing one is also skipped.
                 if (!c.Properties.Any(w => w.GetValue<string>("ItemCode").EqualsICIC(itemCode)))
                 {
                     var whsCode = suToAdd["whsCode"];
                     var itemName = line["ItemName"];
                     var itemType = "";
                     var CardCode = suToAdd["CardCode"];
                     var UoM = line["UoM"];

                     int mainUoMEntry = -1;
                     int mainUoMGroup = -1;
                     float ConvFactor = 0;

                     // A SelectedQty property, when present, takes precedence over Quantity; e.g.
                     // SelectedQty 3 with Quantity 10 adds 3.
                     var Quantity = line.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? line["SelectedQty"] : line["Quantity"];
                     var ManageMethod = line["ManageType"];

                     // Runs once for every line about to be added.
                     DocumentsTools.Common.Manager.CheckEnableAddingNewItem(value);

                     SubBusinessItemContainer lineObj = BusinessItemTools.AddLineToBusinessItem(c, itemCode, itemName, whsCode, itemType, CardCode,
                         string.Format("{0}/{1}", 0, 0), UoM,
                         "IT", mainUoMEntry, mainUoMGroup, 0, ConvFactor, Quantity, string.Format("0/{0}", Quantity), "0", ManageMethod);

                     // Base-unit quantities are reset to 0 and NumPerMsr to 1 after the line is
                     // created.
                     lineObj["QuantityBaseUnits"] = 0;
                     lineObj["OpenQuantityBaseUnits"] = 0;
                     lineObj["NumPerMsr"] = 1;
                     if (synchronizeWSMLineNum)
                         addedItems.Add(lineObj);
                 }

             });

            // Runs only after every line is created; the list is empty unless
            // `synchronizeWSMLineNum` is true.
            addedItems.ForEach(k =>
            {
                var itemCode = k["ItemCode"];
                var WMSLineNum = k["WMSLineNum"];
                DocumentsTools.SynchronizeSUExistingItemWithNewAdded(value, WMSLineNum, itemCode);
            });

            return suContentItems;
        }



    }
}
