// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: reads and updates serial number master records (OSRN).
namespace SAPbobsCOM
{
    public class SerialNumberDetailsService
    {
        private readonly Company company;

        internal SerialNumberDetailsService(Company company)
        {
            this.company = company;
        }

        public dynamic GetDataInterface(object id) => new SerialNumberDetailParams();

        public SerialNumberDetail Get(SerialNumberDetailParams SerialNumberDetailParams)
        {
            var d = new SerialNumberDetail { Company = company };
            company.Service(() => Store.Load(d, SerialNumberDetailParams.DocEntry) ? 0 : -2028, "No matching records found");
            return d;
        }

        public void Update(SerialNumberDetail SerialNumberDetail) => company.Service(() => Store.Update(SerialNumberDetail));
    }
}
