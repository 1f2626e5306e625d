/*
 * Reads and updates storage-unit action rows by base document, through a connection looked up by
 * token. U_Status holds O, D or C, mapped to and from StorageUnitActionStatus by position.
 * GetByBaseDocEntry skips cancelled rows and fills only code, unit, action type, status and the
 * given base keys. Update writes nothing but the status.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.SUAction
{
    /// The storage-unit actions (@CT_WMS_OSUA) recorded against a base document, and their status.
    public class StorageUnitActionTypeRepository
    {
        /// <summary>
        /// The order must match StorageUnitActionStatus, since the enum value is the index.
        /// </summary>
        private static readonly string[] Status = { "O", "D", "C" };

        /// The actions of that document (U_BaseEntry / U_BaseType) that are not cancelled.
        public IEnumerable<StorageUnitAction> GetByBaseDocEntry(int baseEntry, int baseType, string token) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteList("SELECT \"Code\", \"U_SUCode\", \"U_ActionType\", \"U_Status\" FROM \"@CT_WMS_OSUA\" WHERE \"U_BaseEntry\" = @p0 AND \"U_BaseType\" = @p1 AND \"U_Status\" <> 'C' ORDER BY \"Code\"",
                WMSConnection.Args(baseEntry, baseType), out int _)
                .Select(r => new StorageUnitAction { Code = r.GetValue<int>("Code"), SUCode = r.GetValue<string>("U_SUCode"), ActionType = r.GetValue<SuActionType>("U_ActionType"),
                    BaseDocEntry = baseEntry, BaseDocumentType = baseType, ActionStatus = (StorageUnitActionStatus)System.Array.IndexOf(Status, r.GetValue<string>("U_Status")) }).ToList();

        /// Writes the action's status.
        public void Update(StorageUnitAction action, string token) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteNonquery("UPDATE \"@CT_WMS_OSUA\" SET \"U_Status\" = @p0 WHERE \"Code\" = @p1", WMSConnection.Args(Status[(int)action.ActionStatus], action.Code));
    }
}
