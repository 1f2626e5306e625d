namespace CylaLia.Base.SU
{
    /// What the user did with a storage unit in the SU editor (header "SUAction", stored as its number).
    public enum SUActionsEnum
    {
        AddExistingSU = 1,
        EditContentOfSU = 2,
        CloseSU = 3
    }
}
