using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.DTO.SAPStaging
{
    /// A bin allocation of a staged pick: BaseEntry the ERP's batch or serial number (its AbsEntry), BaseLineNumber the allocation's base line.
    public class StagedAllocation
    {
        public int BaseEntry { get; set; }
        public int BaseLineNumber { get; set; }
    }

    /// A batch or serial number picked for the production order's issue and not posted yet: BaseEntry is the ERP's number it was picked
    /// as (its AbsEntry); IsNonManaged when the ERP manages no such number of the item.
    public abstract class StagedPick
    {
        public string ItemCode { get; set; }
        public bool IsNonManaged { get; set; }
        public int BaseEntry { get; set; }
        internal List<StagedAllocation> Allocations { get; } = new List<StagedAllocation>();
    }

    public class StagedBatch : StagedPick
    {
        public string BatchNumber { get; set; }
        public List<StagedAllocation> Batches => Allocations;
    }

    public class StagedSerial : StagedPick
    {
        public string SerialNumber { get; set; }
        public List<StagedAllocation> Serials => Allocations;
    }
}
