// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the key (Code or DocEntry) of a user-defined object record.
using System.Collections.Generic;

namespace SAPbobsCOM
{
    public class GeneralDataParams
    {
        internal KeyValuePair<string, object> Key;

        public void SetProperty(string Name, object Value) => Key = new KeyValuePair<string, object>(Name, Value);

        public dynamic GetProperty(string Name) => Key.Value;
    }
}
