using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Connection.Queries
{
    /// A query of rows of one kind (its SQL gives named columns) narrowed by conditions on those columns (as parameters) and by
    /// row filters run on the rows read.
    public abstract class RowQuery<TSelf> where TSelf : RowQuery<TSelf>
    {
        private readonly List<string> conditions = new List<string>();
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private readonly List<Func<SubBusinessItemContainer, bool>> rowFilters = new List<Func<SubBusinessItemContainer, bool>>();

        protected RowQuery(WMSConnection connection)
        {
            Connection = connection;
        }

        protected WMSConnection Connection { get; }

        /// The rows' SQL, its columns named as the rows' values.
        protected abstract string Sql { get; }

        /// The column's order of the rows.
        protected virtual string Order => "1";

        private TSelf This => (TSelf)this;

        /// Adds the condition (its {0} the next parameter) on the value.
        protected TSelf Where(string condition, object value)
        {
            string name = "q" + parameters.Count;
            parameters[name] = value;
            conditions.Add(string.Format(condition, "@" + name));
            return This;
        }

        protected TSelf WhereEqual(string column, object value) => Where("Q.\"" + column + "\" = {0}", value);

        public TSelf ByItemCode(string itemCode) => WhereEqual("ItemCode", itemCode);
        public TSelf ByWarehouse(string whsCode) => WhereEqual("WhsCode", whsCode);
        public TSelf ByBin(int binAbs) => WhereEqual("BinAbsEntry", binAbs);
        public TSelf ByDistNumber(string distNumber) => WhereEqual("DistNumber", distNumber);

        /// Narrows the query as the action does.
        public TSelf WithFilter(Action<TSelf> filter)
        {
            filter(This);
            return This;
        }

        /// Keeps the rows for which the test gives the answer wanted.
        public TSelf Array(Func<SubBusinessItemContainer, bool> test, bool wanted)
        {
            rowFilters.Add(r => test(r) == wanted);
            return This;
        }

        /// Keeps the rows the test passes.
        public TSelf Custom(Func<SubBusinessItemContainer, bool> test)
        {
            rowFilters.Add(test);
            return This;
        }

        /// The rows, with only the named values when names are given.
        public List<SubBusinessItemContainer> FindBusinessItems(params string[] properties)
        {
            string where = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
            var rows = Connection.ExecuteList("SELECT * FROM (" + Sql + ") Q" + where + " ORDER BY " + Order, parameters, out int _);
            return rows.Select(r => new SubBusinessItemContainer
            {
                Properties = properties == null || properties.Length == 0 ? r.Header
                    : new BusinessProperties(r.Header.Where(p => properties.Contains(p.Name, StringComparer.InvariantCultureIgnoreCase)))
            }).Where(r => rowFilters.All(f => f(r))).ToList();
        }

        /// The first row, null when there is none.
        public SubBusinessItemContainer FindBusinessItem() => FindBusinessItems().FirstOrDefault();
    }
}
