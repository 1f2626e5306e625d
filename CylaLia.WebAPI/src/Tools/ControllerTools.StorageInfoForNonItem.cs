/*
 * Builds a sub-item with Id "StorageInfo" that lists where a transfer line's quantity is stored,
 * as one container per storage entry. With bins disabled or no bin allocations, it holds at most
 * one bin-less entry for the line quantity, less any sub-line quantity that carries a FromSUCode.
 * Otherwise it holds one entry per kept bin allocation. Each entry has the same property set, an
 * empty DistNumber, a SerialAbsEntry of -1 and a copy of the line's user fields.
 */
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            /// <summary>
            /// The includeOutFromSU flag chooses which sub-line sum is computed, and whether bin
            /// allocations carrying an OutFromSU property are kept.
            /// </summary>
            public SubBusinessItem AddStorageInfoForNonItem(CylaLia.Connection.WMSConnection conn, SubBusinessItemContainer line, bool binEnabled, bool includeOutFromSU = false)
            {
                SubBusinessItem subBusinessItem = new SubBusinessItem()
                {
                    Id = "StorageInfo",
                };

                // Only one of these two sums is computed on each call; the other stays 0.
                double OutFromSUQty = 0;
                double FromSUCodeQty = 0;

                if (includeOutFromSU)
                {
                    // Adds up Quantity over sub-lines whose OutFromSU property exists and is true.
                    OutFromSUQty = line.SubLines.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("OutFromSU")) && k.GetValue<bool>("OutFromSU")).Sum(s => s.Properties.GetValue<double>("Quantity"));
                }
                else
                {
                    // Adds up Quantity over sub-lines that have a non-empty FromSUCode. When
                    // includeOutFromSU is true this stays 0, so the bin-less entry gets the full
                    // line quantity.
                    FromSUCodeQty = line.SubLines.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("FromSUCode")) && !string.IsNullOrEmpty(k.GetValue<string>("FromSUCode"))).Sum(s => s.Properties.GetValue<double>("Quantity"));
                }

                // The bin-less path runs when bins are off or the line has no allocations, even if
                // bins are enabled.
                if (!binEnabled || line.BinAllocations.Count == 0)
                {
                    // For example, Quantity 10 with 4 from SU codes gives one entry of 6. If the
                    // whole 10 came from SU codes, nothing is added and the result has no
                    // containers.
                    if (line["Quantity"] - FromSUCodeQty > 0)
                    {
                        SubBusinessItemContainer container = new SubBusinessItemContainer();
                        container.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = string.Empty });
                        container.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = line["Quantity"] - FromSUCodeQty });
                        container.Properties.Add(new BusinessProperty { Name = "Quantity", Value = line["Quantity"] - FromSUCodeQty });
                        if (line.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnits")))
                        {
                            // Base-unit quantity is reduced by the same sub-line sum, and only
                            // when the line has that property.
                            container.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = line["QuantityBaseUnits"] - FromSUCodeQty });
                        }
                        // A value of -1 here and in SerialAbsEntry marks an entry with no bin or
                        // serial.
                        container.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = -1 });
                        container.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = -1 });
                        container.Properties.Add(new BusinessProperty { Name = "Location", Value = string.Empty });
                        container.Properties.Add(new BusinessProperty { Name = "LineId", Value = 0 });
                        container.UserFields.AddRange(line.UserFields);

                        subBusinessItem.Properties.Add(container);
                    }
                }
                else
                {
                    int lineId = 0;
                    // When includeOutFromSU is false, any allocation that has an OutFromSU
                    // property is skipped, whatever its value. When it is true, all allocations
                    // are kept.
                    foreach (SubBusinessItemContainer binAllocation in line.BinAllocations.Where(k => includeOutFromSU || (!includeOutFromSU && !k.Properties.Exists(z => z.Name.EqualsICIC("OutFromSU")))).ToList())
                    {
                        SubBusinessItemContainer container = new SubBusinessItemContainer();
                        container.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = string.Empty });
                        // SelectedQty, when present, takes the place of the allocation's full
                        // Quantity for both display and transfer quantity.
                        container.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = binAllocation.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? binAllocation["SelectedQty"] : binAllocation["Quantity"] });
                        container.Properties.Add(new BusinessProperty { Name = "Quantity", Value = binAllocation.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? binAllocation["SelectedQty"] : binAllocation["Quantity"] });

                        if (binAllocation.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnits")))
                            container.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = binAllocation["QuantityBaseUnits"] });

                        container.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = binAllocation["BinAbsEntry"] });
                        container.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = -1 });
                        container.Properties.Add(new BusinessProperty { Name = "Location", Value = binAllocation["BinCode"] });
                        // LineId numbers only the kept allocations, from 0 upward, so skipped ones
                        // leave no gaps.
                        container.Properties.Add(new BusinessProperty { Name = "LineId", Value = lineId });
                        container.UserFields.AddRange(line.UserFields);

                        subBusinessItem.Properties.Add(container);
                        lineId++;
                    }
                }
                // The result may hold no containers, so callers must handle an empty Properties
                // list.
                return subBusinessItem;
            }
        }
    }
}
