using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    public static class StorageUnitTypeExtensions
    {
        /// The stored units whose SSCC (or code) is sscc; of every kind for atCreator, else of that kind only.
        public static List<StorageUnit> FindBySSCC(this StorageUnitType type, string sscc) =>
            BOManager.Instance.Connection.ExecuteList("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" = @p0 OR \"U_Code\" = @p0 ORDER BY \"DocEntry\"", WMSConnection.Args(sscc ?? ""), out int count)
                .Select(r => StorageUnit.FindBySUCode(r.GetValue<string>("U_Code"))).Where(su => su != null && (type == StorageUnitType.atCreator || su.Type == type)).ToList();
    }
}
