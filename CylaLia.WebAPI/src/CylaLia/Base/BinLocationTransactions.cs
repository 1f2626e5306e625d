namespace CylaLia.Base
{
    /// The WMS transaction types of bin location moves that the WMS engine is told of.
    public enum BinLocationTransactions
    {
        wm_InternalReconciliation = 38
    }
}
