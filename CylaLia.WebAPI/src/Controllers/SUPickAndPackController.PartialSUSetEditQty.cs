/*
 * Prepares a storage-unit item for editing the quantity of one of its lines. The parent document
 * and the SU come from the posted placeholder, with the SU falling back to the session copy when
 * the posted entry is null. The chosen SU line is found by its WMS line number, and its item data
 * and on-screen quantity are copied onto the SU header. Previous, open and, for picking,
 * already-picked quantities are then derived from the parent document. Finally the SU-line-scanned
 * checkpoint validation runs over the enriched SU, which is returned.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Transactions;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class SUPickAndPackController : BaseController
    {
        [HttpPut, HttpGet, Route("api/supickandpack/partialsu/seteditqty")]
        public IHttpActionResult EditSUPartialLineQty(BusinessItemPlaceholder items, [FromUri]string biUID, int wmsLineNum = -1, string parentUid = "", double quantity = 0)
        {
            // Position 0 of the placeholder list is read as the parent document and position 1 as
            // the SU, so the posted list needs at least two entries.
            BusinessItem parentBusinessItem= items.BusinessItems[0];
            BusinessItem biSU = items.BusinessItems[1];
            if (biSU == null)
                biSU = Session.Get<BusinessItem>(biUID);

            if (wmsLineNum != -1)
            {
                // Lines are searched only in the SU's first child collection.
                var line = ((List<SubBusinessItem>)biSU.Childs)[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == wmsLineNum);
                var itemDetails = Connection.GetItemDetails(line.GetValue<string>("ItemCode"));

                // The SelectedQty of the line is used when non-zero, otherwise its Quantity, and a
                // non-zero quantity argument overrides both; for example SelectedQty 0, Quantity
                // 12 and quantity 5 give 5.
                double screenQty = (line["SelectedQty"] != 0) ? line["SelectedQty"] : line["Quantity"];
                if (!(quantity == 0))
                    screenQty = quantity;
                // Serialization is on when the item header value equals "Y" in any letter case;
                // the throw comes before any SU header value is written.
                bool enabled = itemDetails.Header["SerializationEnabled"].ToString().Equals("Y", StringComparison.InvariantCultureIgnoreCase);
                if (enabled)
                    throw new Exception(Translator.Translate("To add this serialization index add whole SU to the document"));

                biSU["Quantity"] = screenQty;
                biSU["WMSLineNum"] = wmsLineNum;

                biSU["EditBatchQty"] = true;
                biSU["ItemCode"] = line["ItemCode"];
                biSU["ItemName"] = line["ItemName"];
                biSU["UoM"] = line["UoM"];
                biSU["StockQuantity"] = line["Quantity"];
                biSU["SerializationEnabled"] = enabled;
                biSU["DistNumber"] = line["DistNumber"];
                biSU["SerializationDataSelected"] = false;
                double remainingQty = 0;
                double previousQty = 0;

                if (parentBusinessItem!=null)
                {
                    // An empty child list gets one empty entry so the index 0 reads below work; a
                    // null child list is left untouched.
                    if (parentBusinessItem.Childs!=null && ((List<SubBusinessItem>)parentBusinessItem.Childs).Count==0)
                        ((List<SubBusinessItem>)parentBusinessItem.Childs).Add(new SubBusinessItem());
                    // Previous and open quantities are taken from the parent only when the SU
                    // header carries ParentWMSLineNum; otherwise both stay 0 here.
                    if (((BusinessItemBase)biSU).Header.Where(pr => pr.Name.Equals("ParentWMSLineNum", StringComparison.InvariantCultureIgnoreCase)).Count()>0)
                    {
                        int parentLineNum = ((BusinessItemBase)biSU).Header.GetValue<int>("ParentWMSLineNum");
                        var lineSource = ((List<SubBusinessItem>)parentBusinessItem.Childs)[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == parentLineNum);
                        if (lineSource!=null)
                        {
                            previousQty = lineSource["Quantity"];
                            remainingQty = lineSource.GetRemainingQuantity();
                        } else
                        {
                            // With no parent line matching that number, all parent lines of the
                            // same item code (case-insensitive) are summed, so lines of Quantity 3
                            // and 4 give a previous quantity of 7.
                            previousQty = ((List<SubBusinessItem>)parentBusinessItem.Childs)[0].Properties.Where(ln => ln["ItemCode"].Equals(line["ItemCode"], StringComparison.InvariantCultureIgnoreCase)).Sum(l => l.Properties.GetValue<double>("Quantity"));
                            remainingQty = ((List<SubBusinessItem>)parentBusinessItem.Childs)[0].Properties.Where(ln => ln["ItemCode"].Equals(line["ItemCode"], StringComparison.InvariantCultureIgnoreCase)).Sum(l => l.Properties.GetValue<double>("OpenQuantity"));
                        }
                    }
                    
                }

                // A previous quantity still at 0 falls back to the SU line's own SelectedQty.
                if (previousQty==0)
                    previousQty = line["SelectedQty"];
                biSU["OpenQuantity"] = remainingQty;
                biSU["PreviousQuantity"] = previousQty;
                // This item is passed to the validation; it only gets a header for picking and
                // otherwise goes in empty.
                var remainingBI = new BusinessItem();


                // The picked quantity is filled in only for picking. This cast and the
                // TransactionWMS fallback below both read parentBusinessItem only when it is not null.
                if (parentBusinessItem != null && ((BusinessItem)parentBusinessItem).GetValue<TransactionWMS>("TransactionWMS") == TransactionWMS.Picking)
                {
                    BusinessProperties hprop = new BusinessProperties();
                    hprop.Add(new BusinessProperty() { Name = "PickOrderDocEntry", Value = parentBusinessItem.GetValue<int>("DocEntry") });
                    hprop.Add(new BusinessProperty() { Name = "LineNum", Value = biSU.GetValue<int>("ParentWMSLineNum", -1) });
                    ((BusinessItemBase)remainingBI).Header = hprop;

                    // The license plate is matched by SUCode, ignoring case.
                    var lp = parentBusinessItem.LicensePlates.FirstOrDefault(lpl => ((BusinessItem)lpl).GetValue<string>("SUCode", null).EqualsICIC(biSU.GetValue<string>("SUCode", null)));
                    if (lp == null)
                        biSU["PickedQuantity"] = 0d;
                    else
                    {
                        // When every line of the plate's first child carries WMSLineNum, the line
                        // is matched by that value; otherwise the SU's WMSLineNum serves as a
                        // position, and a missing value of -1 yields null.
                        var su = ((List<SubBusinessItem>)((BusinessItem)lp).Childs)[0].Properties.All(k => k.Properties.Exists(z => z.Name.EqualsICIC("WMSLineNum"))) ? ((List<SubBusinessItem>)((BusinessItem)lp).Childs)[0].Properties.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == biSU.GetValue<int>("WMSLineNum", -1)) : ((List<SubBusinessItem>)((BusinessItem)lp).Childs)[0].Properties.ElementAtOrDefault(biSU.GetValue<int>("WMSLineNum", -1));
                        // Picked quantity is the sum of SelectedQty over the matched line's
                        // sub-lines, or 0 when no line matched.
                        biSU["PickedQuantity"] = (su != null) ? su.SubLines.Sum(sl => sl.GetValue<double>("SelectedQty", 0)) : 0d;
                    }
                }
                // These three header values are set only when absent, so values already on the SU
                // are kept; TransactionWMS is inherited from the parent.
                if (parentBusinessItem != null && !((BusinessItemBase)biSU).Header.Any(prp => prp.Name.Equals("TransactionWMS")))
                    biSU["TransactionWMS"] = parentBusinessItem["TransactionWMS"];
                if (!((BusinessItemBase)biSU).Header.Any(prp => prp.Name.Equals("BlockChangeQtyManual")))
                    biSU["BlockChangeQtyManual"] = false;
                if (!((BusinessItemBase)biSU).Header.Any(prp => prp.Name.Equals("UpDownAlignQtyBox")))
                    biSU["UpDownAlignQtyBox"] = 4;
                // Validation runs after every header value is in place and also receives the raw
                // SU line.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)biSU["TransactionWMS"], CheckPointTypeEnum.SUPickAndPackLineScanned, (BusinessItem)biSU, remainingBI, line);
                return Content(HttpStatusCode.OK, (BusinessItem)biSU);
            }
            // Without a WMS line number the SU is left unchanged and 204 is returned.
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
