using System.Globalization;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.ApplicationDescription
{
    /// The client's start screen (Start.xml): its forms and icons, with the company's formats and scanner settings added by the service.
    public class CT_Application
    {
        public InitializationDescription Initialization { get; set; } = new InitializationDescription();
        public FormDescription[] Forms { get; set; } = new FormDescription[0];
        public string TwoLetterISOLanguageName { get; set; }
        public string BarcodeDecoder { get; set; }
        public string[] BarcodeDecoderPrefixes { get; set; }
        public string TimeFormat { get; set; }
        public string DateFormat { get; set; }
        public string DateSeparator { get; set; }
        public int QuantityPrecision { get; set; }
        public string QuantityPrecisionFormat { get; set; }
        [XmlIgnore]
        public NumberFormatInfo QtyNumberFormatInfo { get; set; }
        public int ClientTimeOutSecond { get; set; }
        public int TwoDigitYearMax { get; set; }
    }
}
