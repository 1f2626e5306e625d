using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Checks of values pick lists are searched by.
    public static class PickListValidator
    {
        /// An SSCC is 18 digits with a right GS1 check digit.
        public static void ValidateSSCC(string sscc)
        {
            if (sscc == null || sscc.Length != 18 || !sscc.All(char.IsDigit) || !BarcodeDecoder.CheckDigitValid(sscc)) throw new CylaLiaBadRequestException("SSCC");
        }
    }
}
