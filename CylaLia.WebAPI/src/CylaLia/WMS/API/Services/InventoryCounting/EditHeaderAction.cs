using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects.InventoryCounting.Header;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Renames the counting and, when given, sets its status (I in process, C closed).
    public class EditHeaderAction : StockCountingAction
    {
        private readonly string name;
        private readonly StatusType? status;

        public EditHeaderAction(string name, StatusType? status = null)
        {
            this.name = name;
            this.status = status;
        }

        /// <summary>
        /// A null status passes null, so COALESCE keeps the stored U_Status.
        /// </summary>
        public override void Apply(WMSConnection conn, string code) =>
            conn.ExecuteNonquery("UPDATE \"@CT_WMS_OSCH\" SET \"Name\" = @p0, \"U_Status\" = COALESCE(@p1, \"U_Status\") WHERE \"Code\" = @p2",
                WMSConnection.Args(name, status == null ? null : status == StatusType.Closed ? "C" : "I", code));
    }
}
