// The project's layer over the ERP's DI API: PickLists, passed through to SAPbobsCOM.PickLists.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface PickLists : BusinessObject
    {
        int Absoluteentry { get; set; }
        string Name { get; set; }
        int OwnerCode { get; set; }
        DateTime PickDate { get; set; }
        string Remarks { get; set; }
        string Status { get; }
        PickLists_Lines Lines { get; }
        bool GetByKey(int AbsEntry);
        int Close();
    }
}
