/*
 * Adds display properties to each sub-line of a pick receipt container: a highlight flag, a WMS
 * line number copied from LineId, a formatted quantity string and a location. The location is the
 * bin of the allocation whose LineId matches the sub-line, or otherwise the container's warehouse
 * code. Highlighted, WMSLineNum and Location are added only when absent, so existing values stay.
 */
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
  public partial class PickReceiptsController : BaseController
  {
    private void UpdateProperties(SubBusinessItemContainer line)
    {
      line.SubLines.ForEach(
          item =>
          {
            if (!item.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
              item.Properties.Add(new BusinessProperty()
              { Name = "Highlighted", Value = true });



            if (!item.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
              item.Properties.Add(new BusinessProperty()
              { Name = "WMSLineNum", Value = item.Properties.GetValue<int>("LineId") });

            // The quantity is formatted with the configured quantity number format.
            item.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = item.Properties["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) });

            if (!item.Properties.Exists(prp => prp.Name.Equals("Location")))
            {
              if (item.Properties.Exists(w => w.Name.EqualsICIC("LineId")) &&
                  line.BinAllocations.Exists(prp => prp.Properties["LineId"] == item.Properties["LineId"]))
              {
                // Takes the first allocation with the same LineId and looks up its bin code
                // through the connection using BinAbsEntry.
                var bAllocation = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == item.Properties["LineId"]);
                item.Properties.Add(new BusinessProperty() { Name = "Location", Value = this.Connection.BinCode(bAllocation.GetValue<int>("BinAbsEntry")) });
              }
              else
              {
                // Used when the sub-line has no LineId or no allocation shares it.
                item.Properties.Add(new BusinessProperty() { Name = "Location", Value = line["WhsCode"] });
              }
            }
          });
    }
  }
}
