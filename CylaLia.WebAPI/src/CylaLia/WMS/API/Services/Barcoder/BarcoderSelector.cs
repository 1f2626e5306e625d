using CylaLia.Barcode.Decoder;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.WMS.API.Services.Barcoder
{
    public static class BarcoderSelector
    {
        /// The decoder for one scan: a copy of the terminal's decoder (so parallel scans don't share state), else the configured default.
        public static BarcodeDecoder SelectBarcoder(this BarcodeDecoder decoder, ScannerPlaceholder scannerData, string token, bool isHana) =>
            decoder?.Clone() ?? BarcodeFactory.CreateDecoder(WMSConfiguration.Manager.DecoderType, "", "", "");
    }
}
