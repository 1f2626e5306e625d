/*
 * Renders "column" = @pN: double quotes are removed from the field name, and the value becomes the
 * next numbered parameter.
 */
using System.Collections.Generic;

namespace CylaLia.Base.RuleManagers.Rules
{
    /// The column equals the value.
    public class RuleEqual : Rule
    {
        public RuleEqual(string field, object value) : base(field, value)
        {
        }

        public override string ToSql(IDictionary<string, object> parameters) => "\"" + Field.Replace("\"", "") + "\" = " + AddParameter(parameters);
    }
}
