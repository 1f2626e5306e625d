using System;
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.WMS.API.BusinessObjects.DispatchControl
{
    /// A dispatch control record (@CT_WMS_OVDA): a checked delivery line, storage unit or document header.
    public interface IDispatchControl : IDisposable
    {
        string U_LineNum { get; set; }
        string U_Status { get; set; }
        string U_Header { get; set; }
        string U_DocBaseEntry { get; set; }
        string U_Type { get; set; }
        string U_SUCode { get; set; }
        string U_DistNumber { get; set; }
        double U_DocQty { get; set; }
        double U_CheckQty { get; set; }
        IUDFItems UDFItems { get; }
        int Add();
    }
}
