/*
 * Wraps one GeneralData record of the ERP's general service for the user-defined object named by
 * code, so one instance serves as a dispatch control, a storage unit and its own user-field
 * collection. Properties read and write the record's fields under their own names, and nothing
 * reaches the database until Add or Update. A new instance starts with an empty record. GetByKey
 * replaces it with a stored one, which Update then writes back.
 */
using System;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;
using CylaLia.WMS.API.BusinessObjects.DispatchControl;
using CylaLia.WMS.API.BusinessObjects.StorageUnit;

namespace CylaLia.WMS.API.BusinessObjects.UDO
{
    /// A record of a user-defined object (table @code) through the ERP's general service; each Add writes a new record under a new Code.
    public class UserDefinedObject : IDispatchControl, IStorageUnit, IUDFItems
    {
        private readonly WMSConnection conn;
        private readonly string code;
        /// <summary>
        /// GetByKey replaces this, so the object always reflects the record loaded last.
        /// </summary>
        private GeneralData data;

        public UserDefinedObject(WMSConnection conn, string code)
        {
            this.conn = conn;
            this.code = code;
            data = (GeneralData)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
        }

        /// <summary>
        /// Fetched anew from the company service on each use; it is not cached.
        /// </summary>
        private GeneralService Service => conn.Company.GetCompanyService().GetGeneralService(code);

        private string Get(string name) => Convert.ToString(data.GetProperty(name));

        /// <summary>
        /// A null field reads as 0 here, while Get turns a null into an empty string.
        /// </summary>
        private double Number(string name) => Convert.ToDouble(data.GetProperty(name) ?? 0d);

        public string U_LineNum { get => Get(nameof(U_LineNum)); set => data.SetProperty(nameof(U_LineNum), value); }
        public string U_Status { get => Get(nameof(U_Status)); set => data.SetProperty(nameof(U_Status), value); }
        public string U_Header { get => Get(nameof(U_Header)); set => data.SetProperty(nameof(U_Header), value); }
        public string U_DocBaseEntry { get => Get(nameof(U_DocBaseEntry)); set => data.SetProperty(nameof(U_DocBaseEntry), value); }
        public string U_Type { get => Get(nameof(U_Type)); set => data.SetProperty(nameof(U_Type), value); }
        public string U_SUCode { get => Get(nameof(U_SUCode)); set => data.SetProperty(nameof(U_SUCode), value); }
        public string U_DistNumber { get => Get(nameof(U_DistNumber)); set => data.SetProperty(nameof(U_DistNumber), value); }
        public double U_DocQty { get => Number(nameof(U_DocQty)); set => data.SetProperty(nameof(U_DocQty), value); }
        public double U_CheckQty { get => Number(nameof(U_CheckQty)); set => data.SetProperty(nameof(U_CheckQty), value); }
        public string U_BPPackageNo { get => Get(nameof(U_BPPackageNo)); set => data.SetProperty(nameof(U_BPPackageNo), value); }

        /// <summary>
        /// Returns the instance itself, so user fields are checked and reached through Contains and
        /// Item below.
        /// </summary>
        public IUDFItems UDFItems => this;

        /// Whether the table has the user field (U_ prefix optional), as the ERP's field definitions (CUFD) list it.
        public bool Contains(string name) => conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"CUFD\" WHERE \"TableID\" = @p0 AND \"AliasID\" = @p1",
            WMSConnection.Args("@" + code, name.StartsWith("U_") ? name.Substring(2) : name)) > 0;

        public Field Item(string name) => data.UserFields.Item(name);

        public int Add()
        {
            // A fresh 32-digit hex GUID becomes the record key, so each call sets a new Code
            // before adding.
            data.SetProperty("Code", Guid.NewGuid().ToString("N"));
            return data.Add();
        }

        public bool GetByKey(string key)
        {
            // The lookup key is the record's Code field.
            var p = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            p.SetProperty("Code", key);
            try
            {
                data = Service.GetByParams(p);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Any COM error from the lookup is reported as false, and data keeps the record it
                // held before.
                return false;
            }
        }

        public int Update() => data.Update();

        /// <summary>
        /// Releases only the record currently held.
        /// </summary>
        public void Dispose() => data.Dispose();
    }
}
