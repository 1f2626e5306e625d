/*
 * Values of a unit created by a push; a null SSCC or CardCode is saved as an empty string.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// A new storage unit's values.
    public class CreateSUOptions : SUActionOptions
    {
        public string SSCC { get; set; }
        public BusinessProperties UserFields { get; set; }
        public string CardCode { get; set; }
        public double NetWgt { get; set; }
        public double GrossWgt { get; set; }
    }
}
