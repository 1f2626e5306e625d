using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base
{
    /// Generates batch and serial numbers; a module registers the implementation.
    public interface IGenerator
    {
        WMSConnection Connection { get; set; }
        BusinessItem GenerateBatchNumber(BusinessItem bi);
        string GenerateSerialNumber(string itemCode, string classification = "");
    }
}
