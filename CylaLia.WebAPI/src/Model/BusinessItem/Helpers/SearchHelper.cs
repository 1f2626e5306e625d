using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem.Helpers
{
    /// Builds the filter of a list search: "Field:text" (field or column name) searches that column, plain text any of them.
    public static class SearchHelper
    {
        public static string GetSearchQuery(string keyword, List<KeyValuePair<string, string>> columns, IDictionary<string, object> parameters)
        {
            var used = columns;
            int colon = keyword.IndexOf(':');
            if (colon > 0)
            {
                string field = keyword.Substring(0, colon).Trim();
                var match = columns.Where(c => c.Key.Equals(field, System.StringComparison.InvariantCultureIgnoreCase) || c.Value.Equals(field, System.StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (match.Count > 0)
                {
                    used = match;
                    keyword = keyword.Substring(colon + 1);
                }
            }
            // The text goes in as the parameter @search, LIKE wildcards of the user kept.
            parameters["search"] = "%" + keyword.Trim() + "%";
            return "(" + string.Join(" OR ", used.Select(c => string.Format("UPPER(CAST(\"{0}\" AS VARCHAR(100))) LIKE UPPER(@search)", c.Value))) + ")";
        }
    }
}
