using CylaLia.WebAPI.Tools;

namespace CylaLia.Base.Extensions.BusinessItem
{
    /// Document helpers in the extension form the controllers call them in.
    public static class BusinessItemExtensions
    {
        /// The title line of the document (DocumentsTools.SetTitleInfo).
        public static void SetTitleInfo(this CylaLia.WebAPI.Model.BusinessItem.BusinessItem value) => DocumentsTools.SetTitleInfo(value);

        /// The line's value, or defaultValue when the line has none.
        public static T GetValue<T>(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer line, string name, T defaultValue) => line.GetValue(name, defaultValue);
    }
}
