/*
 * Builds the pick-and-pack screen data for one pick list and clears the area fields of a posted
 * item. PickListDetailsForCustomer rejects a zero number and reads the base object type of the
 * pick list's lines. That type chooses one of four SQL queries, one each for sales orders,
 * invoices, inventory transfer requests and production orders. Each returned row goes to
 * LineBuilder.AddLine, which shares one line container and one bin cache across all rows. The
 * lines are then sorted and numbered, the header is filled from the first line, and storage units
 * and item sorting are applied before the posted item is sent back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.PickAndPack;

namespace CylaLia.WebAPI.Controllers
{
    using System.Web.Http;

    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        #region Picklist

        /// <summary>
        /// Fills the posted business item with the open lines of pick list pickListNum and returns
        /// it as the response body. Validation fails in two ways: a zero number returns a 500
        /// response with plain text, while an empty result throws an exception out of the method.
        /// </summary>
        [HttpPut]
        [Route("api/pickandpack/picklists/details/{pickListNum}")]
        public HttpResponseMessage PickListDetailsForCustomer(BusinessItem value,
            int pickListNum)
        {
            // The status starts as OK. Only the zero check below changes it, because later
            // failures throw instead of setting it.
            var response = new HttpResponseMessage()
            {
                StatusCode = HttpStatusCode.OK
            };

            var conn = Connection;
            // Read from the incoming item before its children are cleared, then handed to every
            // LineBuilder call.
            var transactionWMS = BusinessItemTools.GetTransactionWMS(value);

            var sqlQuery = "";
            var IsPFInstalled = conn.IsPFInstalled;

            // Only zero is tested here. The method returns before any database call.
            if (pickListNum == 0)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent("Pick List Number must be greater than 0.");
                return response;
            }
            // The posted item is reused as the answer, so children, license plates and user fields
            // from the request are dropped before the rows are built into it.
            value.Childs.Clear();
            value.LicensePlates.Clear();
            value.UserFields.Clear();

            // The base object type of the pick list's lines picks the query below. The number is
            // an int, so only digits go into the SQL text.
            int baseDocumentType = conn.ExecuteScalar<int>($@"SELECT DISTINCT T0.""BaseObject"" FROM ""PKL1"" T0 WHERE T0.""AbsEntry"" = {pickListNum}");
            BoObjectTypes bot = (BoObjectTypes)baseDocumentType;
            string PFColumns = string.Empty;
            // Adds a Revision column to the select list of whichever query runs. Production orders
            // select an empty string in its place, so the column has the same name for all four
            // base types, while the other three read it from the document line T3.
            if (IsPFInstalled)
            {
                PFColumns = @",T3.""U_Revision"" as ""Revision""";
                if (bot == BoObjectTypes.oProductionOrders)
                    PFColumns = @",'' as ""Revision""";
            }
            // AbsEntry then PickEntry fixes the row order that LineBuilder sees, and through it
            // the tie order of the stable sort further down.
            var orderBy = @" T0.""AbsEntry"", T1.""PickEntry""";
            switch (bot)
            {
                // Sales orders join ORDR and RDR1. Batch- or serial-managed items pass here when
                // IssuePriBy is 0 or MngMethod is 'R', whereas the other three cases require
                // IssuePriBy = 0.
                case BoObjectTypes.oOrders:


                    // Each row is one pick line (PKL1) with its document header T2, document line
                    // T3 and item T4. pk2 yields one row per distinct bin of the pick line, so a
                    // line allocated in two bins comes back twice, and a line with no PKL2 row
                    // gets a null PKL2BinAbs. Ordered adds released and picked quantity, for
                    // example 3 + 2 = 5. IsCTCatchWeight is 'Y' only for batch items, and a
                    // non-batch catch-weight item gives NULL. Closed pick lists and lines are left
                    // out, and so are items with the serialization flag set.
                    sqlQuery = $@"SELECT DISTINCT 
T0.""AbsEntry"" AS ""PickAbsEntry"", 
T0.""PickDate"", T0.""OwnerCode"", 
T0.""Name"", 
T0.""Status"", 
T3.""ItemCode"",
T4.""ItemName"",
T3.""UseBaseUn"",
T3.""NumPerMsr"",  
T3.""unitMsr"", 
T1.""PickQtty"" AS ""Quantity"", 
T1.""RelQtty"" AS ""OpenQuantity"",  
T1.""OrderEntry"" AS ""BaseDocEntry"", 
T1.""OrderLine"" AS ""BaseDocLineNum"", 
T1.""BaseObject"" AS ""BaseDocumentType"", 
T3.""WhsCode"",
pk2.""BinAbs"" AS ""PKL2BinAbs"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""UoM"",
T1.""PickEntry"" AS ""PickLineNum"", 
T2.""CardCode"",
T1.""RelQtty"" +  T1.""PickQtty"" AS ""Ordered"",
T3.""OpenInvQty"" AS ""OrderedBaseDoc"",
T4.""MngMethod"",
T4.""IssuePriBy"",
T4.""InvntItem"",
CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'BN' WHEN T4.""ManSerNum"" = 'Y' THEN 'SN' ELSE 'None' END AS ""MngTypeWms"",
CASE WHEN T4.""U_CTCatchWeight"" = 'Y' THEN (CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'Y' END ) ELSE 'N' END  as ""IsCTCatchWeight"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""IUoMCode""
{PFColumns}
FROM ""OPKL"" T0 
    INNER JOIN ""PKL1"" T1 ON T0.""AbsEntry"" = T1.""AbsEntry"" 
    LEFT JOIN ( SELECT p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"" FROM ""PKL2"" p2 GROUP BY p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"") pk2 ON pk2.""AbsEntry"" = T1.""AbsEntry"" AND  pk2.""PickEntry"" = T1.""PickEntry""
    INNER JOIN ""ORDR"" T2 ON T2.""DocEntry"" = T1.""OrderEntry"" AND T2.""ObjType"" = T1.""BaseObject""
    INNER JOIN ""RDR1"" T3 ON T3.""DocEntry"" = T1.""OrderEntry"" AND T3.""LineNum"" = T1.""OrderLine""
    INNER JOIN ""OITM"" T4 ON T4.""ItemCode"" = T3.""ItemCode""
    LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T4.""IUoMEntry""
WHERE 
    T0.""AbsEntry"" = {pickListNum}
    AND (((T4.""ManBtchNum"" = 'Y' OR T4.""ManSerNum"" = 'Y') AND (T4.""IssuePriBy"" = 0 OR T4.""MngMethod""='R') ) OR  (T4.""ManBtchNum"" = 'N' AND T4.""ManSerNum"" = 'N')) 
    AND T0.""Status"" <> 'C' 
	AND T1.""PickStatus"" <> 'C' 
    AND T1.""BaseObject"" in ('13','17','1250000001','202') 
    AND COALESCE(T4.""U_CTSRSerialization"", 'N') = 'N'
    ORDER BY  {orderBy} ";
                    break;
                // Invoices join OINV and INV1, with the same columns and filters as the
                // sales-order query except the stricter batch/serial condition.
                case BoObjectTypes.oInvoices:
                    sqlQuery = $@"SELECT DISTINCT 
T0.""AbsEntry"" AS ""PickAbsEntry"", 
T0.""PickDate"", T0.""OwnerCode"", 
T0.""Name"", 
T0.""Status"", 
T3.""ItemCode"",
T4.""ItemName"",
T3.""UseBaseUn"",
T3.""NumPerMsr"",  
T3.""unitMsr"", 
T1.""PickQtty"" AS ""Quantity"", 
T1.""RelQtty"" AS ""OpenQuantity"",  
T1.""OrderEntry"" AS ""BaseDocEntry"", 
T1.""OrderLine"" AS ""BaseDocLineNum"", 
T1.""BaseObject"" AS ""BaseDocumentType"", 
T3.""WhsCode"",
pk2.""BinAbs"" AS ""PKL2BinAbs"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""UoM"",
T1.""PickEntry"" AS ""PickLineNum"", 
T2.""CardCode"",
T1.""RelQtty"" +  T1.""PickQtty"" AS ""Ordered"",
T3.""OpenInvQty"" AS ""OrderedBaseDoc"",
T4.""MngMethod"",
T4.""IssuePriBy"",
T4.""InvntItem"",
CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'BN' WHEN T4.""ManSerNum"" = 'Y' THEN 'SN' ELSE 'None' END AS ""MngTypeWms"",
CASE WHEN T4.""U_CTCatchWeight"" = 'Y' THEN (CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'Y' END ) ELSE 'N' END  as ""IsCTCatchWeight"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""IUoMCode""
{PFColumns}
FROM ""OPKL"" T0 
    INNER JOIN ""PKL1"" T1 ON T0.""AbsEntry"" = T1.""AbsEntry"" 
    LEFT JOIN ( SELECT p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"" FROM ""PKL2"" p2 GROUP BY p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"") pk2 ON pk2.""AbsEntry"" = T1.""AbsEntry"" AND  pk2.""PickEntry"" = T1.""PickEntry""
	INNER JOIN ""OINV"" T2 ON T2.""DocEntry"" =  T1.""OrderEntry"" AND T2.""ObjType"" = T1.""BaseObject""
    INNER JOIN ""INV1"" T3 ON T3.""DocEntry"" = T1.""OrderEntry"" AND T3.""LineNum"" = T1.""OrderLine""
    INNER JOIN ""OITM"" T4 ON T4.""ItemCode"" = T3.""ItemCode""
    LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T4.""IUoMEntry""
WHERE 
    T0.""AbsEntry"" = {pickListNum}
    AND (((T4.""ManBtchNum"" = 'Y' OR T4.""ManSerNum"" = 'Y') AND T4.""IssuePriBy"" = 0 ) OR  (T4.""ManBtchNum"" = 'N' AND T4.""ManSerNum"" = 'N')) 
    AND T0.""Status"" <> 'C' 
    AND T1.""PickStatus"" <> 'C' 
    AND T1.""BaseObject"" in ('13','17','1250000001','202') 
    AND COALESCE(T4.""U_CTSRSerialization"", 'N') = 'N'
    ORDER BY  {orderBy} ";
                    break;
                // For transfer requests, WhsCode is the source warehouse FromWhsCod, and the
                // line's own WhsCode becomes ToWhsCode. Only this query returns ToWhsCode.
                case BoObjectTypes.oInventoryTransferRequest:
                    sqlQuery = $@"SELECT DISTINCT 
T0.""AbsEntry"" AS ""PickAbsEntry"", 
T0.""PickDate"", T0.""OwnerCode"", 
T0.""Name"", 
T0.""Status"", 
T3.""ItemCode"",
T4.""ItemName"",
T3.""NumPerMsr"",
T3.""UseBaseUn"",
T3.""unitMsr"", 
T1.""PickQtty"" AS ""Quantity"", 
T1.""RelQtty"" AS ""OpenQuantity"",  
T1.""OrderEntry"" AS ""BaseDocEntry"", 
T1.""OrderLine"" AS ""BaseDocLineNum"", 
T1.""BaseObject"" AS ""BaseDocumentType"", 
T3.""FromWhsCod"" AS ""WhsCode"",
T3.""WhsCode"" AS ""ToWhsCode"",
pk2.""BinAbs"" AS ""PKL2BinAbs"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""UoM"",
T1.""PickEntry"" AS ""PickLineNum"", 
T2.""CardCode"",
T1.""RelQtty"" +  T1.""PickQtty"" AS ""Ordered"",
T3.""OpenInvQty"" AS ""OrderedBaseDoc"",
T4.""MngMethod"",
T4.""IssuePriBy"",
T4.""InvntItem"",
CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'BN' WHEN T4.""ManSerNum"" = 'Y' THEN 'SN' ELSE 'None' END AS ""MngTypeWms"",
CASE WHEN T4.""U_CTCatchWeight"" = 'Y' THEN (CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'Y' END ) ELSE 'N' END  as ""IsCTCatchWeight"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""IUoMCode""
{PFColumns}
FROM ""OPKL"" T0 
    INNER JOIN ""PKL1"" T1 ON T0.""AbsEntry"" = T1.""AbsEntry"" 
    LEFT JOIN ( SELECT p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"" FROM ""PKL2"" p2 GROUP BY p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"") pk2 ON pk2.""AbsEntry"" = T1.""AbsEntry"" AND  pk2.""PickEntry"" = T1.""PickEntry""
	INNER JOIN ""OWTQ"" T2 ON T2.""DocEntry"" =  T1.""OrderEntry"" AND T2.""ObjType"" = T1.""BaseObject""
    INNER JOIN ""WTQ1"" T3 ON T3.""DocEntry"" = T1.""OrderEntry"" AND T3.""LineNum"" = T1.""OrderLine""
    INNER JOIN ""OITM"" T4 ON T4.""ItemCode"" = T3.""ItemCode""
    LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T4.""IUoMEntry""
WHERE 
    T0.""AbsEntry"" = {pickListNum}
    AND (((T4.""ManBtchNum"" = 'Y' OR T4.""ManSerNum"" = 'Y') AND T4.""IssuePriBy"" = 0 ) OR  (T4.""ManBtchNum"" = 'N' AND T4.""ManSerNum"" = 'N')) 
    AND T0.""Status"" <> 'C' 
    AND T1.""PickStatus"" <> 'C' 
    AND T1.""BaseObject"" in ('13','17','1250000001','202') 
	AND COALESCE(T4.""U_CTSRSerialization"", 'N') = 'N'
    ORDER BY  {orderBy} ";
                    break;
                // Production order lines (WOR1) are read here without unit-of-measure fields. The
                // query therefore fixes NumPerMsr to 1 and UseBaseUn to 'Y', takes unitMsr from
                // the item's inventory unit, uses PlannedQty as OrderedBaseDoc and uses wareHouse
                // as WhsCode.
                case BoObjectTypes.oProductionOrders:
                    sqlQuery = $@"SELECT DISTINCT 
T0.""AbsEntry"" AS ""PickAbsEntry"", 
T0.""PickDate"", T0.""OwnerCode"", 
T0.""Name"", 
T0.""Status"", 
T3.""ItemCode"",
T4.""ItemName"",
1 ""NumPerMsr"",
'Y' ""UseBaseUn"",
T4.""InvntryUom"" ""unitMsr"", 
T1.""PickQtty"" AS ""Quantity"", 
T1.""RelQtty"" AS ""OpenQuantity"",  
T1.""OrderEntry"" AS ""BaseDocEntry"", 
T1.""OrderLine"" AS ""BaseDocLineNum"", 
T1.""BaseObject"" AS ""BaseDocumentType"", 
T3.""wareHouse"" AS ""WhsCode"",
pk2.""BinAbs"" AS ""PKL2BinAbs"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""UoM"",
T1.""PickEntry"" AS ""PickLineNum"", 
T2.""CardCode"",
T1.""RelQtty"" +  T1.""PickQtty"" AS ""Ordered"",
T3.""PlannedQty"" AS ""OrderedBaseDoc"",
T4.""MngMethod"",
T4.""IssuePriBy"",
T4.""InvntItem"",
CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'BN' WHEN T4.""ManSerNum"" = 'Y' THEN 'SN' ELSE 'None' END AS ""MngTypeWms"",
CASE WHEN T4.""U_CTCatchWeight"" = 'Y' THEN (CASE WHEN T4.""ManBtchNum"" = 'Y' THEN 'Y' END ) ELSE 'N' END  as ""IsCTCatchWeight"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""IUoMCode""
{PFColumns}
FROM ""OPKL"" T0 
    INNER JOIN ""PKL1"" T1 ON T0.""AbsEntry"" = T1.""AbsEntry"" 
    LEFT JOIN ( SELECT p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"" FROM ""PKL2"" p2 GROUP BY p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"") pk2 ON pk2.""AbsEntry"" = T1.""AbsEntry"" AND  pk2.""PickEntry"" = T1.""PickEntry""
	INNER JOIN ""OWOR"" T2 ON T2.""DocEntry"" = T1.""OrderEntry"" AND T2.""ObjType"" = T1.""BaseObject""
    INNER JOIN ""WOR1"" T3 ON T3.""DocEntry"" = T1.""OrderEntry"" AND T3.""LineNum"" = T1.""OrderLine""
    INNER JOIN ""OITM"" T4 ON T4.""ItemCode"" = T3.""ItemCode""
    LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T4.""IUoMEntry""
WHERE 
    T0.""AbsEntry"" = {pickListNum}
    AND (((T4.""ManBtchNum"" = 'Y' OR T4.""ManSerNum"" = 'Y') AND T4.""IssuePriBy"" = 0 ) OR  (T4.""ManBtchNum"" = 'N' AND T4.""ManSerNum"" = 'N')) 
    AND T0.""Status"" <> 'C' 
    AND T1.""PickStatus"" <> 'C' 
    AND T1.""BaseObject"" in ('13','17','1250000001','202') 
	AND COALESCE(T4.""U_CTSRSerialization"", 'N') = 'N'
    ORDER BY  {orderBy} ";
                    break;
            }
            int linesCount = 0;
            // Each returned row carries the query columns in its Header. CardCode is read from the
            // first row further down.
            var distLines = conn.ExecuteList(sqlQuery, ref linesCount);


            var lines = new SubBusinessItem()
            {
                Id = "Items"
            };

            // When false, this flag is passed to LineBuilder only. Items 271 and 272 are also
            // written onto the item for the client.
            var deliveryUseSalesUoMFromBaseDocument = CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
            var allowPickListWithEmptyBinLocations = conn.IsAllowPickListWithEmptyBinLocation();
            value["AllowPickListWithEmptyBinLocations"] = allowPickListWithEmptyBinLocations;
            value["ShowPrintButton"] = CustomConfiguration.ReadBoolValue("CommonShowPrintngButtons");
            // One cache serves every row of this request, so each row does not repeat the same bin
            // lookup.
            var binEnabledCached = new ControllerTools.BinEnabledCached();

            var distinctPickListHeaders = new Dictionary<string, double>();

            var pickAndPackUnassignedManager = new PickAndPackUnassignedManager();
            var distinctPickListLines = new List<PickLineInfo>();
            // AddLine runs once per row, in query order, against the same LineBuilder instance. It
            // receives lines and distinctPickListLines, which are read after this call: lines for
            // sorting and distinctPickListLines for the unassigned-line pass.
            distLines.ForEach(new LineBuilder { controller = this, conn = conn, value = value, lines = lines, transactionWMS = transactionWMS, IsPFInstalled = IsPFInstalled, allowPickListWithEmptyBinLocations = allowPickListWithEmptyBinLocations,
                deliveryUseSalesUoMFromBaseDocument = deliveryUseSalesUoMFromBaseDocument, binEnabledCached = binEnabledCached, distinctPickListLines = distinctPickListLines }.AddLine);

            // Also reached when the query returns no rows at all. The exception leaves the method
            // instead of producing the response built above.
            if (lines.Properties.Count == 0)
                throw new Exception(Translator.Translate("Pick List is empty"));

            // LINQ ordering is stable. Lines are sorted by Completed, then by FirstLocation, and
            // lines that tie on both keep the order of the query rows.
            var tmpSchema = lines.Properties
                .OrderBy(prp => prp.Properties["Completed"])
                .ThenBy(prp => prp.Properties["FirstLocation"])
                .ToList();

            // The list is replaced in place, so the same lines object keeps the sorted order when
            // it is attached below.
            lines.Properties.Clear();
            lines.Properties.AddRange(tmpSchema);
            // Each line takes its place as its WMSLineNum, as the answer numbers the lines, before the storage units
            // below are put on the lines by it (each line's content in the unit under its own line).
            for (int wmsLineNum = 0; wmsLineNum < lines.Properties.Count; wmsLineNum++)
                lines.Properties[wmsLineNum]["WMSLineNum"] = wmsLineNum;


            // Clearing again removes anything added to Childs since the first clear, which leaves
            // lines as the only child.
            value.Childs.Clear();
            value.Childs.Add(lines);

            // Runs after lines is attached to value, once for each entry LineBuilder collected.
            foreach (var pickListLine in distinctPickListLines)
            {
                PickAndPackUnassignedManager.AddOrRemoveUnasignedLineForDocument(value, pickListLine.PickAbsEntry, pickListLine.PickLineNum);
            }



            // These header values come from the first line after sorting, meaning the lowest
            // Completed and FirstLocation, not from the first query row.
            value.Header["BaseDocEntry"] = lines.Properties.First().Properties["BaseDocEntry"];
            value.Header["BaseDocumentType"] = lines.Properties.First().Properties["BaseDocumentType"];
            value.Header["PickAbsEntry"] = lines.Properties.First().Properties["PickAbsEntry"];
            // DocEntry is the pick list's number as text, as the scanner and the posting read it.
            value.Header["DocEntry"] = pickListNum.ToString();


            // CardCode comes from the first raw query row, which is in AbsEntry/PickEntry order
            // rather than the sorted line order.
            value["CardCode"] = distLines
                .FirstOrDefault()?.Header["CardCode"];

            value["HideSU"] = CustomConfiguration.ReadBoolValue("PickAndPackHideSU");



            int baseDocEntry = value.Header.GetValue<int>("BaseDocEntry");
            int baseDocType = value.Header.GetValue<int>("BaseDocumentType");


            var suPAPTools = new SUPickAndPackTools(Connection);



            // Storage units are loaded only after the lines are numbered and attached, with this
            // pick list's number and the PickList transaction type.
            suPAPTools.LoadSUsToPickAndPack(value, pickListNum, TransactionWMS.PickList, false, true);

            // Tells the client that storage units were already applied to this item.
            value["SUPickAndPackLoaded"] = true;


            // Area state is reset on every load. CloseArea writes the same names, but on Header
            // instead of through the item's indexer.
            value["EnableArea"] = false;
            value["EnableAreaCode"] = string.Empty;
            value["AreaInfo"] = string.Empty;
            value["UseArea"] = true;


            // Runs last on the complete item, after storage units are on it, so whatever order it
            // sets is the order that gets serialized.
            SortItems(value);

            // The Web API JSON formatter writes the item with an application/json body.
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }



        /// <summary>
        /// Turns area selection off on the posted item and echoes it back. The item is serialized
        /// with Json.NET into a StringContent, so the body's media type is text/plain rather than
        /// JSON.
        /// </summary>
        [HttpPut]
        [Route("api/PickAndPack/CloseArea")]
        public HttpResponseMessage CloseArea([FromBody] BusinessItem item, bool ignoreQuestion = false)
        {

            item.Header["EnableArea"] = false;
            item.Header["AreaInfo"] = string.Empty;

            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            httpResponseMessage.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(item));
            return httpResponseMessage;
        }
        #endregion
    }
}
