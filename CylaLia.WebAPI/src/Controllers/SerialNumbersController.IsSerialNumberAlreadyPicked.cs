/*
 * Checks whether a serial number already appears in a business item's first child, searching both
 * the sub-lines and the serial-number entries of that child's properties.
 */
using System;
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;


namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : BaseController
    {

        public bool IsSerialNumberAlreadyPicked(BusinessItem value, string serialNumber)
        {
            // An item with no children has nothing picked, so the result is false.
            if (value.Childs.Count == 0)
                return false;
            else
            {
                bool found = false;
                // Only the first child is searched; later children are never examined.
                var properties = value.Childs[0].Properties;
                // If any sub-line carries a DistNumber property, sub-lines are matched on
                // DistNumber, otherwise on SerialNumber; matching ignores case, so "ab1" equals
                // "AB1".
                if (properties.Exists(p => p.SubLines.Exists(sl => sl.Properties.Exists(slP => slP.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)))))
                {
                    found = properties.Exists(p => p.SubLines.Exists(sl => sl.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase)));
                }
                else
                    found = properties.Exists(p => p.SubLines.Exists(sl => sl.Properties.GetValue<string>("SerialNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase)));

                // Serial-number entries get the same DistNumber-or-SerialNumber choice, made
                // independently of the sub-line choice, and their result is OR-ed with it.
                if (properties.Exists(p => p.SerialNumbers.Exists(sn => sn.Properties.Exists(slP => slP.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)))))
                    found = found || properties.Exists(p => p.SerialNumbers.Exists(sn => sn.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase)));
                else
                    found = found || properties.Exists(p => p.SerialNumbers.Exists(sn => sn.Properties.GetValue<string>("SerialNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase)));

                return found;
            }
        }

    }
}
