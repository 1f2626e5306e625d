// Stand-in for the process manager's client of the WMS web API (a server that can't be had): it reads the WMS's tables on the
// company database through the ERP stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbobsCOM;

namespace CylaLia
{
    public partial class CtApiProcessManager
    {
        public WMSAPIProvider WMSAPIProvider { get; }
    }

    /// The WMS web API.
    public class WMSAPIProvider
    {
        public WMSAPIProvider(Company company) { StorageUnits = new WMSStorageUnits(company); }

        public WMSStorageUnits StorageUnits { get; }
    }

    /// The WMS's storage units (@CT_WMS_OSTU).
    public class WMSStorageUnits
    {
        private readonly Company company;

        public WMSStorageUnits(Company company) { this.company = company; }

        /// The storage unit of the number (its code) with its values, AbsID its DocEntry; null when there is none.
        public WMSApiRow GetSUByNumber(string number)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery("SELECT \"DocEntry\" AS \"AbsID\", * FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @number", new Dictionary<string, object> { ["number"] = number });
            return rs.EoF ? null : new WMSApiRow(Enumerable.Range(0, rs.Fields.Count).ToDictionary(i => rs.Fields.Item(i).Name, i => (object)rs.Fields.Item(i).Value));
        }
    }

    /// A row the WMS web API answers: its values by name.
    public class WMSApiRow
    {
        private readonly Dictionary<string, object> values;

        public WMSApiRow(Dictionary<string, object> values) { this.values = values; }

        public T GetValue<T>(string name) => values.TryGetValue(name, out var v) && v != null && !(v is DBNull) ? (T)Convert.ChangeType(v, typeof(T)) : default(T);
    }
}
