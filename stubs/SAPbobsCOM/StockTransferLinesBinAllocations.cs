// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the from/to bin allocations of a stock transfer line.
namespace SAPbobsCOM
{
    public class StockTransferLinesBinAllocations : DocumentLinesBinAllocations
    {
    }
}
