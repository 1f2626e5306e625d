// Stand-in for the label printing server's data contracts (CTLabel web API, not to be had): one extra parameter of a print request.
namespace CylaLia.LabelPrinting.WebApiData
{
    public class DictionaryKeyValue
    {
        public string ParameterKey { get; set; }
        public string ParameterType { get; set; }
        public string ParameterValue { get; set; }
    }
}
