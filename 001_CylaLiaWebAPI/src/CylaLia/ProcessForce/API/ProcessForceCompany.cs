using CylaLia.Connection;
using CylaLia.ProcessForce.AddOn;

namespace CylaLia.ProcessForce.API
{
    /// The manufacturing add-on's company on a WMS connection (WMSConnection.PFCompany); the add-on does the work (stubs/ProcessForce).
    public class ProcessForceCompany : IProcessForceCompany
    {
        private readonly ProcessForceAddOn addOn;

        public ProcessForceCompany(WMSConnection conn)
        {
            addOn = new ProcessForceAddOn(conn.Company);
        }

        public string GenerateSerial(string itemCode, string classification, out string id, out string error) => addOn.GenerateSerial(itemCode, classification, out id, out error);

        public void GenerateAdditionalBatchDetails(int docEntry, int objectType) => addOn.GenerateAdditionalBatchDetails(docEntry, objectType);
    }
}
