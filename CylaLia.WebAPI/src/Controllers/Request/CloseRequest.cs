using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers.Request
{
    /// The body of api Close: the unit's values (Close, with its Code), the plates inside it to update and how to close.
    public class CloseRequest
    {
        public Dictionary<string, object> Close { get; set; }
        public List<LicensePlate> LicensePlates { get; set; }
        public bool Switch { get; set; }
        public bool SwitchRemove { get; set; }
    }
}
