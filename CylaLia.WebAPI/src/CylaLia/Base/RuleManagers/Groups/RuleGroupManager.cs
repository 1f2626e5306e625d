using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.RuleManagers.Rules;

namespace CylaLia.Base.RuleManagers.Groups
{
    /// Rules that must all hold.
    public class RuleGroupManager
    {
        public RuleGroupManager(params Rule[] rules)
        {
            Rules = rules.ToList();
        }

        public List<Rule> Rules { get; }

        /// The WHERE clause of the rules ("" without rules), their values added to the parameters.
        public string ToSql(IDictionary<string, object> parameters) =>
            Rules.Count == 0 ? "" : " WHERE " + string.Join(" AND ", Rules.Select(r => r.ToSql(parameters)));
    }
}
