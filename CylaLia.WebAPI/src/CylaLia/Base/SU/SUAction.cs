namespace CylaLia.Base.SU
{
    /// What saving a unit taken onto a document does (kept by name in the unit's "SUAction").
    public enum SUAction
    {
        /// The unit's latest content is saved, its quantities checked against the stock.
        LatestWithQtyCheck
    }
}
