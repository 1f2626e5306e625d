using CylaLia.Connection;
using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Checks a delta that goes into or out of a storage unit: it must name the unit, and an item delta must name its item.
    public class NewSUPickAndPackDeltaValidator : IActivityValidator<PickAndPackDelta>
    {
        public string Validate(PickAndPackDelta delta, WMSConnection conn)
        {
            if (delta == null) return "No delta";
            if (string.IsNullOrEmpty(delta.SUCode)) return "Storage unit code is missing";
            if (delta.ActionType != SuActionType.NewSU && delta.ActionType != SuActionType.Issue && delta.DeltaQuantity != 0 && string.IsNullOrEmpty(delta.ItemCode))
                return "Item code is missing";
            return null;
        }
    }
}
