using System.Collections.Generic;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Rest;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Documents a scan can be packed for in a warehouse.
    public class UnrelatedDocumentService
    {
        private readonly WMSConnection conn;

        public UnrelatedDocumentService(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// An SSCC: the open pick lists with a pack of that SSCC in the warehouse. An item: PickList — the open pick lists with sales order
        /// lines of it in the warehouse; WarehouseDocuments — the open sales orders with such lines on no pick list.
        public List<SimpleBusinessItem> UnrelatedDocuments(BusinessModel businessModel, string warehouseCode, DecodedValues decodedValues)
        {
            if (!string.IsNullOrEmpty(decodedValues.SSCC))
                return conn.ExecuteList(@"SELECT DISTINCT p.""AbsEntry"", p.""Name"" FROM ""OPKL"" p INNER JOIN ""@CT_WMS_OSUA"" a ON a.""U_TrnEntry"" = p.""AbsEntry""
                    INNER JOIN ""@CT_WMS_OSTU"" s ON s.""U_Code"" = a.""U_SUCode"" WHERE s.""U_SSCC"" = @p0 AND s.""U_WhsCode"" = @p1 AND a.""U_ActionType"" = 'NewSU'
                    AND a.""U_Status"" <> 'C' AND p.""Status"" <> 'C' ORDER BY p.""AbsEntry""", Args(decodedValues.SSCC, warehouseCode), out _);
            if (businessModel == BusinessModel.PickList)
                return conn.ExecuteList(@"SELECT DISTINCT p.""AbsEntry"", p.""Name"" FROM ""OPKL"" p INNER JOIN ""PKL1"" l ON l.""AbsEntry"" = p.""AbsEntry""
                    INNER JOIN ""RDR1"" r ON r.""DocEntry"" = l.""OrderEntry"" AND r.""LineNum"" = l.""OrderLine"" WHERE l.""BaseObject"" = 17 AND r.""ItemCode"" = @p0
                    AND r.""WhsCode"" = @p1 AND p.""Status"" <> 'C' ORDER BY p.""AbsEntry""", Args(decodedValues.ItemCode, warehouseCode), out _);
            return conn.ExecuteList(@"SELECT DISTINCT o.""DocEntry"", o.""DocNum"" FROM ""ORDR"" o INNER JOIN ""RDR1"" r ON r.""DocEntry"" = o.""DocEntry""
                WHERE r.""ItemCode"" = @p0 AND r.""WhsCode"" = @p1 AND o.""DocStatus"" = 'O' AND NOT EXISTS (SELECT 1 FROM ""PKL1"" l
                WHERE l.""BaseObject"" = 17 AND l.""OrderEntry"" = r.""DocEntry"" AND l.""OrderLine"" = r.""LineNum"") ORDER BY o.""DocEntry""",
                Args(decodedValues.ItemCode, warehouseCode), out _);
        }
    }
}
