// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the service of a user-defined object (table @CODE).
namespace SAPbobsCOM
{
    /// <summary>
    /// Unlike the DI API's GeneralService, this one has no Delete, Close or Cancel; it only gives
    /// data interfaces, lookups by key, Add and Update.
    /// </summary>
    public class GeneralService
    {
        private readonly Company company;
        private readonly string code;

        internal GeneralService(Company company, string code)
        {
            this.company = company;
            this.code = code;
        }

        public dynamic GetDataInterface(GeneralServiceDataInterfaces id)
        {
            if (id == GeneralServiceDataInterfaces.gsGeneralDataParams)
                return new GeneralDataParams();
            return new GeneralData { Company = company, Table = "@" + code };
        }

        public GeneralData GetByParams(GeneralDataParams GeneralDataParams)
        {
            var d = new GeneralData { Company = company, Table = "@" + code, KeyName = GeneralDataParams.Key.Key };
            company.Service(() => Store.Load(d, GeneralDataParams.Key.Value) ? 0 : -2028, "No matching records found");
            return d;
        }

        public GeneralDataParams Add(GeneralData GeneralData)
        {
            company.Service(() => Store.Add(GeneralData));
            var p = new GeneralDataParams();
            p.SetProperty(GeneralData.KeyColumn, GeneralData.GetProperty(GeneralData.KeyColumn));
            return p;
        }

        public void Update(GeneralData GeneralData) => company.Service(() => Store.Update(GeneralData));
    }
}
