/*
 * Fills user-defined field collections for warehouse business items by reading matching rows from
 * database tables. LoadDataUDF with an enum hands off to a loader for each kind of item. Each
 * loader builds a FROM/WHERE fragment from values in the item's header or child lines. It passes
 * that fragment and the table name to the query-based LoadDataUDF overload, together with the
 * connection, the item and the target properties. Loaders that find no key to filter on return
 * without touching the properties, and some text values go through EscapeSqlLiteral before being
 * placed inside quoted literals.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
        public const string ExceptionUDF = "UDF_Filled";
        private static HelperUDF _manager { get; set; }

        /// <summary>
        /// Created on the first read and then reused for every later read of this property.
        /// </summary>
        public static HelperUDF Manager
        {
            get
            {
                if (_manager == null)
                    _manager = new HelperUDF();
                return _manager;
            }
        }

        /// <summary>
        /// Unlike Manager, each read returns a new HelperUDFStorageUnit.
        /// </summary>
        public static HelperUDFStorageUnit HelperUDFStorageUnit
        {
            get
            {
                return new HelperUDFStorageUnit();
            }
        }

        /// <summary>
        /// Picks the loader from typeHelperUDFEnum; kinds with no case fall to default and leave
        /// udf unchanged.
        /// </summary>
        public static void LoadDataUDF(Connection.WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf, TypeHelperUDFEnum typeHelperUDFEnum)
        {
            switch (typeHelperUDFEnum)
            {
                case TypeHelperUDFEnum.InventoryTransfer:
                    LoadDataUDFInventorTransferRequest(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.StorageUnitInfo:
                    LoadDataUDFStorageUnitInfo(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.BatchInfo:
                    // Batch info has three sources: when the udf's table entry is OSRN in any
                    // case, the serial loader runs; otherwise the batch loader runs when conn
                    // reports PF installed, and the OBTN loader runs when it does not.
                    if (udf.GetValue<string>("table").Equals("OSRN", StringComparison.InvariantCultureIgnoreCase))
                        LoadDataUDFSerialInfo(conn, value, udf);
                    else
                        if (conn.IsPFInstalled)
                        LoadDataUDFBatchInfo(conn, value, udf);
                    else
                        LoadDataUDFOBTNInfo(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.PFPickReceiptLine:
                    LoadDataUDFPFPickReceiptLine(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.PFPickReceipt:
                    LoadDataUDFPFPickReceipt(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.PFPickOrderLine:
                    LoadDataUDFPFPickOrderLine(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.PFPickOrder:
                    LoadDataUDFPFPickOrder(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.DraftLine:
                    LoadDataUDFDraftLine(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.Draft:
                    LoadDataUDFDraft(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.DraftBatchSerial:
                    LoadDataUDFDraftBatchSerial(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.GRPOPurchaseOrders:
                    LoadDataUDFGRPOPurchaseOrders(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.GRPOPurchaseInvoices:
                    LoadDataUDFGRPOPurchaseInvoices(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.ReturnPO:
                    LoadDataUDFReturnPO(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.Return:
                    LoadDataUDFReturn(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.DeliverySalesOrders:
                    LoadDataUDFDeliverySalesOrders(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.DeliveryInvoices:
                    LoadDataUDFDeliveryInvoices(conn, value, udf);
                    break;

                case TypeHelperUDFEnum.StockCountingHeaderNew:
                    LoadDataUDFStockCountingHeaderNew(conn, value, udf);
                    break;
                case TypeHelperUDFEnum.StockCountingLineNew:
                    LoadDataUDFStockCountingLineNew(conn, value, udf);
                    break;
                case TypeHelperUDFEnum.PickAndPackDoc:
                    LoadDataUDFPickAndPackDoc(conn, value, udf);
                    break;
                default:
                    break;
            }
        }

        private static void LoadDataUDFPickAndPackDoc(Connection.WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            // PickAbsEntry is cast to int, so it goes into the filter as a number with no quotes.
            var pickAbsEntry = (int)value.Header["PickAbsEntry"];
            string query = $@" FROM ""OPKL"" WHERE ""AbsEntry"" = {pickAbsEntry}";
            LoadDataUDF(conn, value, udf, query, "OPKL");
        }

        private static void LoadDataUDFInventorTransferRequest(Connection.WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            // Finds the first line of the first child collection whose ItemCode matches the header
            // ItemCode, ignoring case.
            var subBusinessItemContainer = value.Childs[0].Properties.FirstOrDefault(prp => (prp.Properties["ItemCode"] as string).Equals(value.Header["ItemCode"] as string, StringComparison.InvariantCultureIgnoreCase));
            // A BaseDocEntry or BaseDocLineNum of -1 means the line has no base request line to
            // read, so both must be set for the query to run; otherwise udf is left as it is.
            if (subBusinessItemContainer != null && (int)subBusinessItemContainer.Properties["BaseDocEntry"] != -1 && (int)subBusinessItemContainer.Properties["BaseDocLineNum"] != -1)
            {
                string query = $@" FROM ""WTQ1"" WHERE ""DocEntry"" = '{subBusinessItemContainer.Properties["BaseDocEntry"]}' AND ""LineNum"" = '{subBusinessItemContainer.Properties["BaseDocLineNum"]}' ";
                LoadDataUDF(conn, value, udf, query, "WTQ1");
            }
        }

        private static void LoadDataUDFStorageUnitInfo(Connection.WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            // Without a Code header property there is no key for the storage unit row, so nothing
            // is loaded.
            if (!value.Header.Any(prp => prp.Name.Equals("Code", StringComparison.InvariantCultureIgnoreCase)))
                return;
            string query = $@" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = '{EscapeSqlLiteral((object)value.Header["Code"])}' ";
            LoadDataUDF(conn, value, udf, query, "@CT_WMS_OSTU");
        }

        private static void LoadDataUDFBatchInfo(Connection.WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var absEntry = (int)value.Header["AbsEntry"];
            // The batch row is matched by item code plus distribution number, and the distribution
            // number is looked up from the header's AbsEntry.
            var DistNumber = conn.BatchDistNumber(absEntry);
            string query = $@" FROM ""@CT_PF_OABT"" WHERE ""U_ItemCode"" = '{EscapeSqlLiteral((object)value.Header["ItemCode"])}' AND ""U_DistNumber"" = '{EscapeSqlLiteral(DistNumber)}' ";
            // These two status fields are kept out of the query set so the load cannot overwrite
            // their current values in udf.
            var keptStatusFields = new List<string>() { "BnQCStatus", "BnStatus" };
            var querySet = new BusinessItem.BusinessItem();
            // Copies every other udf entry into a fresh item's header, keeping only the first
            // entry for each name; for example, udf holding U_Color, BnStatus, U_Color yields a
            // query header with a single U_Color.
            udf.Where(k => !keptStatusFields.Contains(k.Name)).ToList().ForEach(z =>
            {
                if (!querySet.Header.Any(pr => pr.Name.Equals(z.Name)))
                    querySet[z.Name] = z.Value;
            });
            LoadDataUDF(conn, value, querySet.Header, query, "@CT_PF_OABT");
            // Writes the loaded values back into udf by name; the excluded status fields are not
            // in the set, so they keep what they had.
            querySet.Header.ForEach(z => udf[z.Name] = z.Value);
        }

        private static string EscapeSqlLiteral(object literal)
        {
            // Doubles each single quote so the value stays one literal, so O'Brien becomes
            // O''Brien; a null input returns null.
            return literal?.ToString().Replace("'", "''");
        }
    }
}
