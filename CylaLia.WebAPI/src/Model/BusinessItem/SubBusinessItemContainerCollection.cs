/*
 * Gives a line list a second name: Items returns the collection itself, not a copy, so adding
 * through Items changes this same list.
 */
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// Lines taken as one collection (Items).
    public class SubBusinessItemContainerCollection : SubBusinessItemContainers
    {
        public SubBusinessItemContainerCollection() { }
        public SubBusinessItemContainerCollection(IEnumerable<SubBusinessItemContainer> lines) : base(lines) { }

        public SubBusinessItemContainerCollection Items => this;
    }
}
