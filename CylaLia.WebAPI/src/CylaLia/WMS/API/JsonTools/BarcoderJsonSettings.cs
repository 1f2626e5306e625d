using CylaLia.WMS.API.Barcoder;
using Newtonsoft.Json;

namespace CylaLia.WMS.API.JsonTools
{
    public static class BarcoderJsonSettings
    {
        /// Decoders with their rules: each rule written and read with its class in "$type".
        public static JsonSerializerSettings GetJsonSettings() =>
            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Converters = { new NewtonsoftInterfaceJsonConverter<IBarcodeProcessingRule>() } };
    }
}
