/*
 * Accepts an inventory transfer document by HTTP POST and saves it. The body must have a put-away
 * or a pick section. Header warehouse codes are copied onto pick rows that have neither code, and
 * pick rows with an empty bin allocation and an empty item code are removed. The document, changed
 * in place, then goes to InventoryTransferService. The same object is returned with 201 Created,
 * so the response shows the added codes and the removed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        public InventoryTransfersController() : base(false) { }

        [HttpPost]
        [Route(@"API/InventoryTransfers")]
        public HttpResponseMessage Post([FromBodyAttribute]BusinessItem BusinessItem)
        {
            // Validation, copying, pruning and saving all run inside this try, so an exception
            // from any of them becomes the response through PostResult(ex) rather than escaping
            // the action.
            try
            {
                // Only the presence of a section with a matching Id is checked, using EqualsICIC.
                // A body with an empty PickItems list still passes, and a body with neither
                // section gets 400 before anything is changed or saved.
                if (!(BusinessItem.SubItems.Exists(k => k.Id.EqualsICIC(ContainerItems.PutAwayItems)) || BusinessItem.SubItems.Exists(k => k.Id.EqualsICIC(ContainerItems.PickItems))))
                {
                    return PostResult(new Exception("Missing PutAwayItems and/or PickItems section"), HttpStatusCode.BadRequest);
                }

                if (BusinessItem.SubItems.Exists(k => k.Id.EqualsICIC(ContainerItems.PutAwayItems)))
                {
                    foreach (SubBusinessItemContainer PI in BusinessItem.SubItems.Find(k => k.Id.EqualsICIC(ContainerItems.PutAwayItems)))
                    {
                        string toWhsCode = PI.Properties.Exists(pr => pr.Name.Equals(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToWhsCode), StringComparison.InvariantCultureIgnoreCase)) &&
                            (!string.IsNullOrEmpty(Convert.ToString(PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToWhsCode)])) || (PI.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU))) && PI.Properties.GetValue<bool>(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU)))) || (PI.GetValue<string>("ItemType") == "IT") ? Convert.ToString((object)PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToWhsCode)]) : "";

                        string toBinCode = PI.Properties.Exists(pr => pr.Name.Equals(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinCode), StringComparison.InvariantCultureIgnoreCase)) &&
                            (!string.IsNullOrEmpty(Convert.ToString(PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinCode)])) || (PI.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU))) && PI.Properties.GetValue<bool>(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU)))) || (PI.GetValue<string>("ItemType") == "IT") ? Convert.ToString((object)PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinCode)]) : "";

                        string toBinAbsEntry = PI.Properties.Exists(pr => pr.Name.Equals(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinAbs), StringComparison.InvariantCultureIgnoreCase)) &&
                            (!string.IsNullOrEmpty(Convert.ToString(PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinAbs)])) || (PI.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU))) && PI.Properties.GetValue<bool>(Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ItemsOutOfSU)))) || (PI.GetValue<string>("ItemType") == "IT") ? Convert.ToString((object)PI.Properties[Properties.GetPropertyName<IContainer.PutAwayItems>(o => o.ToBinAbs)]) : "";
                    }
                }

                if (BusinessItem.SubItems.Exists(k => k.Id.EqualsICIC(ContainerItems.PickItems)))
                {
                    // The pick warehouse codes come from the document header, not from the rows.
                    // The result is the header value upper-cased when the property exists and is
                    // non-empty or ItemsOutOfSU is true, otherwise an empty string. For example, a
                    // header FromWhsCode of "wh01" gives "WH01", and a missing property gives "".
                    string fromWhsCode = BusinessItem.Properties.Exists(pr => pr.Name.Equals(Properties.GetPropertyName<IContainer.PickItems>(o => o.FromWhsCode), StringComparison.InvariantCultureIgnoreCase)) && (!string.IsNullOrEmpty(Convert.ToString(BusinessItem.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.FromWhsCode)])) || (BusinessItem.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PickItems>(o => o.ItemsOutOfSU))) && BusinessItem.Properties.GetValue<bool>(Properties.GetPropertyName<IContainer.PickItems>(o => o.ItemsOutOfSU)))) ? Convert.ToString((object)BusinessItem.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.FromWhsCode)]).ToUpper() : "";

                    string toWhsCode = BusinessItem.Properties.Exists(pr => pr.Name.Equals(Properties.GetPropertyName<IContainer.PickItems>(o => o.ToWhsCode), StringComparison.InvariantCultureIgnoreCase)) && (!string.IsNullOrEmpty(Convert.ToString(BusinessItem.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.ToWhsCode)])) || (BusinessItem.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PickItems>(o => o.ItemsOutOfSU))) && BusinessItem.Properties.GetValue<bool>(Properties.GetPropertyName<IContainer.PickItems>(o => o.ItemsOutOfSU)))) ? Convert.ToString((object)BusinessItem.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.ToWhsCode)]).ToUpper() : "";

                    foreach (SubBusinessItemContainer PI in BusinessItem.SubItems.Find(k => k.Id.EqualsICIC(ContainerItems.PickItems)))
                    {
                        // A row is filled only when it has neither FromWhsCode nor ToWhsCode. A
                        // row that carries just one of them keeps it and does not get the other,
                        // so rows that already name a warehouse keep their own value.
                        if (!PI.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PickItems>(o => o.FromWhsCode))) && !PI.Properties.Exists(k => k.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PickItems>(o => o.ToWhsCode))))
                        {
                            // The header values are added as they were computed, so a row can
                            // receive empty strings when the header had no usable code.
                            PI.Properties.Add(Properties.GetPropertyName<IContainer.PickItems>(o => o.FromWhsCode), fromWhsCode, 1);
                            PI.Properties.Add(Properties.GetPropertyName<IContainer.PickItems>(o => o.ToWhsCode), toWhsCode, 1);
                        }
                    }
                }

                #region If SKU is empty delete batch items that allocation is empty.

                // The pick section is looked up here by indexer, separately from the Exists checks
                // above. Pruning only runs when that lookup returns a section.
                if (BusinessItem.SubItems[ContainerItems.PickItems] != null)
                {
                      // A row is selected only when all of these hold: BinAllocation exists, is
                      // not null and prints as "{}", and an ItemCode property exists and is
                      // exactly "". The ItemCode name match here is case-sensitive, unlike the
                      // EqualsICIC matches elsewhere. ToList builds the selection in full before
                      // anything is removed from the collection being queried.
                      var scannedSkus =
                        BusinessItem
                            .SubItems[ContainerItems.PickItems]
                            .Where(k => k.Properties.Exists(p => p.Name.EqualsICIC(Properties.GetPropertyName<IContainer.PickItems>(o => o.BinAllocation)))) 
                            .Where(k => k.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.BinAllocation)] != null
                                        && k.Properties[Properties.GetPropertyName<IContainer.PickItems>(o => o.BinAllocation)].ToString() == "{}"
                                        && k.Properties.Exists(p => p.Name == "ItemCode") && k.Properties["ItemCode"].ToString() == "")
                            .ToList();

                    // The loop runs one-based, removing scannedSkus[i - 1], so each selected row
                    // is removed once. For three selected rows, indexes 0, 1 and 2 are removed.
                    for (int i = 1; i <= scannedSkus.Count; i++)
                    {
                      BusinessItem.SubItems[ContainerItems.PickItems].Remove(scannedSkus[i - 1]);
                    }
                }

                #endregion If SKU is empty delete batch items that allocation is empty.

                // Saving happens after the warehouse codes are added and the rows are pruned, so
                // the stored document includes both changes.
                new InventoryTransferService(Connection).SaveDocument(BusinessItem);

                return PostResult(BusinessItem, HttpStatusCode.Created);
            }
            catch (Exception ex)
            {
                // This overload receives no status code; the response status for a failure is
                // decided inside PostResult.
                return PostResult(ex);
            }
        }
    }
}
