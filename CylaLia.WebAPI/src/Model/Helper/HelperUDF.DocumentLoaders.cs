/*
 * Finds the database row that holds the user-defined field values for a warehouse business item,
 * then passes its location to the shared LoadDataUDF routine. Each loader reads keys from the
 * item's header, its top-level values or a matching child line. It builds a SQL fragment that
 * begins with FROM and filters down to one row, and hands that fragment and a table name to
 * LoadDataUDF. Line-level loaders first look for the child line whose WMSLineNum equals the one on
 * the udf set, and do nothing if no line matches. String keys go through Parameters.ParseParameter
 * before they enter the fragment.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using Parameters = CylaLia.Core2.DI.Database.ParamBuilder;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System.Linq;
using System.Net.Http;


namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
        /// <summary>
        /// Loads serial-number UDFs. The header's AbsEntry is turned into a serial number by
        /// conn.SerialNumber, and that serial number plus the header ItemCode select one OSRN row.
        /// </summary>
        static void LoadDataUDFSerialInfo(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            int Id = value.Header["AbsEntry"];
            string SerialNumber = conn.SerialNumber(Id);
            // Both string keys are passed through ParseParameter rather than placed in the SQL
            // directly, so the fragment carries whatever ParseParameter produces for them.
            string ItemCodeParameter = Parameters.ParseParameter(value.Header.GetValue<string>("ItemCode"));
            string SerialNumberParameter = Parameters.ParseParameter(SerialNumber);
            var where = string.Format(" FROM \"OSRN\" WHERE \"ItemCode\" = {0} AND \"DistNumber\" = {1} ", ItemCodeParameter, SerialNumberParameter);
            LoadDataUDF(conn, value, udf, where, "OSRN");
        }


        /// <summary>
        /// Same pattern as the serial loader, but for batches: conn.BatchDistNumber resolves the
        /// AbsEntry, and the row is looked up in OBTN by ItemCode and DistNumber.
        /// </summary>
        static void LoadDataUDFOBTNInfo(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            int Id = value.Header["AbsEntry"];
            string BatchNumber = conn.BatchDistNumber(Id);
            string ItemCodeParameter = Parameters.ParseParameter(value.Header.GetValue<string>("ItemCode"));
            string BatchNumberParameter = Parameters.ParseParameter(BatchNumber);
            var where = string.Format(" FROM \"OBTN\" WHERE \"ItemCode\" = {0} AND \"DistNumber\" = {1} ", ItemCodeParameter, BatchNumberParameter);
            LoadDataUDF(conn, value, udf, where, "OBTN");
        }


        static void LoadDataUDFPFPickReceiptLine(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            // Childs[0] must exist, or the indexer throws before any lookup. The udf set carries
            // the WMSLineNum of the line it belongs to, and that number ties it to its child line.
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                // Unlike the pick order line loader, DocEntry comes from the child line rather
                // than from the item itself.
                int DocEntry = childLine.GetValue<int>("DocEntry");
                int LineID = childLine.GetValue<int>("LineNum");
                // With DocEntry 15 and LineNum 2 the fragment reads: FROM "@CT_PF_PRE1" WHERE
                // "DocEntry" = 15 AND "U_LineNum" = 2.
                var where = string.Format($@" FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = {DocEntry} AND ""U_LineNum"" = {LineID} ");
                LoadDataUDF(conn, value, udf, where, "@CT_PF_PRE1");
            }
        }

        /// <summary>
        /// Header-level loaders need no child line, so they run even when the item has no lines.
        /// </summary>
        static void LoadDataUDFPFPickReceipt(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            int DocEntry = value.GetValue<int>("DocEntry");
            var where = string.Format($@" FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" = {DocEntry}");
            LoadDataUDF(conn, value, udf, where, "@CT_PF_OPRE");
        }

        static void LoadDataUDFPFPickOrder(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            int DocEntry = value.GetValue<int>("DocEntry");
            var where = string.Format($@" FROM ""@CT_PF_OPOR"" WHERE ""DocEntry"" = {DocEntry}");
            LoadDataUDF(conn, value, udf, where, "@CT_PF_OPOR");
        }

        static void LoadDataUDFPFPickOrderLine(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                // Here DocEntry comes from the item while the line number comes from the child,
                // and the child's LineNum is matched against the LineId column.
                int DocEntry = value.GetValue<int>("DocEntry");
                int LineID = childLine.GetValue<int>("LineNum");
                var where = string.Format($@" FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = {DocEntry} AND ""LineId"" = {LineID}");
                LoadDataUDF(conn, value, udf, where, "@CT_PF_POR1");
            }
        }
        static void LoadDataUDFDraftLine(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                // Draft loaders key on DraftDocEntry from the header, not on DocEntry, so this
                // header value must be set before they are called.
                int DocEntry = value.Header.GetValue<int>("DraftDocEntry");
                // DocLineNum, not LineNum, gives the draft line position.
                int LineNum = childLine.GetValue<int>("DocLineNum");
                var where = string.Format($@" FROM ""DRF1"" WHERE ""DocEntry"" = {DocEntry} AND ""LineNum"" = {LineNum} ");
                LoadDataUDF(conn, value, udf, where, "DRF1");
            }
        }

        static void LoadDataUDFDraft(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {

            int DocEntry = value.Header.GetValue<int>("DraftDocEntry");
            var where = string.Format($@" FROM ""ODRF"" WHERE ""DocEntry"" = {DocEntry}");
            LoadDataUDF(conn, value, udf, where, "ODRF");
        }

        static void LoadDataUDFDraftBatchSerial(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            int DocEntry = value.Header.GetValue<int>("DraftDocEntry");
            string ItemCode = value.Header.GetValue<string>("ItemCode");
            string ItemCodeParameter = Parameters.ParseParameter(ItemCode);
            // DRF16 rows for this draft and item are joined to ODBN through ObjAbs. The table name
            // passed on is ODBN even though the FROM clause starts at DRF16.
            var where = $" FROM \"DRF16\" T0 INNER JOIN \"ODBN\" T1 ON T0.\"ObjAbs\" = T1.\"AbsEntry\" WHERE T0.\"AbsEntry\" = {DocEntry} AND T0.\"ItemCode\" = {ItemCodeParameter}";
            LoadDataUDF(conn, value, udf, where, "ODBN");
        }

        static void LoadDataUDFGRPOPurchaseOrders(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                // The base-document keys point from the received line back to the source line. The
                // same child fields are read against POR1 here, PCH1 and PDN1 in the next two
                // loaders, so the table name alone decides which source is read.
                int DocEntry = childLine.GetValue<int>("BaseDocEntry");
                int LineNum = childLine.GetValue<int>("BaseDocLineNum");

                string DocEntryParameter = Parameters.ParseParameter(DocEntry);
                string LineNumParameter = Parameters.ParseParameter(LineNum);
                var where = $@" FROM ""POR1"" WHERE ""DocEntry"" = {DocEntryParameter} AND ""LineNum"" = {LineNumParameter}";

                LoadDataUDF(conn, value, udf, where, "POR1");
            }
        }
        static void LoadDataUDFGRPOPurchaseInvoices(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                int DocEntry = childLine.GetValue<int>("BaseDocEntry");
                int LineNum = childLine.GetValue<int>("BaseDocLineNum");

                string DocEntryParameter = Parameters.ParseParameter(DocEntry);
                string LineNumParameter = Parameters.ParseParameter(LineNum);
                var where = $@" FROM ""PCH1"" WHERE ""DocEntry"" = {DocEntryParameter} AND ""LineNum"" = {LineNumParameter}";

                LoadDataUDF(conn, value, udf, where, "PCH1");
            }
        }

        /// <summary>
        /// Despite the ReturnPO name, the fragment reads from PDN1 using the line's base-document
        /// keys.
        /// </summary>
        static void LoadDataUDFReturnPO(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            var childLine = value.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == udf["WMSLineNum"]);
            if (childLine != null)
            {
                int DocEntry = childLine.GetValue<int>("BaseDocEntry");
                int LineNum = childLine.GetValue<int>("BaseDocLineNum");

                string DocEntryParameter = Parameters.ParseParameter(DocEntry);
                string LineNumParameter = Parameters.ParseParameter(LineNum);
                var where = $@" FROM ""PDN1"" WHERE ""DocEntry"" = {DocEntryParameter} AND ""LineNum"" = {LineNumParameter}";

                LoadDataUDF(conn, value, udf, where, "PDN1");
            }
        }
    }
}
