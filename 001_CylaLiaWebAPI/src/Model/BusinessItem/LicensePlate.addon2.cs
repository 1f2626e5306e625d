using CylaLia.Configuration;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class LicensePlate
    {
        /// A unit of a storage unit header item (its values shared): its code is the item's UnitNum when it has no SUCode.
        public LicensePlate(BusinessItem source, IConfigurationService configurationService) : this(source)
        {
            ConfigurationService = configurationService;
            if (string.IsNullOrEmpty(SUCode) && !string.IsNullOrEmpty(source.GetValue<string>("UnitNum"))) SUCode = source.GetValue<string>("UnitNum");
        }

        [JsonIgnore] public IConfigurationService ConfigurationService { get; }
    }
}
