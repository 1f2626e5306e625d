// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the entry to the company's services.
namespace SAPbobsCOM
{
    public class CompanyService : System.IDisposable
    {
        private readonly Company company;

        internal CompanyService(Company company)
        {
            this.company = company;
        }

        public dynamic GetBusinessService(ServiceTypes serviceType)
        {
            switch (serviceType)
            {
                case ServiceTypes.InventoryCountingsService: return new InventoryCountingsService(company);
                case ServiceTypes.SerialNumberDetailsService: return new SerialNumberDetailsService(company);
                default: return new BatchNumberDetailsService(company);
            }
        }

        public GeneralService GetGeneralService(string sServiceCode) => new GeneralService(company, sServiceCode);

        /// <summary>Holds nothing beyond the company's connection, so there is nothing to free.</summary>
        public void Dispose()
        {
        }
    }
}
