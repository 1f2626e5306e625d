/*
 * Exposes DocumentsTools' line renumbering as an extension method on a list of document lines.
 */
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Extensions
{
    public static class LinesExtensions
    {
        /// Numbers the lines again (DocumentsTools.RenumerateLines).
        public static void RenumerateLines(this List<SubBusinessItemContainer> lines) => CylaLia.WebAPI.Tools.DocumentsTools.RenumerateLines(lines);
    }
}
