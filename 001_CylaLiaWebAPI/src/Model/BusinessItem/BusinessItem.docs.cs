using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The document API's view of a business item (GoodsReceiptPOController.31): its header as Main, its named groups of lines,
    /// and the errors and warnings a check put into its "WMSErrors" and "WMSWarnings" groups.
    public partial class BusinessItem
    {
        public const string ErrorsGroup = "WMSErrors", WarningsGroup = "WMSWarnings";

        /// A business item with a copy of the group's values as its header.
        public BusinessItem(BusinessItemGroup group) : this()
        {
            Header = new BusinessProperties(group.Properties.Select(p => new BusinessProperty(p.Name, (object)p.Value)));
        }

        /// The header; it exists when it has values.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemGroup Main => new BusinessItemGroup(Header, this, Header.Count > 0 ? ExistsEnum.EXISTS : ExistsEnum.NOT_EXISTS);

        /// The lines of the groups with that Id, each as a group sharing the line's values.
        public IEnumerable<BusinessItemGroup> SubBusinessItemContainers(string name) =>
            Childs.Where(c => string.Equals(c.Id, name, StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(c => c.Properties).Select(l => new BusinessItemGroup(l.Properties, this)).ToList();

        /// Adds a message line to the group (created when missing).
        public void AddMessage(string group, string message, int wmsLineNum = -1)
        {
            var sub = Childs.FirstOrDefault(c => string.Equals(c.Id, group, StringComparison.InvariantCultureIgnoreCase));
            if (sub == null) Childs.Add(sub = new SubBusinessItem { Id = group });
            var line = new SubBusinessItemContainer();
            line["Message"] = message;
            if (wmsLineNum >= 0) line["WMSLineNum"] = wmsLineNum;
            sub.Properties.Add(line);
        }

        /// True when the item holds errors.
        public bool CheckErrors() => SubBusinessItemContainers(ErrorsGroup).Any();

        /// True when the item holds warnings.
        public bool CheckWarnings() => SubBusinessItemContainers(WarningsGroup).Any();

        /// Throws the item's error messages, one a line, when it holds errors.
        public void CheckForErrorsThrow()
        {
            if (CheckErrors())
                throw new InvalidOperationException(string.Join(Environment.NewLine, SubBusinessItemContainers(ErrorsGroup).Select(e => Convert.ToString(e["Message"]))));
        }
    }
}
