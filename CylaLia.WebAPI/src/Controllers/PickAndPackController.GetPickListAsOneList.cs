/*
 * Builds one combined pick list for the current user and returns it as JSON. The incoming business
 * item supplies optional customer and warehouse filters, and the date argument supplies an
 * optional pick date. A single SQL query reads open pick list lines together with their base
 * document line and item data. OneListLineBuilder then turns each result row into a property on an
 * "Items" child. The method sorts those properties and replaces every child of the business item
 * with that one list. Finally, each distinct pick line the builder collected is passed to the
 * unassigned-line manager.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController
    {
        /// <summary>
        /// Filters come from bi["CardCode"], bi["WhsCode"] and the date argument. An empty value
        /// skips its filter, so the default date of "" means any pick date.
        /// </summary>
        [HttpPut]
        [Route("api/PickAndPack/picklists/all")]
        public System.Net.Http.HttpResponseMessage GetPickListAsOneList(BusinessItem bi, string date = "")
        {
            var response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var conn = Connection;

            var IsPFInstalled = conn.IsPFInstalled;
            var transactionWMS = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(bi);
            var allowPickListWithEmptyBinLocations = conn.IsAllowPickListWithEmptyBinLocation();
            // The setting is written onto bi as well as passed to the builder, so it also appears
            // in the returned JSON.
            bi["AllowPickListWithEmptyBinLocations"] = allowPickListWithEmptyBinLocations;

            string pfColumn = string.Empty;
            // The Revision column is added only when PF is installed. It takes the first non-null
            // U_Revision from the T3, T5 or T7 line joins, or '' if none match.
            if (IsPFInstalled)
                pfColumn = ", COALESCE(T3.\"U_Revision\", T5.\"U_Revision\", T7.\"U_Revision\", '') AS \"Revision\" ";
            string sortBy = " ORDER BY T0.\"AbsEntry\", T1.\"PickEntry\"";

            // Single quotes are doubled so the name fits inside a SQL literal. A null UserName
            // interpolates as empty, so the owner test then only matches unnamed lists.
            string userName = conn.Company.UserName?.Replace("'", "''");
            string selectCommand = "";
            // Each pick line matches at most one header/line pair, because the header join
            // requires ObjType to equal BaseObject, and COALESCE picks whichever pair matched. The
            // PKL2 subquery is grouped and DISTINCT is applied, so a line spread over two bins
            // yields two rows. Ordered is RelQtty plus PickQtty: 3 released and 2 picked gives 5.
            // Batch- or serial-managed items pass only when IssuePriBy is 0.
            selectCommand = $@"SELECT DISTINCT T0.""AbsEntry"" AS ""PickAbsEntry"", 
T0.""PickDate"", 
T0.""OwnerCode"", 
T0.""Name"",
T0.""Status"",
COALESCE(T3.""ItemCode"", T5.""ItemCode"", T7.""ItemCode"", T9.""ItemCode"") AS ""ItemCode"", 
T10.""ItemName"" AS ""ItemName"", 
T1.""PickQtty"" AS ""Quantity"",
T1.""RelQtty"" AS ""OpenQuantity"",  
T1.""OrderEntry"" AS ""BaseDocEntry"",
T1.""OrderLine"" AS ""BaseDocLineNum"", 
COALESCE(T3.""WhsCode"", T5.""WhsCode"", T7.""FromWhsCod"", T9.""wareHouse"") AS ""WhsCode"",
pk2.""BinAbs"" AS ""PKL2BinAbs"",
CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""UoM"",
T1.""PickEntry"" AS ""PickLineNum"",
COALESCE(T2.""CardCode"", T4.""CardCode"", T6.""CardCode"", T8.""CardCode"") AS ""CardCode"",
T1.""RelQtty"" +  T1.""PickQtty"" AS ""Ordered"",
T1.""BaseObject"" AS ""BaseDocumentType"",
COALESCE(T3.""OpenInvQty"", T5.""OpenInvQty"", T7.""OpenInvQty"", T9.""PlannedQty"") AS ""OrderedBaseDoc"",
COALESCE(T3.""UseBaseUn"", T5.""UseBaseUn"", T7.""UseBaseUn"", 'Y') AS ""UseBaseUn"",
COALESCE(T3.""NumPerMsr"", T5.""NumPerMsr"", T7.""NumPerMsr"", '1') AS ""NumPerMsr"",
CASE WHEN T10.""U_CTCatchWeight"" = 'Y' and T10.""ManSerNum"" = 'Y'  AND ""UgpEntry"" = -1 THEN 'Y' ELSE 'N' END as ""IsCTCatchWeight"",
T10.""MngMethod"",
T10.""IssuePriBy""
{pfColumn}
FROM ""OPKL"" T0 
    INNER JOIN ""PKL1"" T1 ON T1.""AbsEntry"" = T0.""AbsEntry""
    LEFT JOIN ( SELECT p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"" FROM ""PKL2"" p2 GROUP BY p2.""AbsEntry"", p2.""PickEntry"", p2.""BinAbs"") pk2 ON pk2.""AbsEntry"" = T1.""AbsEntry"" AND  pk2.""PickEntry"" = T1.""PickEntry""	
    LEFT JOIN ""ORDR"" T2 ON T2.""DocEntry"" = T1.""OrderEntry"" AND T2.""ObjType"" = T1.""BaseObject""
    LEFT JOIN ""RDR1"" T3 ON T3.""DocEntry"" = T2.""DocEntry"" AND T3.""LineNum"" = T1.""OrderLine""
	LEFT JOIN ""OINV"" T4 ON T4.""DocEntry"" = T1.""OrderEntry"" AND T4.""ObjType"" = T1.""BaseObject""
    LEFT JOIN ""INV1"" T5 ON T5.""DocEntry"" = T4.""DocEntry"" AND T5.""LineNum"" = T1.""OrderLine""
    LEFT JOIN ""OWTQ"" T6 ON T6.""DocEntry"" = T1.""OrderEntry"" AND T6.""ObjType"" = T1.""BaseObject""
    LEFT JOIN ""WTQ1"" T7 ON T7.""DocEntry"" = T6.""DocEntry"" AND T7.""LineNum"" = T1.""OrderLine""
    LEFT JOIN ""OWOR"" T8 ON T8.""DocEntry"" = T1.""OrderEntry"" AND T8.""ObjType"" = T1.""BaseObject""
    LEFT JOIN ""WOR1"" T9 ON T9.""DocEntry"" = T8.""DocEntry"" AND T9.""LineNum"" = T1.""OrderLine""
    LEFT JOIN ""OITM"" T10 ON T10.""ItemCode"" = T9.""ItemCode"" OR T10.""ItemCode"" = T7.""ItemCode"" OR T10.""ItemCode"" = T5.""ItemCode"" OR T10.""ItemCode"" = T3.""ItemCode""
    LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T10.""IUoMEntry""
WHERE
    T0.""Status"" <> 'C' AND T0.""Status"" <> 'Y'
    AND T1.""PickStatus"" <> 'C'
    AND T1.""BaseObject"" in ('13', '17', '1250000001', '202')
    AND
		(
			(
				(T10.""ManBtchNum"" = 'Y' OR T10.""ManSerNum"" = 'Y')
				AND T10.""IssuePriBy"" = 0
			)
			OR
			(
				T10.""ManBtchNum"" = 'N' AND T10.""ManSerNum"" = 'N'
			)
		)
    AND (T0.""Name"" = '{userName}' or T0.""Name"" is null or T0.""Name"" = '')
";

            string cardCode = bi["CardCode"];
            string whsCode = bi["WhsCode"];
            if (!string.IsNullOrEmpty(cardCode))
            {
                // Quotes are doubled before the value goes into the N'' literals below. The filter
                // passes if any of the four header CardCodes matches.
                cardCode = cardCode.Replace("'", "''");
                selectCommand += $@"AND (T2.""CardCode"" = N'{cardCode}' OR T4.""CardCode"" = N'{cardCode}' OR T6.""CardCode"" = N'{cardCode}' OR T8.""CardCode"" = N'{cardCode}')";
            }

            if (!string.IsNullOrEmpty(whsCode))
            {
                // The warehouse column differs per join: WhsCode, FromWhsCod or wareHouse.
                whsCode = whsCode.Replace("'", "''");
                selectCommand += $@" AND (T3.""WhsCode"" = N'{whsCode}' OR T5.""WhsCode"" = N'{whsCode}' OR T7.""FromWhsCod"" = N'{whsCode}' OR T9.""wareHouse"" = N'{whsCode}')";
            }

            if (!string.IsNullOrEmpty(date))
                selectCommand += $@" AND T0.""PickDate"" = '{date.Replace("'", "''")}'";

            // ORDER BY is appended only after every optional filter, so it stays the final clause.
            selectCommand += sortBy;

            int rCount = 0;
            var resultSet = conn.ExecuteList(selectCommand, ref rCount);

            var lines = new SubBusinessItem() { Id = "Items" };

            // One cache and one list are shared across all rows of this call, and the builder
            // fills both.
            var binEnabledCached = new BinEnabledCached();
            var deliveryUseSalesUoMFromBaseDocument = base.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
            var distinctPickListLines = new List<PickLineInfo>();
            // AddLine runs once per result row and appends properties to lines.
            resultSet.ForEach(new OneListLineBuilder { controller = this, conn = conn, bi = bi, lines = lines, transactionWMS = transactionWMS, IsPFInstalled = IsPFInstalled, allowPickListWithEmptyBinLocations = allowPickListWithEmptyBinLocations,
                deliveryUseSalesUoMFromBaseDocument = deliveryUseSalesUoMFromBaseDocument, binEnabledCached = binEnabledCached, distinctPickListLines = distinctPickListLines }.AddLine);
            // An empty result is reported as a translated exception, not as an empty list.
            if (lines.Properties.Count == 0)
            {
                throw new Exception(Translator.Translate("Pick List is empty"));
            }
            // Lines are sorted by Completed, then by FirstLocation. OrderBy is stable, so ties
            // keep the query's AbsEntry/PickEntry order.
            var orderedProperties = lines.Properties.OrderBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
            lines.Properties.Clear();
            lines.Properties.AddRange(orderedProperties);

            // Any children sent by the client are dropped. Only the sorted Items list is returned.
            bi.Childs.Clear();
            bi.Childs.Add(lines);
            foreach (var item in distinctPickListLines)
            {
                // This is called once per entry the builder recorded in distinctPickListLines,
                // with bi already holding Items.
                PickAndPackUnassignedManager.AddOrRemoveUnasignedLineForDocument(bi, item.PickAbsEntry, item.PickLineNum);
            }

            bi["HideSU"] = true;

            // The response is always serialized with the JSON formatter, whatever the request asks
            // for.
            response.Content = new System.Net.Http.ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
