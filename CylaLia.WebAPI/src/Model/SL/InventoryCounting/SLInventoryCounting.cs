using CylaLia.WMS.API.Requests;

namespace CylaLia.WebAPI.Model.SL.InventoryCounting
{
    /// An inventory counting (OINC) of the request's DocEntry with its lines (INC1: a line not counted yet is open for what is in its warehouse,
    /// shown as counted/in warehouse), their counted serial numbers (INC2) and batches (INC3); no lines when there is none.
    public class SLInventoryCounting
    {
        public BusinessItemRequest GetDataForInventoryCounting(BusinessItem.BusinessItem request) => SLDocument.Read(SLDocument.Connection(request), request,
            "SELECT \"DocEntry\", \"DocNum\", 1470000065 AS \"ObjType\", \"Remarks\" FROM \"OINC\" WHERE \"DocEntry\" = @p0",
            "SELECT \"LineNum\" AS \"WMSLineNum\", \"ItemCode\", \"ItemDesc\" AS \"ItemName\", \"WhsCode\", \"BinEntry\", \"CountQty\" AS \"Quantity\", "
                + "CASE WHEN \"Counted\" = 'Y' THEN 0 ELSE \"InWhsQty\" END AS \"OpenQuantity\", \"UomCode\" AS \"UoM\", \"InWhsQty\" FROM \"INC1\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"",
            "SELECT \"LineNum\", \"DistNumber\" AS \"SN\", \"LogInstanc\" AS \"WMSLineNum\" FROM \"INC2\" WHERE \"DocEntry\" = @p0",
            "SELECT \"LineNum\", \"DistNumber\", \"Quantity\" FROM \"INC3\" WHERE \"DocEntry\" = @p0",
            null,
            line => (line.GetValue<double>("Quantity"), line.GetValue<double>("InWhsQty")));
    }
}
