using System;

namespace CylaLia.WMS.API.BusinessObjects.StorageUnit
{
    /// A storage unit record (@CT_WMS_OSTU) read by its key and updated.
    public interface IStorageUnit : IDisposable
    {
        string U_BPPackageNo { get; set; }
        bool GetByKey(string code);
        int Update();
    }
}
