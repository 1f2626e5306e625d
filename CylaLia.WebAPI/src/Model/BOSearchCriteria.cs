using System.Collections.Generic;

namespace CylaLia.WebAPI.Model
{
    /// Values to match, all of them (And) or any (Or).
    public class BOSearchCriteria
    {
        public enum BOCondition
        {
            And,
            Or
        }

        public BOSearchCriteria(List<BOSearchCriterion> criteria, BOCondition condition)
        {
            Criteria = criteria;
            Condition = condition;
        }

        public List<BOSearchCriterion> Criteria { get; }
        public BOCondition Condition { get; }
    }
}
