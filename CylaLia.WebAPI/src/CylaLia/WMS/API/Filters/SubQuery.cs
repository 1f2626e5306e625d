using System;
using System.Collections.Generic;

namespace CylaLia.WMS.API.Filters
{
    /// Reads a list's query string: name=value of a known field is an EQUAL condition, orderby=Field [desc] the sort, page/pagesize the page.
    public abstract class SubQuery
    {
        private readonly Filter filter = new Filter();
        private readonly Sorter sorter = new Sorter();

        /// The field names a client may use, with the filter field each stands for.
        protected abstract Dictionary<string, string> Fields { get; }

        public SubQuery ParseSubQueryString(string query)
        {
            var fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                var name = Uri.UnescapeDataString(parts[0]);
                var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
                if (name.Equals("orderby", StringComparison.OrdinalIgnoreCase))
                {
                    var order = value.Split(' ');
                    if (fields.TryGetValue(order[0], out var field)) sorter.Field = field;
                    sorter.Descending = order.Length > 1 && order[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                }
                else if (name.Equals("pagesize", StringComparison.OrdinalIgnoreCase)) filter.PageSize = int.Parse(value);
                else if (name.Equals("page", StringComparison.OrdinalIgnoreCase)) filter.Page = int.Parse(value);
                else if (fields.TryGetValue(name, out var field)) filter.Add(field, value);
            }
            return this;
        }

        public Filter CreateFilter() => filter;

        public Sorter CreateSorter() => sorter;
    }
}
