using System.Collections.Generic;

namespace CylaLia.Base.RuleManagers.Rules
{
    /// A condition on one column of an object's table.
    public abstract class Rule
    {
        protected Rule(string field, object value)
        {
            Field = field;
            Value = value;
        }

        public string Field { get; }
        public object Value { get; }

        /// The SQL condition, its value added to the parameters (@p0, @p1 ...; kept under p0, p1 ...).
        public abstract string ToSql(IDictionary<string, object> parameters);

        protected string AddParameter(IDictionary<string, object> parameters)
        {
            string name = "p" + parameters.Count;
            parameters[name] = Value;
            return "@" + name;
        }
    }
}
