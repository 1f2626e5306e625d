using System;
using System.Collections.Generic;
using CylaLia.Base.RuleManagers.Groups;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Connection
{
    public partial class WMSConnection
    {
        /// The tables of the objects read by name.
        private static readonly Dictionary<string, string> ObjectTables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "SU", "@CT_WMS_OSTU" }
        };

        /// The first object of that kind (SU: storage unit) the rules match, its row as the header; an empty header (Main.Exists NOT_EXISTS) when none does.
        public BusinessItem GetObjectsBy(string objectName, RuleGroupManager rules)
        {
            if (!ObjectTables.TryGetValue(objectName ?? "", out var table)) throw new ArgumentException("Unknown object " + objectName, nameof(objectName));
            var parameters = new Dictionary<string, object>();
            string where = rules.ToSql(parameters);
            var row = ExecuteMultiFieldQuery("SELECT * FROM \"" + table + "\"" + where + " ORDER BY \"DocEntry\"", parameters);
            return new BusinessItem { Header = row.Header };
        }
    }
}
