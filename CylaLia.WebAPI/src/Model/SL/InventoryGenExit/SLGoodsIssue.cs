using CylaLia.WMS.API.Requests;

namespace CylaLia.WebAPI.Model.SL.InventoryGenExit
{
    /// A goods issue (OIGE) of the request's DocEntry with its lines (IGE1: what is still open of each, shown as open/quantity), their serial
    /// numbers, batches and bins; no lines when there is none.
    public class SLGoodsIssue
    {
        public BusinessItemRequest GetDataForGoodsIssue(BusinessItem.BusinessItem request) => SLDocument.Read(SLDocument.Connection(request), request,
            "SELECT \"DocEntry\", \"DocNum\", \"ObjType\", \"Comments\" AS \"Remarks\" FROM \"OIGE\" WHERE \"DocEntry\" = @p0",
            "SELECT \"LineNum\" AS \"WMSLineNum\", \"ItemCode\", \"Dscription\" AS \"ItemName\", \"WhsCode\", \"Quantity\", \"OpenQty\" AS \"OpenQuantity\", "
                + "\"unitMsr\" AS \"UoM\" FROM \"IGE1\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"",
            "SELECT \"LineNum\", \"IntrSerial\" AS \"SN\", \"LogInstanc\" AS \"WMSLineNum\" FROM \"SRI1\" WHERE \"BaseType\" = 60 AND \"DocEntry\" = @p0",
            "SELECT \"LineNum\", \"BatchNum\" AS \"DistNumber\", \"Quantity\" FROM \"IBT1\" WHERE \"BaseType\" = 60 AND \"DocEntry\" = @p0",
            "SELECT \"LineNum\", \"BinAbs\" AS \"BinAbsEntry\", \"Quantity\" FROM \"OBTL\" WHERE \"BaseType\" = 60 AND \"DocEntry\" = @p0",
            line => (line.GetValue<double>("OpenQuantity"), line.GetValue<double>("Quantity")));
    }
}
