// Stand-in for the help page scaffold's configuration extensions (the ASP.NET Web API help page area is
// not in the repository): keeps the samples set per media type in the configuration's properties.
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Web.Http;

namespace CylaLia.WebAPI.Areas.HelpPage
{
    public static class HelpPageConfigurationExtensions
    {
        private const string SamplesKey = "HelpPage.SamplesForMediaType";

        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            var samples = (Dictionary<string, object>)config.Properties.GetOrAdd(SamplesKey, k => new Dictionary<string, object>());
            samples[mediaType.MediaType] = sample;
        }
    }
}
