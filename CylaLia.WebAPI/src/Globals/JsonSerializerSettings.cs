using Newtonsoft.Json;

namespace CylaLia.WebAPI.Globals
{
    /// How the add-on's web API calls read their "Data": ignoring fields the records don't have and missing values.
    public static class JsonSerializerSettings
    {
        public static Newtonsoft.Json.JsonSerializerSettings Settings { get; } = new Newtonsoft.Json.JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
