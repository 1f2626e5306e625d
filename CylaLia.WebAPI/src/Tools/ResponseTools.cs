using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Tools
{
    /// The answers the terminals understand; header "WMSContentType" names the kind (Workflow, Error, Confirmation, Options, Message).
    public static partial class ResponseTools
    {
        public static HttpResponseMessage GetResponse(object value, HttpStatusCode status = HttpStatusCode.OK) =>
            new HttpResponseMessage(status) { Content = new ObjectContent(value?.GetType() ?? typeof(object), value, new JsonMediaTypeFormatter()) };

        /// 200 with the value as JSON, serialized as T.
        public static HttpResponseMessage GetResponse<T>(T value) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<T>(value, new JsonMediaTypeFormatter()) };

        public static HttpResponseMessage GetErrorResponse(string message) => Typed(HttpStatusCode.BadRequest, "Error", message);

        public static HttpResponseMessage GetWorkflowResponse(Workflow workflow)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter()) };
            response.Headers.Add("WMSContentType", "Workflow");
            return response;
        }

        public static HttpResponseMessage GetNoContentResponse() => new HttpResponseMessage(HttpStatusCode.NoContent);

        public static HttpResponseMessage GetOkMessageResponse(string message) => Typed(HttpStatusCode.OK, "Message", message);

        public static HttpResponseMessage GetMessageAndContinueResponse(string message) => Typed(HttpStatusCode.OK, "MessageAndContinue", message);

        /// A yes/no question; the chosen answer comes back in the named field (default "Confirmation").
        public static HttpResponseMessage GetConfirmationResponse(string message, string yesText, string noText, string fieldName = "Confirmation")
        {
            var item = new SimpleBusinessItem();
            item["Message"] = message;
            item["YesText"] = yesText;
            item["NoText"] = noText;
            item["FieldName"] = string.IsNullOrEmpty(fieldName) ? "Confirmation" : fieldName;
            return Typed(HttpStatusCode.OK, "Confirmation", item);
        }

        /// A choice among options (key = value sent back in the named field, value = text shown).
        public static HttpResponseMessage GetOptionsResponse(string title, string fieldName, IEnumerable<KeyValuePair<string, string>> options)
        {
            var item = new SimpleBusinessItem();
            item["Title"] = title;
            item["FieldName"] = fieldName;
            item["Options"] = options.Select(o => new SimpleBusinessItem { Header = { new BusinessProperty("Key", o.Key), new BusinessProperty("Value", o.Value) } }).ToArray();
            return Typed(HttpStatusCode.OK, "Options", item);
        }

        public static HttpResponseMessage GetOptionsResponse(string title, string fieldName, params KeyValuePair<string, string>[] options) =>
            GetOptionsResponse(title, fieldName, (IEnumerable<KeyValuePair<string, string>>)options);

        /// Which of several matching document lines to edit (the choice comes back as WMSLineNum).
        public static HttpResponseMessage GetOptionsSelectLineItemToEditResponse(IEnumerable<SubBusinessItemContainer> lines, Translator translator) =>
            GetOptionsResponse(translator.Translate("Select line"), "WMSLineNum", lines.Select(LineOption));

        public static HttpResponseMessage GetOptionsSelectLineItemToEditResponseInPickList(IEnumerable<SubBusinessItemContainer> lines, Translator translator) =>
            GetOptionsSelectLineItemToEditResponse(lines, translator);

        /// The same, led by the proposed line as "Continue".
        public static HttpResponseMessage GetOptionsSelectLineItemToEditResponseWithContinue(IEnumerable<SubBusinessItemContainer> lines, SubBusinessItemContainer proposed, Translator translator) =>
            GetOptionsResponse(translator.Translate("Select line"), "WMSLineNum",
                new[] { new KeyValuePair<string, string>(proposed.GetValue<string>("WMSLineNum"), translator.Translate("Continue")) }.Concat(lines.Select(LineOption)));

        /// Which line to take: keyed by the first of the columns, shown as the values of them all (the choice comes back in fieldName).
        public static HttpResponseMessage GetOptionsSelectLineItemResponse(Translator translator, IEnumerable<SubBusinessItemContainer> lines, string fieldName, string title, params string[] columns) =>
            GetOptionsResponse(title, fieldName, lines.Select(l => new KeyValuePair<string, string>(l.GetValue<string>(columns[0]),
                string.Join(" ", columns.Select(c => l.GetValue<string>(c)).Where(s => !string.IsNullOrEmpty(s))))));

        /// Which batch line to edit (the choice comes back in the named field).
        public static HttpResponseMessage GetOptionsSelectLineBatchToEditResponse(string fieldName, IEnumerable<SubBusinessItemContainer> batches, Translator translator) =>
            GetOptionsResponse(translator.Translate("Select batch"), fieldName, batches.Select(b => new KeyValuePair<string, string>(b.GetValue<string>(fieldName),
                b.GetValue<string>("DistNumber") + " " + b.GetValue<double>("Quantity").ToString(System.Globalization.CultureInfo.InvariantCulture))));

        private static KeyValuePair<string, string> LineOption(SubBusinessItemContainer l) => new KeyValuePair<string, string>(l.GetValue<string>("WMSLineNum"),
            string.Join(" ", new[] { l.GetValue<string>("ItemCode"), l.GetValue<string>("ItemName"), l.GetValue<string>("DisplayQty") ?? l.GetValue<double>("Quantity").ToString(System.Globalization.CultureInfo.InvariantCulture), l.GetValue<string>("UoM") }.Where(s => !string.IsNullOrEmpty(s))));

        /// The X-Pagination header value: the route it belongs to, page, page size, page count and row count.
        public static string GetPaginationHeaderString(HttpRequestMessage request, string routeName, int page, int pageSize, int totalPages, int totalCount) =>
            JsonConvert.SerializeObject(new { RouteName = routeName, Page = page, PageSize = pageSize, TotalPages = totalPages, TotalCount = totalCount, PrevPage = page > 0 ? page - 1 : (int?)null, NextPage = page + 1 < totalPages ? page + 1 : (int?)null });

        /// One page (page from 0) of the query's rows on the request's connection, with the X-Pagination header of the route.
        public static HttpResponseMessage GetListResponse(HttpRequestMessage request, string routeName, string query, int pageSize, int page)
        {
            var rows = CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.GetWMSConnection(request).ExecuteList(query, out int count, out int totalPages, page * pageSize, pageSize);
            return GetListResponse(request, routeName, query, pageSize, page, rows, totalPages, count);
        }

        /// The rows of one page already read, with the X-Pagination header of the route.
        public static HttpResponseMessage GetListResponse(HttpRequestMessage request, string routeName, string query, int pageSize, int page, List<SimpleBusinessItem> items, int totalPages, int count)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<SimpleBusinessItem[]>(items.ToArray(), new JsonMediaTypeFormatter()) };
            AddPaginationHeader(response, GetPaginationHeaderString(request, routeName, page, pageSize, totalPages, count));
            return response;
        }

        /// The X-Pagination header value of a list given whole (one page; page size and count 0: not paged).
        public static string GetPaginationHeaderString(this HttpRequestMessage request, string routeName) => GetPaginationHeaderString(request, routeName, 0, 0, 1, 0);

        /// The X-Pagination header value with the values of the previous and next page's requests.
        public static string GetPaginationHeaderString(HttpRequestMessage request, string routeName, Dictionary<string, object> previousPageValues, Dictionary<string, object> nextPageValues, int totalPages, int totalCount) =>
            JsonConvert.SerializeObject(new { RouteName = routeName, PreviousPage = previousPageValues, NextPage = nextPageValues, TotalPages = totalPages, TotalCount = totalCount });

        /// The previous page's request values (null on the first page).
        public static Dictionary<string, object> GetPrevParams(int page, int pageSize) =>
            page > 0 ? new Dictionary<string, object> { ["page"] = page - 1, ["pageSize"] = pageSize } : null;

        /// The next page's request values (null on the last page).
        public static Dictionary<string, object> GetNextParams(int page, int pageSize, int totalPages) =>
            page < totalPages - 1 ? new Dictionary<string, object> { ["page"] = page + 1, ["pageSize"] = pageSize } : null;

        public static void AddPaginationHeader(HttpResponseMessage response, string paginationHeader)
        {
            response.Headers.Remove("X-Pagination");
            response.Headers.Add("X-Pagination", paginationHeader);
        }

        private static HttpResponseMessage Typed(HttpStatusCode status, string kind, object value)
        {
            var response = GetResponse(value, status);
            response.Headers.Add("WMSContentType", kind);
            return response;
        }

        /// The value as JSON with the given status, as GetResponse(object, status) answers.
        public static HttpResponseMessage GetResponse<T>(T value, HttpStatusCode status) => GetResponse((object)value, status);
    }
}
