using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.BusinessHandler
{
    /// How a bin action moves a line's stock: into the bin (from the line's own bins), or with release out of it back to the line's first bin.
    /// validateOnly: the action is checked and prepared, nothing is posted.
    public class BinActionManager
    {
        public BinActionManager(bool release, bool validateOnly)
        {
            Release = release;
            ValidateOnly = validateOnly;
        }

        public bool Release { get; }
        public bool ValidateOnly { get; }

        /// The line's move as a put-away line of a stock transfer within its warehouse (ToBinAbs the target bin; the source its bin allocations, else BinAbs).
        public SubBusinessItemContainer Move(SubBusinessItemContainer line, int binAbs)
        {
            var move = new SubBusinessItemContainer();
            move["ItemCode"] = line.GetValue<string>("ItemCode");
            move["Quantity"] = line.GetValue<double>("Quantity");
            move["WhsCode"] = line.GetValue<string>("WhsCode");
            move["ToWhsCode"] = line.GetValue<string>("WhsCode");
            if (Release)
            {
                move["BinAbs"] = binAbs;
                move["ToBinAbs"] = line.BinAllocations.Select(b => b.GetValue<int>("BinAbsEntry")).FirstOrDefault();
            }
            else
            {
                move["ToBinAbs"] = binAbs;
                move.BinAllocations.AddRange(line.BinAllocations);
            }
            return move;
        }
    }
}
