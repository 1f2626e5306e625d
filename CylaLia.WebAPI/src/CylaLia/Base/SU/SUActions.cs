namespace CylaLia.Base.SU
{
    /// What a pick took from a storage unit (header "SUAction", stored as its number); a PickOrderWorker unit is saved with the pick order.
    public enum SUActions
    {
        Pick = 1,
        PickOrderPick = 2,
        PickOrderWorker = 3
    }
}
