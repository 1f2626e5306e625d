namespace CylaLia.Base.SU
{
    /// A WMS transaction's action (add) and the object it is posted as (WMS).
    public enum TransactionType { add, WMS }
}
