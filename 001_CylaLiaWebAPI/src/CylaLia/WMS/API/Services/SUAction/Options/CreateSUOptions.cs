using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// Options of a push that creates a new (empty) storage unit for a pick and pack document.
    public class CreateSUOptions : SUActionOptions
    {
        public string SSCC { get; set; }
        public BusinessProperties UserFields { get; set; }
        public string CardCode { get; set; }
        public double NetWgt { get; set; }
        public double GrossWgt { get; set; }
    }
}
