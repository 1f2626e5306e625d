/*
 * Base for placeholders; its BusinessItems list starts empty rather than null.
 */
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.Placeholders
{
    /// The BusinessItems a placeholder carries.
    public abstract class PlaceholderBase
    {
        public List<BusinessItem.BusinessItem> BusinessItems { get; set; } = new List<BusinessItem.BusinessItem>();
    }
}
