using System;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// Runs forLine on every item line of the unit's contents and forSubLine on its sub lines; returns the pick list line
        /// (PickAbsEntry/PickLineNum, -1 when the line has none) of each item line visited.
        public List<PickLineInfo> IterateActionOverItems(LicensePlate licensePlate, List<SubBusinessItem> childs, Action<LicensePlate, SubBusinessItemContainer> forLine, Action<LicensePlate, SubBusinessItemContainer> forSubLine)
        {
            var visited = new List<PickLineInfo>();
            foreach (var child in childs)
                foreach (var line in child.Properties)
                {
                    if (line.GetValue<string>("ItemType", string.Empty).EqualsICIC("SU")) continue;
                    forLine?.Invoke(licensePlate, line);
                    foreach (var subLine in line.SubLines)
                        forSubLine?.Invoke(licensePlate, subLine);
                    visited.Add(new PickLineInfo { PickAbsEntry = line.GetValue<int>("PickAbsEntry", -1), PickLineNum = line.GetValue<int>("PickLineNum", -1) });
                }
            return visited;
        }
    }
}
