using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.Base.SU
{
    public static class SystemHelper
    {
        /// How the item's quantities are counted: 0 in whole units (serial numbers), 1 in decimals.
        public static int GetUnitOfMeasure(SULDHelper helper, string itemCode) => helper.Connection.IsSerializedItem(itemCode) ? 0 : 1;
    }
}
