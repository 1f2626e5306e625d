// The project's layer over the ERP's DI API: Attachments2, passed through to SAPbobsCOM.Attachments2.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Attachments2 : BusinessObject
    {
        int AbsoluteEntry { get; set; }
        Attachments2_Lines Lines { get; }
        bool GetByKey(int AbsoluteEntry);
    }
}
