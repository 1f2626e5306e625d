namespace CylaLia.ProcessForce.API
{
    /// What the add-on's pick-order action gives: a new pick order (or lines added to a given one).
    public enum OutputType
    {
        NewPIckOrder,
        ExistingPickOrder
    }
}
