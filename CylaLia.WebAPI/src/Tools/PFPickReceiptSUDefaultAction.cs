namespace CylaLia.WebAPI.Tools
{
    /// What the pick receipt does with storage units (setting PFPickReceiptSUDefaultAction): on a pick, a new unit (or one per pick);
    /// after the SU options are skipped, the units' status made active (and the unit saved as template) or left.
    public enum PFPickReceiptSUDefaultAction
    {
        Nothing,
        NewSU,
        NewSUForEachPick,
        MakeStatusActive,
        MakeStatusActiveAndSaveTemplate,
        DoNotChangeStatus
    }
}
