using System.Collections.Generic;

namespace CylaLia.WMS.API.DocumentsServices
{
    /// Where a receipt pallet goes: ToWhsCode/ToBinAbs for all its lines, or Lines for the pallet lines named there only.
    public class PutAwayModel
    {
        public string ToWhsCode { get; set; }
        public int ToBinAbs { get; set; }
        public List<PutAwayModelLine> Lines { get; set; } = new List<PutAwayModelLine>();
    }
}
