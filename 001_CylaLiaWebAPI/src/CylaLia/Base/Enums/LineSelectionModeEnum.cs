namespace CylaLia.Base.Enums
{
    /// How the lines of an added storage unit are preselected.
    public enum LineSelectionModeEnum
    {
        SelectAll,
        NoSelection,
        SELECT,
        UNSELECT,
        Line
    }
}
