// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: reads and updates batch master records (OBTN).
namespace SAPbobsCOM
{
    public class BatchNumberDetailsService
    {
        private readonly Company company;

        internal BatchNumberDetailsService(Company company)
        {
            this.company = company;
        }

        public dynamic GetDataInterface(object id) => new BatchNumberDetailParams();

        public BatchNumberDetail Get(BatchNumberDetailParams BatchNumberDetailParams)
        {
            var d = new BatchNumberDetail { Company = company };
            company.Service(() => Store.Load(d, BatchNumberDetailParams.DocEntry) ? 0 : -2028, "No matching records found");
            return d;
        }

        public void Update(BatchNumberDetail BatchNumberDetail) => company.Service(() => Store.Update(BatchNumberDetail));
    }
}
