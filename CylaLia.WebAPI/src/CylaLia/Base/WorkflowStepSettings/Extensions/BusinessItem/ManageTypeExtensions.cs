using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.WorkflowStepSettings.Extensions.BusinessItem
{
    public static class ManageTypeExtensions
    {
        /// Sets the line's ManageType (B, S or N) from its item.
        public static void SetManageType(this SubBusinessItemContainer line, WMSConnection conn, CompoundStoringMethodConfigReader reader) =>
            line["ManageType"] = reader.GetManageType(line.GetValue<string>("ItemCode"));
    }
}
