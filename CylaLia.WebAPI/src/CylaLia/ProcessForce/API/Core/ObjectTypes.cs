namespace CylaLia.ProcessForce.API.Core
{
    /// The manufacturing add-on's objects the WMS asks its company for (IProcessForceCompany.CreatePFObject).
    public enum ObjectTypes
    {
        AdditionalBatchDetails,
        VirtualGroupAdditionalBatchNumberDetails,
        PickReceipt,
        otPickReceipt,
        pf_PickReceipt,
        ManufacturingOrder,
        PickOrder
    }
}
