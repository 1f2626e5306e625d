using CylaLia.WebAPI.Controllers;

using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Areas.HelpPage
{
    /// <summary>
    /// Use this class to customize the Help Page.
    /// For example you can set a custom <see cref="System.Web.Http.Description.IDocumentationProvider"/> to supply the documentation
    /// or you can provide the samples for the requests/responses.
    /// </summary>
    public static class HelpPageConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // For application/bson the help page shows this fixed text in place of a generated
            // sample.
            config.SetSampleForMediaType(
                    new TextSample("Binary JSON content. See http://bsonspec.org for details."),
                    new MediaTypeHeaderValue("application/bson"));


        }
    }
}
