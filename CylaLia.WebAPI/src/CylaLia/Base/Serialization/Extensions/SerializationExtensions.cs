/*
 * Builds OData queries and JSON bodies for the serialization add-on and sends them to the Service
 * Layer with the session cookie. SerializationDataForItem turns GS1 attribute codes into field
 * filters, narrows them by item and batch, and reads the response's value array.
 * PostSerializationData gathers serials from the document's lines and from extra lines into one
 * transaction body. Both go through Send, which builds a client per request, blocks on the
 * response and throws the response text on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData;
using CylaLia.Base.Enums.Serialization;
using CylaLia.Base.ServiceLayer;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.Base.Serialization.Extensions
{
    /// The serialization add-on's data through the Service Layer session: its master data (serial numbers by GS1 attribute:
    /// 00 SSCC, 10 batch, 21 serial) and the serial numbers a posted document moved. Without a session (no add-on) there is nothing.
    public class SerializationExtensions
    {
        /// <summary>
        /// Maps attribute keys to master-data fields; keys missing from this table are left out of
        /// the filter.
        /// </summary>
        private static readonly Dictionary<string, string> Attributes = new Dictionary<string, string> { ["00"] = "U_SSCC", ["10"] = "U_DistNumber", ["21"] = "Code" };

        public static SerializationExtensions Manager { get; } = new SerializationExtensions();

        public List<SerializationMasterData> SerializationDataForItem(ServiceLayerConnection sl, string itemCode, string distNumber, Dictionary<string, string> attributes,
            SearchOption option = SearchOption.Equal, int skip = 0, int top = 0)
        {
            // Unknown keys are skipped, so a dictionary holding only unknown keys gives an empty
            // filter.
            var terms = attributes.Where(a => Attributes.ContainsKey(a.Key)).Select(a => (Attributes[a.Key], a.Value)).ToList();
            // Single quotes are doubled as OData string escapes, e.g. attributes 10 = B1 and 21 =
            // S'1 with Equal give U_DistNumber eq 'B1' and Code eq 'S''1'; AtLeastOne joins the
            // terms with or.
            var filter = string.Join(option == SearchOption.AtLeastOne ? " or " : " and ", terms.Select(t => $"{t.Item1} eq '{t.Value.Replace("'", "''")}'"));
            // No session or no usable attribute returns an empty list, so item and batch alone
            // never form a query.
            if (sl == null || filter.Length == 0)
                return new List<SerializationMasterData>();
            // Item and batch are ANDed around the whole parenthesized attribute filter, so with
            // or-joined attributes they still apply to every alternative; an empty item or batch
            // adds nothing.
            foreach (var (field, value) in new[] { ("U_ItemCode", itemCode), ("U_DistNumber", distNumber) }.Where(t => !string.IsNullOrEmpty(t.Item2)))
                filter = $"({filter}) and {field} eq '{value.Replace("'", "''")}'";
            // The filter is URL-escaped; skip and top are appended only when positive, so 0 means
            // no paging.
            var query = "SerializationMasterData?$filter=" + Uri.EscapeDataString(filter) + (skip > 0 ? "&$skip=" + skip : "") + (top > 0 ? "&$top=" + top : "");
            var response = Send(sl, new HttpRequestMessage(HttpMethod.Get, query));
            // Send has already thrown on an error status; the reply is expected to be an object
            // with a value array.
            return JObject.Parse(response)["value"].ToObject<List<SerializationMasterData>>();
        }

        /// Posts the serial numbers of the document's lines (and of the storage-unit lines moved with it) as the add-on's transaction of that document.
        public void PostSerializationData(ServiceLayerConnection sl, BusinessItem doc, List<SimpleBusinessItem> lines, int docEntry, string objType, int userId, int lineNo = 0)
        {
            // Each SN of each document line becomes one entry carrying that line's item and
            // warehouse; a document without a line container contributes nothing.
            var serials = doc.Childs.Count == 0 ? new List<object>() : doc.Childs[0].Properties
                .SelectMany(l => l.SerialNumbers.Select(s => (object)new { U_ItemCode = l.GetValue<string>("ItemCode"), U_WhsCode = l.GetValue<string>("WhsCode"), Code = s.GetValue<string>("SN") })).ToList();
            // Only extra lines whose header has SerialNumber are added, after the document's own
            // serials.
            serials.AddRange(lines.Where(l => l.Header.Exists(p => p.Name == "SerialNumber"))
                .Select(l => (object)new { U_ItemCode = l.Header.GetValue<string>("ItemCode"), U_WhsCode = l.Header.GetValue<string>("WhsCode"), Code = l.Header.GetValue<string>("SerialNumber") }));
            // Returns before any request when there is no session or nothing to post.
            if (sl == null || serials.Count == 0)
                return;
            // Line numbers count up from lineNo in list order, e.g. lineNo 3 with two serials
            // gives U_LineNum 3 and 4.
            var body = JsonConvert.SerializeObject(new { U_DocEntry = docEntry, U_ObjType = objType, U_UserSign = userId, Lines = serials.Select((l, i) => new { U_LineNum = lineNo + i, Line = l }) });
            Send(sl, new HttpRequestMessage(HttpMethod.Post, "SerializationTransactions") { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }

        /// The same for a stock transfer; lineNo: the number of the first posted line.
        public void PostSerializationDataForST(ServiceLayerConnection sl, BusinessItem doc, List<SimpleBusinessItem> irLines, int docEntry, string objType, int userId, int lineNo) =>
            PostSerializationData(sl, doc, irLines, docEntry, objType, userId, lineNo);

        internal static string Send(ServiceLayerConnection sl, HttpRequestMessage request)
        {
            // The trailing slash is trimmed before b1s/v1/ is appended, so relative request paths
            // resolve under that root.
            using (var client = new HttpClient { BaseAddress = new Uri(WMSConfiguration.Manager.ServiceLayerAddress.TrimEnd('/') + "/b1s/v1/") })
            {
                // The session is authenticated by its B1SESSION cookie; no other credentials are
                // sent.
                request.Headers.Add("Cookie", "B1SESSION=" + sl.SessionId);
                // Result blocks the calling thread until the response and its body have been read.
                var response = client.SendAsync(request).Result;
                var text = response.Content.ReadAsStringAsync().Result;
                // A failed status throws with the response body as the message, so callers never
                // get partial data.
                if (!response.IsSuccessStatusCode)
                    throw new Exception(text);
                return text;
            }
        }
    }
}
