// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a record of a user-defined object (table @CODE, children @CHILD).
namespace SAPbobsCOM
{
    public class GeneralData : BusinessObject
    {
        internal string Table;

        internal string KeyName;

        internal string KeyColumn => KeyName ?? (R.V.ContainsKey("Code") ? "Code" : "DocEntry");

        public void SetProperty(string Name, object Value) => S(Value, Name);

        public dynamic GetProperty(string Name) => R.V.TryGetValue(Name, out var v) ? v : null;

        public GeneralDataCollection Child(string Name)
        {
            if (!R.Kids.ContainsKey("@" + Name) && Company != null && R.V.ContainsKey(KeyColumn))
                Store.LoadKid(this, Table, "@" + Name);
            return Kid<GeneralDataCollection>("@" + Name);
        }
    }
}
