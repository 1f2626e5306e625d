using System;
using System.Runtime.CompilerServices;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;

namespace CylaLia.ProcessForce.API.Core
{
    /// An add-on document kept through the ERP's general service (table @code, lines in its child tables).
    public abstract class UdoBean : IUDOBean, IUDFItems
    {
        private readonly WMSConnection conn;
        private readonly string code;
        private GeneralData data;

        protected UdoBean(WMSConnection conn, string code)
        {
            this.conn = conn;
            this.code = code;
            data = (GeneralData)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
        }

        private GeneralService Service => conn.Company.GetCompanyService().GetGeneralService(code);

        public int DocEntry => Convert.ToInt32(data.GetProperty("DocEntry") ?? 0);
        public IUDFItems UDFItems => this;

        public bool GetByKey(object docEntry)
        {
            var key = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            key.SetProperty("DocEntry", Convert.ToInt32(docEntry));
            try
            {
                data = Service.GetByParams(key);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            Loaded();
            return true;
        }

        public int Update() => data.Update();

        /// Adds the document as a new record; its DocEntry.
        internal int Add() => Convert.ToInt32(Service.Add(data).GetProperty("DocEntry"));

        protected double Number([CallerMemberName] string name = null) => Convert.ToDouble(data.GetProperty(name) ?? 0d);

        /// Forgets what was read of the previous document's lines.
        protected abstract void Loaded();

        internal GeneralDataCollection Lines(string childCode) => data.Child(childCode);

        protected string Get([CallerMemberName] string name = null) => Convert.ToString(data.GetProperty(name));

        protected void Set(object value, [CallerMemberName] string name = null) => data.SetProperty(name, value);

        /// Whether the table has the user field (U_ prefix optional), as the ERP's field definitions (CUFD) list it.
        public bool Contains(string name) => HasField(code, name);

        internal bool HasField(string table, string name) => conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"CUFD\" WHERE \"TableID\" = @p0 AND \"AliasID\" = @p1",
            WMSConnection.Args("@" + table, name.StartsWith("U_") ? name.Substring(2) : name)) > 0;

        public Field Item(string name) => data.UserFields.Item(name);
    }
}
