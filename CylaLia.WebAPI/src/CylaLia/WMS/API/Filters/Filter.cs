using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CylaLia.WMS.API.Filters
{
    /// Conditions on fields (a field is the SQL column a service reads it from), and the page wanted (PageSize 0: all rows).
    public class Filter
    {
        public enum Operation
        {
            EQUAL
        }

        public class Condition
        {
            public Operation Operation { get; set; }
            public string Value { get; set; }
        }

        public Dictionary<string, List<Condition>> Properties { get; } = new Dictionary<string, List<Condition>>();
        public int PageSize { get; set; }
        public int Page { get; set; }

        /// Adds an EQUAL condition on the field (kept with the field's other conditions); a null or empty value adds the field without one.
        public Filter Add(string field, object value)
        {
            if (!Properties.TryGetValue(field, out var conditions)) Properties.Add(field, conditions = new List<Condition>());
            var text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(text)) conditions.Add(new Condition { Operation = Operation.EQUAL, Value = text });
            return this;
        }

        /// " AND field = @fN ..." for every condition, its values put into args.
        public string ToSql(IDictionary<string, object> args)
        {
            var sql = "";
            foreach (var p in Properties)
                foreach (var c in p.Value)
                {
                    var name = "f" + args.Count;
                    args[name] = c.Value;
                    sql += " AND CAST(" + p.Key + " AS VARCHAR(254)) = @" + name;
                }
            return sql;
        }

        /// The page of the rows this filter asks for.
        public List<T> Paged<T>(List<T> rows) => PageSize > 0 ? rows.Skip(Page * PageSize).Take(PageSize).ToList() : rows;
    }
}
