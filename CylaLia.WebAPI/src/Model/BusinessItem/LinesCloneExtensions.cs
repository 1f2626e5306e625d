/*
 * Deep-copies a line list, each line through its own Clone, into a new SubBusinessItemContainers
 * returned as object.
 */
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public static class LinesCloneExtensions
    {
        /// Deep copies of the lines.
        public static object Clone(this List<SubBusinessItemContainer> lines) => new SubBusinessItemContainers(lines.Select(l => (SubBusinessItemContainer)l.Clone()));
    }
}
