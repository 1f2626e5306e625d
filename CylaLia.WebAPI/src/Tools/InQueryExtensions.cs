using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public static class InQueryExtensions
    {
        /// The values as a list for an SQL IN (...): each quoted, quotes doubled, empty values left out ('' when none is left).
        public static string PrepatingInQuery(this List<string> values)
        {
            var quoted = values.Where(v => !string.IsNullOrEmpty(v)).Select(v => "'" + v.Replace("'", "''") + "'").ToList();
            return quoted.Count > 0 ? string.Join(",", quoted) : "''";
        }
    }
}
