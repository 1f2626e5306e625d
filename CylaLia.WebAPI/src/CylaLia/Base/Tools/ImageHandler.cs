using System.Drawing;
using ZXing;
using ZXing.Common;

namespace CylaLia.Base.Tools
{
    /// Barcode pictures for screens and labels, drawn with ZXing.Net.
    public static class ImageHandler
    {
        /// The text as a barcode of the given BarCodeType (EAN128: GS1-128, i.e. Code 128 with FNC1), width x height pixels, margin in modules.
        public static Image CreateEANImage(string text, int type, int width, int height, int margin)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = width, Height = height, Margin = margin, GS1Format = type == (int)BarCodeType.EAN128 }
            };
            return writer.Write(text ?? "");
        }
    }
}
