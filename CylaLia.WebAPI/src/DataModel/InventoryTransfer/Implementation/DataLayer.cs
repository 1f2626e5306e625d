using System;
using CylaLia.Connection;

namespace CylaLia.WebAPI.DataModel.InventoryTransfer.Implementation
{
    /// Posted inventory transfers: the one this request's thread posted last (TransferFacade records it), read back from OWTR.
    public class DataLayer : Interfaces.IDataLayer
    {
        [ThreadStatic] private static WMSConnection recordedCompany;
        [ThreadStatic] private static int recordedDocEntry;

        public void Recorded(WMSConnection company, int docEntry)
        {
            recordedCompany = company;
            recordedDocEntry = docEntry;
        }

        /// The transfer posted last on this thread (taken once), null when none was.
        public CylaLia.Core.InventoryTransfer GetInventoryTransfer()
        {
            var company = recordedCompany;
            recordedCompany = null;
            if (company == null)
                return null;
            var row = company.ExecuteMultiFieldQuery("SELECT \"DocEntry\", \"DocDate\", \"ToWhsCode\", \"Comments\" FROM \"OWTR\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(recordedDocEntry));
            if (!row.Header.Exists(p => p.Name == "DocEntry"))
                return null;
            return new CylaLia.Core.InventoryTransfer
            {
                ID = row.Header.GetValue<int>("DocEntry"),
                DocumentDate = row.Header.GetValue<DateTime>("DocDate"),
                Warehouse = row.Header.GetValue<string>("ToWhsCode"),
                Remarks = row.Header.GetValue<string>("Comments")
            };
        }
    }
}
