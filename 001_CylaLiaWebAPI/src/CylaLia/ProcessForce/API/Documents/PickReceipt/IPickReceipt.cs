using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A pick receipt of the manufacturing add-on (@CT_PF_OPRE).
    public interface IPickReceipt
    {
        IUDFItems UDFItems { get; }
    }
}
