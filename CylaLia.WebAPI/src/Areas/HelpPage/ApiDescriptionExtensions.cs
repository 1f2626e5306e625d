/*
 * Builds a URI-safe identifier for a help-page API entry from its HTTP method and relative path:
 * path separators become hyphens, route braces are dropped and query parameter names are appended.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Http;
using System.Web.Http.Description;

namespace CylaLia.WebAPI.Areas.HelpPage
{
    public static class ApiDescriptionExtensions
    {
        // Generates an URI-friendly ID for the ApiDescription. E.g. "Get-Values-id_name" instead of "GetValues/{id}?name={name}"
        public static string GetFriendlyId(this ApiDescription description)
        {
            string path = description.RelativePath;
            string[] urlParts = path.Split('?');
            string localPath = urlParts[0];
            string queryKeyString = null;
            if (urlParts.Length > 1)
            {
                string query = urlParts[1];
                string[] queryKeys = System.Web.HttpUtility.ParseQueryString(query).AllKeys;
                queryKeyString = string.Join("_", queryKeys);
            }

            StringBuilder friendlyPath = new StringBuilder();
            friendlyPath.AppendFormat("{0}-{1}",
                description.HttpMethod.Method,
                localPath.Replace("/", "-").Replace("{", string.Empty).Replace("}", string.Empty));
            // Only a path with a query part gets the underscore suffix. GET on
            // "api/Values/{id}?name={name}" yields "GET-api-Values-id_name", and a query key such
            // as "a.b" becomes "a-b".
            if (queryKeyString != null)
            {
                friendlyPath.AppendFormat("_{0}", queryKeyString.Replace('.', '-'));
            }

            return friendlyPath.ToString();
        }
    }
}
