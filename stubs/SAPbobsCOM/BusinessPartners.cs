// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a business partner master record (OCRD).
namespace SAPbobsCOM
{
    public class BusinessPartners : BusinessObject
    {
        public string CardCode { get => G<string>(); set => S(value); }
        public string CardName { get => G<string>(); set => S(value); }
        public string CardType { get => G<string>(); set => S(value); }

        public bool GetByKey(string CardCode) => Load(CardCode);
    }
}
