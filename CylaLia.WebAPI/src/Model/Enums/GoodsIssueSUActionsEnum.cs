namespace CylaLia.WebAPI.Model.Enums
{
    /// What a goods issue does with a storage unit (its "SUAction"): issue it whole, add it as found, or issue part of its content (3, as the SU screens read it).
    public enum GoodsIssueSUActionsEnum
    {
        acFullyPicked = 1,
        acAddedSU = 2,
        acPartiallyPicked = 3
    }
}
