/*
 * Creates return documents from posted BusinessItem JSON and answers with a JSON body holding
 * object type "21", the new DocEntry and the session's company database. PostReturn reshapes the
 * lines first. For document number "21" it rewrites the sub-lines but adds no document, so
 * DocEntry comes back null. The serialization routes add the document and then pass the same item
 * to SerializationExtensions.Manager, and the print route also prints it. The logout routes call
 * the matching post method and then Logout.
 */
using CylaLia.Base;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Bound to POST "returns". The incoming item is logged as JSON before any branch changes
        /// it.
        /// </summary>
        [HttpPost]
        [ActionName("Do")]
        [Route("returns")]
        public HttpResponseMessage PostReturn([FromBody] BusinessItem value)
        {
            try
            {
                var messageInfo = value.DocumentLinesList.GetMessageLineInfo();
                // Only the default branch assigns this, so a "21" request is answered with a null
                // DocEntry.
                string returnDocEntry = null;
                _log.Info(JsonConvert.SerializeObject(value));
                switch (value.BusinessDocumentNumber)
                {
                    case "21":
                        // Walks the sub-lines of every document line as one flat sequence. Each
                        // visited sub-line ends with transaction type 93, whatever type it started
                        // with.
                        foreach (SubBusinessItem bt in value.DocumentLinesList.SelectMany(v => v.SubLines))
                        {
                            SboSupply.Recordsets.IRecordset otherDistNumbers;
                            switch (bt.TransactionType)
                            {
                                case 5:
                                    // The owning line is found by checking whether its SubLines
                                    // contain this very object, which supplies the ItemCode and
                                    // WMSLineNum for the lookup.
                                    var ownerLine = value.DocumentLinesList.First(v => v.SubLines.Contains(bt));
                                    // The stored procedure is called with the batch's DistNumber,
                                    // the owner's ItemCode and the WMSLineNum. Each record it
                                    // returns becomes one extra sub-line.
                                    otherDistNumbers = ServiceCommon.SqlCaller.DoQuery("SP_WEBAPI_GETSIMILARDISTNUMBERS", ("@BatchID", bt.GetProperties().GetValue<string>("DistNumber")),
                                        ("@ItemCode", ownerLine.Properties.GetValue<string>("ItemCode")), ("@WmsLineNum", ownerLine.Properties.GetValue<string>("WMSLineNum")));
                                    while (!otherDistNumbers.EoF)
                                    {
                                        // Each new sub-line is nested under the current sub-line
                                        // through a cast to List, so SubLines must really be a
                                        // List at runtime. It copies the parent's Quantity, so
                                        // three returned records with Quantity 2 add three
                                        // sub-lines of quantity 2 each.
                                        SubBusinessItem subItem = new SubBusinessItem()
                                        {
                                            TransactionType = 93,
                                            Properties = new BusinessProperties()
                                        };
                                        subItem.Properties.AddValue("DistNumber", otherDistNumbers.Fields.Item("DistNumber").Value);
                                        subItem.Properties.AddValue("Quantity", bt.Properties.GetValue<double>("Quantity"));
                                        ((List<SubBusinessItem>)bt.SubLines).Add(subItem);
                                        // Advancing the recordset is what ends the loop at EoF.
                                        otherDistNumbers.MoveNext();
                                    }
                                break;
                                default:break;
                            }
                            // Set after the inner switch, so type 5 sub-lines are also turned into
                            // 93 once their extra sub-lines are appended.
                            bt.TransactionType = 93;
                        }

                        // The header is marked as type 21. This branch does not call
                        // AddBusinessDocument.
                        value.Properties.SetValue("TransactionType", 21);
                        break;
                    default:
                        var subLinesD = value.DocumentLinesList.SelectMany(v => v.SubLines);
                        var linescount = value.DocumentLinesList.Count();
                        // string.Equals here is an ordinal, case-sensitive match, so only the
                        // exact text "RESERVACE" counts.
                        var klines = value.DocumentLinesList.Where(w =>
                        string.Equals(w.Properties.GetValue<string>("Description"), "RESERVACE")).Count();
                        var klinesList = value.DocumentLinesList.Where(w =>
                        string.Equals(w.Properties.GetValue<string>("Description"), "RESERVACE")).ToList();
                        var subLinesList = subLinesD.ToList();
                        // Reshapes only when there is exactly one document line, that line is a
                        // "RESERVACE" line, and the total sub-line count equals the line count,
                        // which means exactly one sub-line.
                        if (linescount == 1 && klines == 1 && linescount == subLinesList.Count)
                        {
                            // Line number, warehouse and item are read from the single "RESERVACE"
                            // line and pushed down to its sub-line.
                            var linenum = klinesList[0].Properties.GetValue<int>("LineNumber");
                            var whs = klinesList[0].Properties.GetValue<string>("WarehouseCode");
                            var itemCode = klinesList[0].Properties.GetValue<string>("ItemCode");
                            var allLines = subLinesList.Where(k => k.Properties.GetValue<int>("LineNumber") ==
                            99999).ToList();
                            var subLine = subLinesList.Where(k => k.Properties.GetValue<int>("LineNumber") != 99999)
                            .ToList();
                            for (int i = 0; i < subLine.Count(); i++)
                            {
                                subLine[i].Properties.SetValue("LineNumber", linenum);
                                subLine[i].Properties.SetValue("ItemCode", itemCode);
                            }
                            for (int i = 0; i < allLines.Count(); i++)
                            { subLine.Add(allLines[i]); }
                            // The rebuilt list replaces the line's SubLines, so the renumbered
                            // sub-lines come first.
                            klinesList[0].SubLines = subLine;
                            // The condition above guarantees one sub-line, so index 0 exists. Its
                            // Source and Destination are both set to the line's WarehouseCode.
                            var subLine1 = klinesList[0].SubLines[0];
                            if (subLine1 != null)
                            {
                                subLine1.Properties.SetValue("Destination", whs);
                                subLine1.Properties.SetValue("Source", whs);
                            }
                            // With the condition met, this is the same single line already in the
                            // list.
                            value.DocumentLinesList = klinesList;
                        }
                        // AddBusinessDocument returns the created DocEntry as a string, which the
                        // print route later parses as an int.
                        returnDocEntry = value.AddBusinessDocument();
                        break;
                }
                // ObjectType is the literal "21" in every route, whatever BusinessDocumentNumber
                // was sent.
                var responseText = JsonConvert.SerializeObject(new
                {
                    BusinessObjectInfo = new
                    {
                        ObjectType = "21",
                        DocEntry = returnDocEntry,
                        CompanyDB = value.Session.CompanyDB
                    },
                    Status = "OK",
                    Response = ""
                }, Formatting.Indented);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(responseText, System.Text.Encoding.UTF8, "application/json")
                };
            }
            catch (Exception ex)
            {
                // Logged and rethrown with throw; so the original stack trace reaches Web API's
                // error handling.
                _log.Error(ex, ex.Message);
                throw;
            }
        }



        /// <summary>
        /// Logout runs only when PostReturn returns normally. If it throws, the exception skips
        /// Logout. The response is built before logging out.
        /// </summary>
        [HttpPost]
        [ActionName("LogoutAfterPost")]
        [Route("returns/logoutafterpost")]
        public HttpResponseMessage PostReturnAndLogout([FromBody] BusinessItem value)
        {
            var resp = PostReturn(value);
            Logout();
            return resp;
        }

        /// <summary>
        /// Every request takes the default branch. The document is added first, then bin codes are
        /// changed over a Service Layer connection built from conn and Session. If ChangeBinCodes
        /// fails, the error reaches the client after the document already exists.
        /// </summary>
        [HttpPost]
        [ActionName("PostWithSerializationData")]
        [Route("returns/postwithserialization")]
        public HttpResponseMessage PostReturnWithSerialization([FromBody] BusinessItem value)
        {
            try
            {
                var messageInfo = value.DocumentLinesList.GetMessageLineInfo();
                string returnDocEntry = null;
                _log.Info(JsonConvert.SerializeObject(value));
                switch (value.BusinessDocumentNumber)
                {
                    default:
                        returnDocEntry = value.AddBusinessDocument();
                        SerializationExtensions.Manager.ChangeBinCodes(ServiceLayerConnection.GetSericeLayerConnection(conn, Session), value, conn);

                        break;

                }
                var responseText = JsonConvert.SerializeObject(new
                {
                    BusinessObjectInfo = new
                    {
                        ObjectType = "21",
                        DocEntry = returnDocEntry,
                        CompanyDB = value.Session.CompanyDB
                    },
                    Status = "OK",
                    Response = ""
                }, Formatting.Indented);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(responseText, System.Text.Encoding.UTF8, "application/json")
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Serialization and printing each sit in their own try, and their failures are only
        /// logged. That way the response still reports a document that was added. Only a failure in
        /// AddBusinessDocument or in building the response reaches the outer catch.
        /// </summary>
        [HttpPost]
        [ActionName("PostWithSerializationDataAndPrint")]
        [Route("returns/postwithserializationandprint")]
        public HttpResponseMessage PostWithSerializationDataAndPrint([FromBody] BusinessItem value, [FromUri] string printerName = "")
        {
            string returnDocEntry = null;
            try
            {
                returnDocEntry = value.AddBusinessDocument();
                try
                {
                    var serviceLayerParameters = ServiceLayerConnection.GetSericeLayerConnection(conn, Session);
                    // Looks up the numeric user ID in OUSR by the connection's user name, with
                    // single quotes doubled inside the SQL literal.
                    var userId = Connection.ExecuteScalar<int>("SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = '" + Connection.UserName?.Replace("'", "''") + "'");
                    // The DocEntry is parsed as an int here, so a non-numeric value throws into
                    // the inner catch. An empty item list, the literal 16 as a string and the user
                    // ID are passed along unchanged.
                    SerializationExtensions.Manager.PostSerializationData(serviceLayerParameters, value, new List<SimpleBusinessItem>(), int.Parse(returnDocEntry), 16.ToString(), userId);
                    // Bin codes are changed after the serialization data is posted, using the same
                    // Service Layer parameters.
                    SerializationExtensions.Manager.ChangeBinCodes(serviceLayerParameters, value, conn);
                }
                catch (Exception exc)
                {
                    _log.Error(exc, exc.Message);
                }
                try
                {
                    // The "Return" printer uses the query-string printer name, which defaults to
                    // an empty string, and is keyed by DocEntry.
                    Printer returnPrinter = new Printer(
                    "Return",
                    conn,
                    printerName,
                    false,
                    PrinterDataType.DocEntry,
                    null);
                    // Prints the added document by its DocEntry. The arguments "", 1 and true are
                    // passed as they stand.
                    returnPrinter.PrintAfterAddDoc(int.Parse(returnDocEntry), "", 1, true);
                }
                catch (Exception exc)
                {
                    _log.Error(exc, exc.Message);
                }
                var responseText = JsonConvert.SerializeObject(new
                {
                    BusinessObjectInfo = new
                    {
                        ObjectType = "21",
                        DocEntry = returnDocEntry,
                        CompanyDB = value.Session.CompanyDB
                    },
                    Status = "OK",
                    Response = ""
                }, Formatting.Indented);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(responseText, System.Text.Encoding.UTF8, "application/json")
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Mirrors PostReturnAndLogout. Logout is reached only if the print route returns rather
        /// than throws, and the response is built before logging out.
        /// </summary>
        [HttpPost]
        [ActionName("LogoutAfterPostReturnWithSerializationDataAndPrint")]
        [Route("returns/logoutafterpostwithserializationandprint")]
        public HttpResponseMessage PostReturnWithSerializationAndPrintAndLogout([FromBody] BusinessItem value, [FromUri] string printerName = "")
        {
            var resp = PostWithSerializationDataAndPrint(value, printerName);
            Logout();
            return resp;
        }
    }
}
