namespace CylaLia.Base.SU
{
    /// What the user did with a storage unit in the SU editor (header "SUAction", stored as its number): the numbers of OutSUAction
    /// that addsu gives a unit it takes (1 whole, 2 its whole content, 3 part of it).
    public enum SUActionsEnum
    {
        AddExistingSU = 1,
        CloseSU = 2,
        EditContentOfSU = 3
    }
}
