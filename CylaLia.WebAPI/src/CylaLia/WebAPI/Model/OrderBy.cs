using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model
{
    /// The sort order a caller asks for: fields, each ascending or descending ("DocDate desc, LineNum", also after "orderby=").
    public class OrderBy
    {
        public List<(string Field, bool Descending)> Rules { get; } = new List<(string Field, bool Descending)>();

        public static OrderBy Parse(string text)
        {
            var order = new OrderBy();
            text = (text ?? string.Empty).Trim();
            if (text.StartsWith("orderby=", StringComparison.InvariantCultureIgnoreCase)) text = text.Substring("orderby=".Length);
            foreach (var part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                order.Rules.Add((words[0], words.Length > 1 && words[1].Equals("desc", StringComparison.InvariantCultureIgnoreCase)));
            }
            return order;
        }

        /// The ORDER BY clause of the rules (empty without rules); the fields are quoted as column names.
        public string ToSql() => Rules.Count == 0 ? string.Empty : " ORDER BY " + string.Join(", ", Rules.Select(r => "\"" + r.Field.Replace("\"", "") + "\"" + (r.Descending ? " DESC" : "")));
    }
}
