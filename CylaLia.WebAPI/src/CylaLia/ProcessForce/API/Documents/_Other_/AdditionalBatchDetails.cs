/*
 * Finds the add-on's record for a batch by item and system number, then reads or changes its
 * status and QC status and writes them back with Update. Until a record is found, data is null, so
 * the properties, Update and Item are usable only after GetByItemCodeAndSysNumber returns true.
 */
using System;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents._Other_
{
    /// The manufacturing add-on's additional batch details (@CT_PF_OABT, one record per batch, kept through the ERP's general service): the statuses a batch can have.
    public class AdditionalBatchDetails : IAdditionalBatchDetails, IUDFItems
    {
        /// <summary>
        /// Kept as the int value; an empty U_Status reads 0, Released.
        /// </summary>
        public enum BatchStatus
        {
            Released = 0,
            NotAccesible = 1,
            Locked = 2
        }

        /// <summary>
        /// Kept by position (Pending 0, Approved 1 and so on); ProcessForceTools parses the text
        /// names without regard to case.
        /// </summary>
        public enum QCStatus
        {
            Pending,
            Approved,
            Rejected,
            Hold,
            Incalidated,
            Failed,
            Inspection,
            OnHold,
            Passed,
            QCTesting,
            ToBeDetermined
        }

        private const string UdoCode = "CT_PF_OABT";
        private readonly WMSConnection conn;
        private GeneralData data;

        public AdditionalBatchDetails(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Gets a fresh general service for the table on each use.
        /// </summary>
        private GeneralService Service => conn.Company.GetCompanyService().GetGeneralService(UdoCode);

        public string Code => Convert.ToString(data.GetProperty("Code"));
        public BatchStatus U_Status { get => (BatchStatus)Convert.ToInt32(data.GetProperty(nameof(U_Status)) ?? 0); set => data.SetProperty(nameof(U_Status), (int)value); }
        public QCStatus U_QCStatus { get => (QCStatus)Convert.ToInt32(data.GetProperty(nameof(U_QCStatus)) ?? 0); set => data.SetProperty(nameof(U_QCStatus), (int)value); }
        public IUDFItems UDFItems => this;

        public bool GetByItemCodeAndSysNumber(string itemCode, int sysNumber)
        {
            // Joins the add-on record to the batch table on item code and batch number, so the row
            // found is the one whose batch has this SysNumber.
            string code = conn.ExecuteScalar<string>(@"SELECT A.""Code"" FROM ""@CT_PF_OABT"" A INNER JOIN ""OBTN"" B ON B.""ItemCode"" = A.""U_ItemCode"" AND B.""DistNumber"" = A.""U_DistNumber""
                WHERE B.""ItemCode"" = @p0 AND B.""SysNumber"" = @p1", WMSConnection.Args(itemCode, sysNumber));
            // When nothing matches, data is left as it was and the method returns false.
            if (string.IsNullOrEmpty(code))
                return false;
            // Loads by Code; an error from GetByParams is not caught here and reaches the caller.
            var key = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            key.SetProperty("Code", code);
            data = Service.GetByParams(key);
            return true;
        }

        public void Update() => data.Update();

        /// Whether the table has the user field (U_ prefix optional), as the ERP's field definitions (CUFD) list it.
        public bool Contains(string name) => conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"CUFD\" WHERE \"TableID\" = @p0 AND \"AliasID\" = @p1",
            WMSConnection.Args("@" + UdoCode, name.StartsWith("U_") ? name.Substring(2) : name)) > 0;

        public Field Item(string name) => data.UserFields.Item(name);
    }
}
