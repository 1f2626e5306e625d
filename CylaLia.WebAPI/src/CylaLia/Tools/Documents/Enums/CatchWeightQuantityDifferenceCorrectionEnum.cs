namespace CylaLia.Tools.Documents.Enums
{
    /// How a catch-weight line's rounding difference between quantity, unit weight and inventory quantity is corrected.
    public enum CatchWeightQuantityDifferenceCorrectionEnum
    {
        noCorrection, CalculateQuantity, CalculateInventoryQuantity, UnitPrice, CorrectionByWeightedQuantity
    }
}
