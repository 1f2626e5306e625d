/*
 * Fills a batch number into a posted business item and returns that same item as JSON from PUT
 * routes. The Generate route branches on whether the connection reports an installed PF module. If
 * it does, it looks up manufacturing order and operation document numbers and calls
 * DocumentsTools.GenBatchNumber while holding the request's lock object, then copies the returned
 * batch attributes into the item. Otherwise it asks the registered IGenerator service. The
 * GenerateNew routes pass the whole job to the batch generator manager with the same lock, and the
 * document route only stores a last-batch value in the item.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using OpenNETCF.IoC;

using WCF = CylaLia.WebAPI.Model;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Core2.DI.Tools;
using CylaLia.Base.Tools.Workflows;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    public partial class BatchNumbersController : CylaLia.Base.BaseController
    {

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/BatchNumbers/Generate")]
        public HttpResponseMessage GenerateBatchNumber([System.Web.Http.FromBody] WCF.BusinessItem.BusinessItem bi)
        {
            // The status is OK whenever the method returns; exceptions from connection or
            // generation propagate instead of producing another status.
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = Request.GetWMSConnection(true);
            // GenBatch changes bi in place, so the response serializes the same instance that was
            // posted, now carrying the batch fields.
            GenBatch(bi, conn, Request);
            var content = new ObjectContent<WCF.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            result.Content = content;
            return result;
        }

        /// <summary>
        /// Only an integer parse result reaches the SQL text, and any other input becomes "0". For
        /// example, " 42" gives "42", "-7" gives "-7", and "12abc" gives "0", because
        /// NumberStyles.Integer allows surrounding whitespace and a sign but no other characters.
        /// </summary>
        private static string ToSqlKey(string value)
        {
            long key;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out key) ? key.ToString(CultureInfo.InvariantCulture) : "0";
        }

        private static void GenBatch(WCF.BusinessItem.BusinessItem bi, CylaLia.Connection.WMSConnection conn, HttpRequestMessage request)
        {
            // Any value but true takes the generator-service branch at the end.
            if (conn.IsPFInstalled == true)
            {
                dynamic itemCode = bi.Header["ItemCode"];
                dynamic classification = bi.Header["Classification"];
                string MorDocEntry = "";
                string MorDocNum = "";
                string OPRE_DocEntry = "";
                string OPRE_DocNum = "";

                // Each key's presence is checked case-insensitively before indexing it. An absent
                // MorDocEntry leaves the string empty, which also skips the configuration override
                // further down.
                if (bi.Header.Where(bp => bp.Name.Equals("MorDocEntry", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    MorDocEntry = bi["MorDocEntry"].ToString();
                    // The order's DocNum, not its DocEntry, is what the generator receives; the
                    // operation lookup below follows the same pattern.
                    MorDocNum = conn.ExecuteScalar<long>($"SELECT \"DocNum\" FROM \"@CT_PF_OMOR\" WHERE \"DocEntry\" = {ToSqlKey(MorDocEntry)}").ToString();
                }
                if (bi.Header.Where(bp => bp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    OPRE_DocEntry = bi["DocEntry"].ToString();
                    OPRE_DocNum = conn.ExecuteScalar<long>($"SELECT \"DocNum\" FROM \"@CT_PF_OPRE\" WHERE \"DocEntry\" = {ToSqlKey(OPRE_DocEntry)}").ToString();
                }
                // These defaults apply only when the header has no Revision or RevisionName
                // property.
                string revisioCode = "code00";
                string revisionName = "default";

                if (bi.Header.Where(bp => bp.Name.Equals("Revision", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    revisioCode = bi["Revision"].ToString();
                }
                if (bi.Header.Where(bp => bp.Name.Equals("RevisionName", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    revisionName = bi["RevisionName"].ToString();
                }
                // Calls that obtain the same lock object run generation and the following header
                // writes one at a time.
                lock (LockObject(request))
                {
                    var batchResult = CylaLia.WebAPI.Tools.DocumentsTools.GenBatchNumber(conn, itemCode, classification, revisioCode, revisionName, false, MorDocNum, OPRE_DocNum);

                    bi.Header["BatchNumber"] = batchResult.DistNumber;
                    if (!string.IsNullOrEmpty(MorDocEntry))
                    {
                        // Only when MorLineNum reads "0" can the manufacturing order's own
                        // U_DistNumber replace the generated number.
                        if (bi["MorLineNum"].ToString() == "0")
                        {
                            var query = "SELECT \"U_BatchCreate\" FROM \"@CT_PF_CONFIG\"";
                            var result = conn.ExecuteScalar<string>(query);
                            // The override needs U_BatchCreate to be "Y" in any letter case and a
                            // non-empty U_DistNumber on the order. Otherwise the number from
                            // batchResult stays.
                            if ("Y".Equals(result, StringComparison.InvariantCultureIgnoreCase))
                            {
                                query = $"SELECT \"U_DistNumber\" FROM \"@CT_PF_OMOR\" WHERE \"DocEntry\" = {ToSqlKey(MorDocEntry)}";
                                string docDistNumber = conn.ExecuteScalar<string>(query);
                                if (!string.IsNullOrEmpty(docDistNumber))
                                {
                                    bi.Header["BatchNumber"] = docDistNumber;
                                }
                            }
                        }
                    }
                    // User-defined fields of the OBTN table are added as header properties of the
                    // business object on each call in this branch.
                    var udfList = CylaLia.Core2.DI.Tools.UDFTools.GetUDFFromSystemTable(conn.Token, "OBTN");
                    foreach (var udf in udfList)
                        bi.BusinessObject.Header.Add(BusinessObjectTools.GetUDFProperty(udf));
                    // Expiry, consumption, inspection, QC, revision, status and warning values
                    // come straight from the generator result. They are copied even when the batch
                    // number was overridden above.
                    bi["ExpiryDate"] = batchResult.ExpiryDate;
                    bi["ConsDate"] = batchResult.ConsumeDate;
                    bi["SupNumber"] = batchResult.SuppNumber;
                    bi["ExpiryTime"] = batchResult.ExpiryTime;
                    bi["InDate"] = batchResult.InspectionDate;
                    bi["LstInDate"] = batchResult.LastInspectionDate;
                    bi["NxtInDate"] = batchResult.NextInspectionDate;
                    bi["QCStatus"] = batchResult.QCStatusStr;
                    bi["Revision"] = batchResult.Revision;
                    bi["RevisionDesc"] = batchResult.RevisionDscription;
                    bi["Status"] = batchResult.Status;
                    bi["WCoDate"] = batchResult.WarningConsumeDate;
                    bi["WExDate"] = batchResult.WarningExpiryDate;
                }
            }
            else
            {
                // The service is fetched from RootWorkItem and gets the connection before
                // generating. Only BatchNumber is taken from its result, so no other attributes
                // are filled in this branch.
                var _gen = RootWorkItem.Services.Get<CylaLia.Base.IGenerator>();
                _gen.Connection = conn;
                var g = _gen.GenerateBatchNumber(bi);
                bi.Header["BatchNumber"] = g.Header["BatchNumber"];
            }
            // DistNumber mirrors BatchNumber only if the header already has that property. This
            // name match is case-sensitive, unlike the checks above.
            if (bi.Header.Where(prp => prp.Name.Equals("DistNumber")).Count() > 0)
                bi["DistNumber"] = bi["BatchNumber"];
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/BatchNumbers/GenerateNew")]
        public HttpResponseMessage GenerateBatchNumberNew(WCF.BusinessItem.BusinessItem bi)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Request.GetWMSConnection(true);
            // This is the value the document route writes under the same key; it is passed to the
            // manager as the document's last batch.
            var docLastBatch = bi["DocumentLastBatch"];
            // The manager fills bi itself; every other argument is read straight from the item's
            // header.
            CylaLia.Base.Tools.BatchTools.Generator.Manager.GenerateBatchNumber(conn, LockObject(Request), bi, bi["ItemCode"], bi["Classification"], bi["RevisionCode"], bi["RevisionName"],bi["MorDocEntry"],bi["MorLineNum"], docLastBatch);
            var content = new ObjectContent<WCF.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            result.Content = content;
            return result;
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/BatchNumbers/GenerateNewUserSettings")]
        public HttpResponseMessage GenerateNewUserSettings(WCF.BusinessItem.BusinessItem bi)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Request.GetWMSConnection(true);
            try
            {
                // The caller's DistNumber is saved before generation and written back afterwards,
                // so whatever the manager puts there is replaced in the response.
                var DistNumber = bi["DistNumber"];
                // Unlike GenerateNew, this call passes an empty last batch and an explicit false.
                CylaLia.Base.Tools.BatchTools.Generator.Manager.GenerateBatchNumber(conn, LockObject(Request), bi, bi["ItemCode"], bi["Classification"], bi["RevisionCode"], bi["RevisionName"], bi["MorDocEntry"], bi["MorLineNum"], "", false);

                bi["DistNumber"] = DistNumber;
            }
            catch (Exception ex)
            {
                // A failed generation is logged and rethrown, so the caller gets the error as from
                // the other generate routes.
                Log.Error(ex, "Error GenerateBatchNumber");
                throw;
            }
            var content = new ObjectContent<WCF.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            result.Content = content;
            return result;
        }

        [HttpPut]
        [Route("api/BatchNumbers/document")]
        public HttpResponseMessage SetLastDocumentBatch(WCF.BusinessItem.BusinessItem bi, string documentLastBatch = "")
        {
            // Web API binds the simple string parameter from the URI, and it defaults to an empty
            // string. No connection is opened, and the item is only echoed back with
            // DocumentLastBatch set.
            bi["DocumentLastBatch"] = documentLastBatch;
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var content = new ObjectContent<WCF.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            result.Content = content;
            return result;
        }
    }
}
