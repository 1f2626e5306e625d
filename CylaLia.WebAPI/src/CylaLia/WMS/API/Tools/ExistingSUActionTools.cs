using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Tools
{
    /// What happens to an existing storage unit taken into a transaction.
    public static class ExistingSUActionTools
    {
        /// The unit gets its new parent unit ("None": no parent) and the action done with it at the end of the transaction.
        public static LicensePlate SetNewParentSU(string parentSUCode, LicensePlate lp, string action)
        {
            lp["Parent"] = parentSUCode == "None" ? "" : parentSUCode;
            lp["ActionAtTransactionEnd"] = action;
            return lp;
        }
    }
}
