namespace CylaLia.Base.Enums
{
    /// How the lines of an added storage unit are preselected. The callers' SELECT/UNSELECT (a line's toggle) and Line (every
    /// line taken) are SelectAll and NoSelection by other names, which the selection itself (SelectAllInLine) acts on.
    public enum LineSelectionModeEnum
    {
        SelectAll,
        NoSelection,
        SELECT = SelectAll,
        UNSELECT = NoSelection,
        Line = SelectAll
    }
}
