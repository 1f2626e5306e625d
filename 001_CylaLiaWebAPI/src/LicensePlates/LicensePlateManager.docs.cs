using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.LicensePlates
{
    public static partial class LicensePlateManager
    {
        /// Makes a storage unit for a document in progress from the item's values (warehouse, bin, partner, base document, content lines
        /// and units inside): a new code (and SSCC when GenerateSSCC is set) unless the item has an SUCode, saved as created (CR) until the
        /// document is posted; the unit as saved.
        public static LicensePlate CreateSU(WMSConnection conn, BusinessItem businessItem)
        {
            var manager = new SUManager(conn);
            var su = manager.NewSU(businessItem.GetValue<bool>("GenerateSSCC", false), businessItem.GetValue<string>("Transaction", ""),
                businessItem.GetValue<string>("BaseDocEntry", ""), businessItem.GetValue<string>("WhsCode", ""));
            foreach (var property in businessItem.Header)
                if (property.Value != null && !(property.Value is string text && text.Length == 0)) su.Header.SetValue(property.Name, (object)property.Value);
            if (businessItem.Childs.Count > 0) su.Childs = businessItem.Childs;
            su.LicensePlates = businessItem.LicensePlates;
            manager.SaveSU(su, status: "CR");
            return manager.GetSU(su.SUCode);
        }
    }
}
