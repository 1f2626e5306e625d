using System.Collections.Generic;
using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// One pushed delta and the storage-unit actions recorded for it.
    public class PickAndPackActivity
    {
        public PickAndPackDelta Delta { get; set; }
        public List<StorageUnitAction> StorageUnitActions { get; set; } = new List<StorageUnitAction>();
    }
}
