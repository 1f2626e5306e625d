/*
 * Attaches storage-unit actions to a business item and removes storage units from one.
 * LoadSUsToDocument fetches grouped actions for a pick-and-pack entry and hands them to
 * AddSUActionToBusinessObject, which picks an updater for the transaction and applies each action
 * in turn. RemoveExistingSUFromDocument strips SU lines, SU sublines and a license plate from the
 * parent's first child.
 */
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.BusinessObjectUpdates;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{

    public partial class SUActionControllerTools
    {
        public SUActionControllerTools(WMSConnection connection)
        {
            Connection = connection;
        }

        public WMSConnection Connection { get; }

        public void LoadSUsToDocument(BusinessItem bi, TransactionWMS transaction, int pickAndPackdocEntry, bool hideSuOnList, bool updateParent = true)
        {
            var manager = StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(Connection);
            IEnumerable<StorageUnitAction> result = manager.GetByTransactionGroupped(pickAndPackdocEntry, Connection);
            // Nothing is changed when the service returns null or an empty set.
            if (result == null || !result.Any())
                return;

            AddSUActionToBusinessObject(Connection, transaction, result, bi, updateParent);
        }

        public static void AddSUActionToBusinessObject(WMSConnection conn, TransactionWMS transaction, IEnumerable<StorageUnitAction> suactionLines, BusinessItem bi, bool updateParent = false)
        {

            // One updater is chosen per call from the transaction and reused for every action
            // line.
            var updater = BusinessObjectUpdaterManager.GetUpdater(transaction, conn);

            foreach (StorageUnitAction suActionBin in suactionLines)
            {
                updater.Update(conn, bi, suActionBin, updateParent);
            }
        }

        internal static void RemoveExistingSUFromDocument(BusinessItem parent, IEnumerable<string> susToRemove, string rootSU)
        {
            // Lines whose ItemType is SU and whose ItemCode is in the removal list are dropped;
            // lines lacking an ItemType property are kept.
            parent.Childs[0].Properties.RemoveAll(x => x.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && x.GetValue<string>("ItemType").EqualsICIC("SU") && susToRemove.Contains(x.GetValue<string>("ItemCode")));


            foreach (var lines in parent.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")))
            {
                int count = lines.SubLines.RemoveAll(x => x.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && susToRemove.Contains(x.GetValue<string>("SUCode")));
                // A line that lost any SU subline is marked not completed.
                if (count > 0)
                    lines["Completed"] = "0";
            }

            parent.LicensePlates.RemoveAll(x => x.Header.GetValue<string>("SUCode").EqualsICIC(rootSU));

        }
    }
}
