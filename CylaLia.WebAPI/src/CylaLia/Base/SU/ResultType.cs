namespace CylaLia.Base.SU
{
    /// Whether a posted WMS transaction or a look-up done for one succeeded.
    public enum ResultType { OK, Error }
}
