namespace CylaLia.ProcessForce.API.Enumerators
{
    /// The status of a manufacturing order (@CT_PF_OMOR.U_Status RL, ST, PF, C).
    public enum ManufacturingOrderStatus
    {
        tReleased,
        tStarted,
        tPartiallyFinished,
        tClosed
    }
}
