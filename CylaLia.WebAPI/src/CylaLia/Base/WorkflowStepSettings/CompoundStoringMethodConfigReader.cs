using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.Base.WorkflowStepSettings
{
    /// How a transaction stores its lines' items: by batch (B), serial number (S) or neither (N), as the item master says.
    public class CompoundStoringMethodConfigReader
    {
        readonly WMSConnection conn;

        public CompoundStoringMethodConfigReader(WMSConnection conn, TransactionWMS transaction)
        {
            this.conn = conn;
        }

        public string GetManageType(string itemCode) => conn.GetManageType(itemCode);
    }
}
