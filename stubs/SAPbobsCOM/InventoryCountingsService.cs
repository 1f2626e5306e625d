// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the inventory counting service (OINC with INC1 lines).
namespace SAPbobsCOM
{
    public class InventoryCountingsService
    {
        private readonly Company company;

        internal InventoryCountingsService(Company company)
        {
            this.company = company;
        }

        public dynamic GetDataInterface(InventoryCountingsServiceDataInterfaces id)
        {
            if (id == InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams)
                return new InventoryCountingParams();
            return new InventoryCounting { Company = company };
        }

        public InventoryCounting Get(InventoryCountingParams InventoryCountingParams)
        {
            var ic = new InventoryCounting { Company = company };
            company.Service(() => Store.Load(ic, InventoryCountingParams.DocumentEntry) ? 0 : -2028, "No matching records found");
            return ic;
        }

        public InventoryCountingParams Add(InventoryCounting InventoryCounting)
        {
            company.Service(() => Store.Add(InventoryCounting));
            return new InventoryCountingParams { DocumentEntry = InventoryCounting.DocumentEntry };
        }

        public void Update(InventoryCounting InventoryCounting) => company.Service(() => Store.Update(InventoryCounting));

        public void Close(InventoryCountingParams InventoryCountingParams)
        {
            var ic = Get(InventoryCountingParams);
            company.Service(() => Store.Close(ic));
        }
    }
}
