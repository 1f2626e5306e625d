// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the lines of a document (table ***1).
namespace SAPbobsCOM
{
    public class Document_Lines : Lines
    {
        public int DocEntry { get => G<int>(); set => S(value); }
        public int LineNum { get => G<int>(); set => S(value); }
        public string ItemCode { get => G<string>(); set => S(value); }
        public string ItemDescription { get => G<string>("Dscription"); set => S(value, "Dscription"); }
        public string ItemDetails { get => G<string>("Text"); set => S(value, "Text"); }
        public double Quantity { get => G<double>(); set => S(value); }
        public double InventoryQuantity { get => G<double>("InvQty"); set => S(value, "InvQty"); }
        public double RemainingOpenQuantity { get => G<double>("OpenQty"); set => S(value, "OpenQty"); }
        public double RemainingOpenInventoryQuantity { get => G<double>("OpenInvQty"); set => S(value, "OpenInvQty"); }
        public string WarehouseCode { get => G<string>("WhsCode"); set => S(value, "WhsCode"); }
        public string FromWarehouseCode { get => G<string>("FromWhsCod"); set => S(value, "FromWhsCod"); }
        public double UnitsOfMeasurment { get => G<double>("NumPerMsr"); set => S(value, "NumPerMsr"); }
        public int UoMEntry { get => G<int>("UomEntry"); set => S(value, "UomEntry"); }
        public string UoMCode { get => G<string>("UomCode"); set => S(value, "UomCode"); }
        public BoYesNoEnum UseBaseUnits { get => G<BoYesNoEnum>("UseBaseUn"); set => S(value, "UseBaseUn"); }
        public double UnitPrice { get => G<double>("PriceBefDi"); set => S(value, "PriceBefDi"); }
        public double Price { get => G<double>(); set => S(value); }
        public double LineTotal { get => G<double>(); set => S(value); }
        public double StockInmPrice => G<double>("StockPrice");
        public int GrossBase => G<int>();
        public double GrossBuyPrice => G<double>("GrossBuyPr");
        public double PriceAfterVAT { get => G<double>("PriceAfVAT"); set => S(value, "PriceAfVAT"); }
        public string Currency { get => G<string>(); set => S(value); }
        public int BaseType { get => G<int>(); set => S(value); }
        public int BaseEntry { get => G<int>(); set => S(value); }
        public int BaseLine { get => G<int>(); set => S(value); }
        public BoStatus LineStatus { get => G<BoStatus>(); set => S(value); }
        public int SalesPersonCode { get => G<int>("SlpCode"); set => S(value, "SlpCode"); }
        public double PackageQuantity { get => G<double>("PackQty"); set => S(value, "PackQty"); }
        public BoItemTreeTypes TreeType { get => G<BoItemTreeTypes>(); set => S(value); }
        public string ProjectCode { get => G<string>("Project"); set => S(value, "Project"); }
        public string CostingCode { get => G<string>("OcrCode"); set => S(value, "OcrCode"); }
        public string CostingCode2 { get => G<string>("OcrCode2"); set => S(value, "OcrCode2"); }
        public string CostingCode3 { get => G<string>("OcrCode3"); set => S(value, "OcrCode3"); }
        public string CostingCode4 { get => G<string>("OcrCode4"); set => S(value, "OcrCode4"); }
        public string CostingCode5 { get => G<string>("OcrCode5"); set => S(value, "OcrCode5"); }
        public string COGSCostingCode { get => G<string>("CogsOcrCod"); set => S(value, "CogsOcrCod"); }
        public string COGSCostingCode2 { get => G<string>("CogsOcrCo2"); set => S(value, "CogsOcrCo2"); }
        public string COGSCostingCode3 { get => G<string>("CogsOcrCo3"); set => S(value, "CogsOcrCo3"); }
        public string COGSCostingCode4 { get => G<string>("CogsOcrCo4"); set => S(value, "CogsOcrCo4"); }
        public string COGSCostingCode5 { get => G<string>("CogsOcrCo5"); set => S(value, "CogsOcrCo5"); }
        public string AccountCode { get => G<string>("AcctCode"); set => S(value, "AcctCode"); }
        public string FreeText { get => G<string>(); set => S(value); }
        public string ShipToCode { get => G<string>(); set => S(value); }
        public double Height1 { get => G<double>(); set => S(value); }
        public double Width1 { get => G<double>(); set => S(value); }
        public double Weight1 { get => G<double>(); set => S(value); }
        public double Lengh1 { get => G<double>("Length1"); set => S(value, "Length1"); }
        public double Factor1 { get => G<double>(); set => S(value); }
        public double Factor2 { get => G<double>(); set => S(value); }
        public double Factor3 { get => G<double>(); set => S(value); }
        public double Factor4 { get => G<double>(); set => S(value); }
        public double LastBuyInmPrice => G<double>("LstBINMPr");
        public double LastBuyDistributeSum => G<double>("LstByDsSum");
        public double LastBuyDistributeSumFc => G<double>("LstByDsFC");
        public double LastBuyDistributeSumSc => G<double>("LstByDsSC");
        public BatchNumbers BatchNumbers => Kid<BatchNumbers>();
        public SerialNumbers SerialNumbers => Kid<SerialNumbers>();
        public DocumentLinesBinAllocations BinAllocations => Kid<DocumentLinesBinAllocations>();
        public Document_LinesAdditionalExpenses Expenses => Kid<Document_LinesAdditionalExpenses>();
    }
}
