/*
 * Serves document series lists and the user's default series as JSON. Both list actions read a
 * TransactionWMS from the posted item, map it to a SAP object type, collect the series groups the
 * current user may use via PreparingAllowedGroups, fill both into a custom query template and run
 * it one page at a time. GetSeries also moves the user's default series to the top of its page and
 * builds previous/next values for the X-Pagination header, while GetDocumentSeries passes page and
 * size to the header directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using System.Web.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System;
using CylaLia.Connection;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.WebAPI.Controllers
{
	[TimeActionFilter]
	public class DocumentSeriesController : BaseController
	{
		/// <summary>
		/// Maps each permission key checked in PreparingAllowedGroups to the group code that goes
		/// into the query's allowed-group list; the SeriesGroup constants below repeat the same
		/// keys.
		/// </summary>
		private static Dictionary<string, int> seriesGroups = new Dictionary<string, int>()
		{
			{  "218", 1 },
			{  "219", 2 },
			{  "220", 3 },
			{  "221", 4 },
			{  "222", 5 },
			{  "223", 6 },
			{  "224", 7 },
			{  "225", 8 },
			{  "226", 9 },
			{  "227", 10}
		};

		/// <summary>
		/// Returns the group codes whose permission for the connection's user name reads "1" in its
		/// first field, e.g. if only the first and third keys read "1" the result is [1, 3]. The
		/// business object is disposed after all keys are checked.
		/// </summary>
		private List<int> PreparingAllowedGroups(WMSConnection conn)
		{
			var result = new List<int>();
			SBObob seriesBo = (SBObob)conn.Company.GetBusinessObject(BoObjectTypes.BoBridge);

			foreach (var seriesGroupPrp in seriesGroups)
			{
				var permission = seriesBo.GetSystemPermission(conn.Company.UserName, seriesGroupPrp.Key);
				var fields = permission.Fields;
				var field = fields.Item(0);

				string value = field.Value;
				if (value.Equals("1", StringComparison.InvariantCultureIgnoreCase))
					result.Add(seriesGroupPrp.Value);
			}

			seriesBo.Dispose();

			return result;

		}

		private const string SeriesGroup1 = "218";
		private const string SeriesGroup2 = "219";
		private const string SeriesGroup3 = "220";
		private const string SeriesGroup4 = "221";
		private const string SeriesGroup5 = "222";
		private const string SeriesGroup6 = "223";
		private const string SeriesGroup7 = "224";
		private const string SeriesGroup8 = "225";
		private const string SeriesGroup9 = "226";
		private const string SeriesGroup10 = "227";

		[HttpGet]
		[TimeActionFilter]
		[Route("api/documentseries/default/{documentType}")]
		public HttpResponseMessage GetDefaultSeriesForDocument(string documentType)
		{
			// The body is the series number that DocumentSeriesTool.DefaultSeriesForUer returns
			// for the given document type.
			var response = new HttpResponseMessage(HttpStatusCode.OK);

			response.Content = new ObjectContent<int>(DocumentSeriesTool.DefaultSeriesForUer(this.Connection, documentType), new JsonMediaTypeFormatter());
			return response;
		}

		[HttpPut]
		[Route("api/documentseries", Name = "DocumentSeries")]
		public HttpResponseMessage GetSeries(BusinessItem value)
		{
			int page;
			// A missing or non-numeric page query value leaves page at 0, since TryParse fails on
			// the null Value of the default pair that FirstOrDefault returns.
			int.TryParse(this.Request.GetQueryNameValuePairs().FirstOrDefault(prp => prp.Key == "page").Value, out page);
			var pageSize = 10;

			HttpResponseMessage response;
			var manager = CustomQueryManager.Manager;
			var conn = this.Request.GetWMSConnection();

			var transactionType = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];
			var sapObjectType = CylaLia.WebAPI.Tools.DocumentsTools.Common.Manager.GetSAPObjectType(transactionType);
			var allowedGroupsCode = this.PreparingAllowedGroups(conn);

			var query = manager.GetQuery(conn,
																this.Request,
																transactionType,
																QueryTypeEnum.GetDocumentSeries,
																value, null, null, value.UserFields, false);

			// The template takes {0} as the SAP object type and {1} as the comma-joined allowed
			// group codes, e.g. [1, 3] becomes "1,3".
			var formatedQuery = string.Format(query, sapObjectType, string.Join(",", allowedGroupsCode.ToArray()));

			int total, totalpages;
			// Passes page * pageSize and pageSize, so page 2 passes 20 and 10; total and
			// totalpages come back for the pagination header.
			var docs = this.Connection.ExecuteList(formatedQuery, out total, out totalpages, page * pageSize, pageSize);
			var defaultSeriesNumber = DocumentSeriesTool.DefaultSeriesForUer(conn, sapObjectType);

			// Only the current page is searched, so the default series is moved to index 0 only
			// when it falls within this page.
			if (docs.Exists(prp => prp.Header["Series"] == defaultSeriesNumber))
			{
				var defaultSeries = docs.Find(prp => prp.Header["Series"] == defaultSeriesNumber);
				docs.Remove(defaultSeries);
				docs.Insert(0, defaultSeries);
			}

			var previousPageValues = new Dictionary<string, object>();
			if (page > 0)
			{
							previousPageValues["page"] = page - 1;
							previousPageValues["pageSize"] = pageSize;
						}

						var nextPageValues = new Dictionary<string, object>();
						// With totalpages 3, pages 0 and 1 get next values and page 2 gets an
						// empty dictionary.
						if(page < totalpages - 1)
						{
							nextPageValues["page"] = page + 1;
							nextPageValues["pageSize"] = pageSize;
						}

						 response = new HttpResponseMessage(HttpStatusCode.OK);
						response.Content = new ObjectContent<List<SimpleBusinessItem>>(docs, new JsonMediaTypeFormatter());
						response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "DocumentSeries", previousPageValues, nextPageValues, totalpages, total));

						return response;
		}

		[HttpGet, HttpPut]
		[Route("api/documentseries/GetDocumentSeries", Name = "DocumentSeriesList")]
		public HttpResponseMessage GetDocumentSeries(BusinessItem value, int page = 0, int pageSize = 10)
		{
			// A missing body returns 400 before any connection or query work.
			if (value == null)
				return Request.CreateResponse(HttpStatusCode.BadRequest);

			var response = new HttpResponseMessage(HttpStatusCode.OK);
			var conn = Request.GetWMSConnection();


			var transactionType = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];
			var sapObjectType = CylaLia.WebAPI.Tools.DocumentsTools.Common.Manager.GetSAPObjectType(transactionType);
			var defaultSeriesNumber = DocumentSeriesTool.DefaultSeriesForUer(conn, sapObjectType);
			var allowedGroupsCode = this.PreparingAllowedGroups(conn);

			var query = CustomQueryManager.Manager.GetQuery(conn,
																																	Request,
																																	transactionType,
																																	QueryTypeEnum.GetDocumentSeries,
					value, null, null, value.UserFields, false);

			var formatedQuery = string.Format(query, sapObjectType, string.Join(",", allowedGroupsCode.ToArray()));

			int total, totalPages;
			var docs = this.Connection.ExecuteList(formatedQuery, out total, out totalPages, page * pageSize, pageSize);

			// Unlike GetSeries, no default series reordering is done and the raw page and pageSize
			// go to the header builder.
			response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "DocumentSeriesList", page, pageSize, totalPages, total));
			response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), docs.ToArray(), new JsonMediaTypeFormatter());

			return response;
		}
	}
}
