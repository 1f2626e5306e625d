/*
 * Handles return-document operations over HTTP by editing a BusinessItem tree and sending it back
 * through Helpers.PrepareResposne. PostCompleteDocument works out each line's end bin location
 * from the warehouse's replenishment mode, checks it, and copies it to ToBinCode and to the line's
 * serials. PostAddItem and the route-only PatchAddItem build license-plate entries themselves. The
 * other PatchAddItem overloads and PatchAddItems read route, form or batch input and pass it to
 * PatchAddItemInternal, which draws quantity from matching BinLocations rows and appends entries
 * to the first child collection. The actions catch exceptions and turn them into error responses,
 * using 400 or 409 for known business failures.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model;
using CylaLia.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using System.Web;
using System.Collections.Specialized;
using WmsApi = CylaLia.WMS.API;
using Newtonsoft.Json;
using BL = CylaLia.BaseLayer;
using System.Net.Http;
using System.Net;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : CylaLia.Base.BaseController
    {

        /// <summary>
        /// Returns an informational HTML page naming this controller, with status 200; it reads no
        /// request data.
        /// </summary>
        public HttpResponseMessage Get()
        {
            return Helpers.PrepareInfoHtmlResposne(this.GetType().Name, HttpStatusCode.OK);
        }

        public HttpResponseMessage PostCompleteDocument(BusinessItem bi)
        {
            try
            {
                // The warehouse property decides which end-bin-location mode applies to the
                // replenishment process.
                var warehouse = BusinessItemSecurityHelper.GetBusinessProperty(bi, "Warehouse");
                var mode = BusinessItemSecurityHelper.GetEndBinLocationMode(warehouse, BusinessItemSecurityHelper.BusinessProcessType.Replenishment);
                // Only Find changes the behaviour below. None, Assign and FindGenerated, and the
                // empty string left by an unmatched mode, all go straight to the checking loop.
                string action = "";
                switch (mode)
                {
                    case BusinessItemSecurityHelper.BinLocationMode.DoNotCheckBinLocation:
                        action = BusinessItemSecurityHelper.WarehouseAction.None;
                        break;
                    case BusinessItemSecurityHelper.BinLocationMode.UseAssignCheckList:
                        action = BusinessItemSecurityHelper.WarehouseAction.Assign;
                        break;
                    case BusinessItemSecurityHelper.BinLocationMode.UseFindByGenerationLogic:
                        action = BusinessItemSecurityHelper.WarehouseAction.FindGenerated;
                        break;
                    case BusinessItemSecurityHelper.BinLocationMode.UseFindWithWindow:
                        action = BusinessItemSecurityHelper.WarehouseAction.Find;
                        break;
                }

                // Only first-child rows that already carry a WMSLocation take part. The query is
                // lazy, so each foreach runs it again and sees the locations written by the Find
                // branch.
                var lines = bi.Childs[0].Where(el => !el.Properties.GetValue<string>("WMSLocation").IsNullOrEmptyOrWhiteSpace());

                if (string.Equals(action, BusinessItemSecurityHelper.WarehouseAction.Find, StringComparison.InvariantCultureIgnoreCase))
                {
                    int findType;
                    var endBinLocation = BusinessItemSecurityHelper.GetFindBinLocation(warehouse, BusinessItemSecurityHelper.BusinessProcessType.Replenishment, out findType);

                    // A findType of 1 looks the location up as a source bin; any other value
                    // treats it as a target bin.
                    var isSource = findType == 1;
                    StringName sn = BusinessHelper.GetBinLocation(endBinLocation, isSource ? BusinessHelper.BinLocationType.Source : BusinessHelper.BinLocationType.Target);

                    foreach (var line in lines)
                    {
                        // uTC_WMSLevel1 is one-based: a line at level 1 takes Sublevels[0], and a
                        // line at level 3 takes Sublevels[2].
                        var newLoc = sn.Sublevels[line.Properties.GetValue<int>("uTC_WMSLevel1") - 1];
                        line.Properties.SetValue("WMSLocation", newLoc);
                    }

                }

                foreach (var line in lines)
                {
                    var endLoca = line.Properties.GetValue<string>("WMSLocation");
                    // The location is validated as a target bin. If this raises a
                    // BusinessLogicException, the first handler below answers 409.
                    BusinessHelper.CheckBinLocation(warehouse, endLoca, BusinessHelper.BinLocationType.Target, null);
                    line.Properties.SetValue("ToBinCode", endLoca);

                    // Lines without a Serials collection skip both the serial update and the
                    // license-plate cleanup below.
                    if (line["Serials"] == null) continue;

                    // Every serial of the line moves to the line's end location.
                    foreach (var serial in line["Serials"]) 
                        serial.Properties.SetValueWithCheckOnlyChanged("WMSLocation", endLoca);
                    
                    // When the header has no LicensePlate but a LicensePlates collection exists,
                    // each plate loses the first-child entry matching a line's WMSLineNum and
                    // ItemCode.
                    if (bi.Properties.GetValue<string>("LicensePlate").IsNullOrEmptyOrWhiteSpace()
                        && bi.Childs["LicensePlates"] != null)
                        foreach (var line2 in bi.Childs[0])
                        {
                            var wmsLineNum = line2.Properties.GetValue<int>("WMSLineNum");
                            var itemCode = line2.Properties.GetValue<string>("ItemCode");


                            // The predicate always returns false, so FirstOrDefault visits every
                            // plate and yields null; it is called only for the removal it
                            // performs. Each plate drops at most one matching entry per line.
                            bi.Childs["LicensePlates"].FirstOrDefault(stu =>
                            {
                                var temp = stu.Childs[0].Properties.Where(p => p["WMSLineNum"] == wmsLineNum && p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                if (temp != null) stu.Childs[0].Properties.Remove(temp);
                                return false;
                            });
                        }
                }

                // Tags the returned item with the replenishment process type before it is
                // serialised.
                bi.Properties.SetValue("_MODE", BusinessItemSecurityHelper.BusinessProcessType.Replenishment);
                return Helpers.PrepareResposne(bi);
            }
            catch (BusinessLogicException blEx)
            {
                // Both branches answer 409 Conflict. Bin-location errors keep their BinLocation
                // type; every other type is reported as GeneralException with the original
                // message.
                switch (blEx.ExceptionType)
                {
                    case BusinessLogicException.ExceptionTypes.BinLocation:
                        return Helpers.PrepareErrorResposne(new BusinessLogicException(BusinessLogicException.ExceptionTypes.BinLocation, blEx.Message), System.Net.HttpStatusCode.Conflict);
                    default:
                        return Helpers.PrepareErrorResposne(new BusinessLogicException(BusinessLogicException.ExceptionTypesGeneral.GeneralException, blEx.Message), System.Net.HttpStatusCode.Conflict);
                }
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }
        /// <summary>
        /// Adds one license-plate entry for the line and distribution number named in the route,
        /// sized from the matching BinLocations rows.
        /// </summary>
        public HttpResponseMessage PostAddItem(BusinessItem bi)
        {
            try
            {
                var subLineNum = Convert.ToInt32(Helpers.GetRouteData("subLineNum"));

                var distNumber = Helpers.GetRouteData("distNumber");

                // BinLocations rows describe stock per line and distribution number; the lookups
                // below read a clone of this child.
                var item = bi.Childs.FirstOrDefault(c => c.Id.Equals("BinLocations", StringComparison.InvariantCultureIgnoreCase));

                var subItem = item.Clone();

                // Two checks give separate 400 errors. First the line must exist; then the
                // distribution number, compared case-insensitively, must exist on that line.
                if (!item.Properties.Concat(new SubBusinessItemContainer[] { subItem.Properties }).Any(prp => (prp["LineId"] == subLineNum)))
                    throw new WebAPIException(String.Format(Messages.NoSuchItem, "Line"), 400);

                if (!subItem.Properties.Where(prp => prp["LineId"] == subLineNum)
                    .Any(prp => prp.Properties.GetValue<string>("DistNumber").EqualsICIC(distNumber)))
                    throw new WebAPIException(String.Format(Messages.NoSuchItem, "DistNumber"), 400);

                // When the request has no Serials child, an empty one shaped by the item schema is
                // created.
                if (!bi.Childs.Any(x => x.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var serials = new BusinessItemObjects.SubBusinessItem("Serials");
                    foreach (var serialProp in bi.ItemSchema.Childs["Serials"].Properties)
                        serials.SetSchemaProperties(serialProp);
                    bi.Childs.Add(serials);
                }


                // Takes the first-child row for the line, or else a clone of the one matching row.
                // Single throws when none or several rows match.
                var subSerial = bi.Childs[0].FirstOrDefault(x =>
                                    x.Properties.GetValue<int>("LineId") == subLineNum) ??
                                bi.Childs[0].Clone(q => q.Properties.GetValue<int>("LineId") == subLineNum).Single();


                // The entry is a fresh item whose Items child carries the plate, document, line
                // and batch keys.
                var lic = new BusinessItem(new Item());
                lic.Childs.Add(new BusinessItemObjects.SubBusinessItem("Items"));
                SubBusinessItemContainer conf = lic.Childs["Items"][0];
                conf.Properties.SetValueString("LicensePlate", bi.Properties.GetValue<string>("LicensePlate"));
                conf.Properties.SetValueInt("DocEntry", bi.Properties.GetValue<int>("DocEntry"));
                // DocLineId is the WMSLineNum of the first-child row whose LineId equals
                // subLineNum, not the LineId itself.
                conf.Properties.SetValueInt("DocLineId", bi.Childs[0].Properties.FirstOrDefault(prp => prp.Properties.GetValue<int>("LineId") == subLineNum).Properties.GetValue<int>("WMSLineNum"));
                conf.Properties.SetValueString("ItemCode", bi.Childs[0].Properties.FirstOrDefault(prp => prp.Properties.GetValue<int>("LineId") == subLineNum).Properties.GetValue<string>("ItemCode"));
                // DistNumber is copied from the stored row, so the stored casing is used rather
                // than the casing in the route.
                conf.Properties.SetValueString("DistNumber", subItem.Properties.Where(prp => prp["LineId"] == subLineNum).FirstOrDefault(prp => prp.Properties.GetValue<string>("DistNumber").EqualsICIC(distNumber)).Properties.GetValue<string>("DistNumber"));
                var ls = from pr in subItem.Properties
                         where pr["LineId"] == subLineNum
                         && pr.Properties.GetValue<string>("DistNumber").EqualsICIC(distNumber)
                         select pr;
                // Quantity is the sum of all matching BinLocations rows: rows of 4 and 6 for the
                // same line and batch give 10. With no such rows, it sums subSerial's children
                // instead.
                int quantity = ls.Any() ? ls.Sum(q => q.Properties.GetValue<int>("Quantity")) : subSerial.Childs.Sum(x => x.Properties.GetValue<int>("Quantity"));
                conf.Properties.SetValueInt("Quantity", quantity);

                // CanBeAdded runs before the entry is attached, so if it throws, the entry is
                // never added.
                BusinessItemSecurityHelper.CanBeAdded(lic);
                bi.Childs[0].Childs.Add(lic);

                return Helpers.PrepareResposne(bi);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (System.Net.HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }
        /// <summary>
        /// Spreads up to the requested quantity of one line and distribution number across
        /// license-plate entries, moving whole serials or splitting them as it goes.
        /// </summary>
        public HttpResponseMessage PatchAddItem(BusinessItem bi)
        {
            try
            {
                // The quantity arrives as a double; further down it is capped and truncated to an
                // int.
                var commaQuantiy = Convert.ToDouble(Helpers.GetRouteData("quantity"));
                var subLineNum = Convert.ToInt32(Helpers.GetRouteData("subLineNum"));

                // A subLineNum of 0 passes this check; only negative values are rejected.
                if (subLineNum < 0) throw new WebAPIException("Parameter subLineNum must be greater than 0.", 400);
                if (commaQuantiy <= 0) throw new WebAPIException("Parameter quantity must be greater than 0.", 400);
                var distNumber = Helpers.GetRouteData("distNumber");

                var item = bi.Childs.FirstOrDefault(c => c.Id.Equals("BinLocations", StringComparison.InvariantCultureIgnoreCase));

                var subItem = item.Clone();

                if (!item.Properties.Concat(new SubBusinessItemContainer[] { subItem.Properties }).Any(prp => (prp["LineId"] == subLineNum)))
                    throw new WebAPIException(String.Format(Messages.NoSuchItem, "Line"), 400);

                if (!subItem.Properties.Where(prp => prp["LineId"] == subLineNum)
                    .Any(prp => prp.Properties.GetValue<string>("DistNumber").EqualsICIC(distNumber))) throw new WebAPIException(String.Format(Messages.NoSuchItem, "DistNumber"), 400);

                if (!bi.Childs.Any(x => x.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var serials = new BusinessItemObjects.SubBusinessItem("Serials");
                    foreach (var serialProp in bi.ItemSchema.Childs["Serials"].Properties)
                        serials.SetSchemaProperties(serialProp);
                    bi.Childs.Add(serials);
                }

                var subSerial = bi.Childs[0].FirstOrDefault(x =>
                            x.Properties.GetValue<int>("LineId") == subLineNum) ??
                        bi.Childs[0].Clone(q => q.Properties.GetValue<int>("LineId") == subLineNum).Single();

                // Adds a Serials child to the first collection; the entries built below go into
                // it.
                bi.Childs[0].Childs.Add(new BusinessItemObjects.SubBusinessItem("Serials"));
                int wmsLineNum = bi.Childs[0].FirstOrDefault(prp => prp.Properties.GetValue<int>("LineId") == subLineNum).Properties.GetValue<int>("WMSLineNum");

                var ls = from pr in subItem.Properties
                         where pr["LineId"] == subLineNum
                         && pr.Properties.GetValue<string>("DistNumber").EqualsICIC(distNumber)
                         select pr;

                // Quantities holds the matching BinLocations rows, or subSerial's children when
                // there are none. Each serial moved whole drops the list's first entry.
                var Quantities = ls.Any() ? ls.ToList() : subSerial.Childs.ToList();

                double sumQuantity = Quantities.Sum(q => q.Properties.GetValue<int>("Quantity"));

                // Caps the request at what is available and truncates it. Available 10 with a
                // request of 4.5 gives 4; available 3 with a request of 8 gives 3.
                int smallerQuantity = (int)(sumQuantity > commaQuantiy ? commaQuantiy : sumQuantity);

                var licParent = new BusinessItem(new Item());
                licParent.Childs.Add(new BusinessItemObjects.SubBusinessItem("Items"));

                // Selects the serials in the top-level Serials child whose DistNumber equals the
                // route value, ignoring case.
                var subSerialFor = bi.Childs["Serials"].Where(serial =>
                (serial.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase))
            );

                // Each Items row of the cloned BinLocations child takes up to its own Quantity
                // from what remains. The loop stops once nothing remains.
                foreach (var lpItem in subItem["Items"])
                {
                    if (smallerQuantity <= 0) break;
                    // lowestQuantity is the smaller of the remaining amount and the row quantity:
                    // 4 remaining against a row of 3 gives 3.
                    var lowestQuantity = smallerQuantity >= lpItem.Properties.GetValue<int>("Quantity") ? lpItem.Properties.GetValue<int>("Quantity") : smallerQuantity;
                    if (lowestQuantity > 0)
                    {
                        BusinessItem lic = new BusinessItem(new Item());
                        lic.Childs.Add(new BusinessItemObjects.SubBusinessItem("Items"));

                        foreach (var serial in subSerialFor)
                        {
                            var serialQuantity = serial.Properties.GetValue<int>("Quantity");
                            // A serial that fits whole moves from the top-level Serials into
                            // licParent's, and its quantity is subtracted from the need.
                            if (serialQuantity <= lowestQuantity)
                            {
                                bi.Childs["Serials"].Remove(serial);
                                lowestQuantity -= serialQuantity;
                                licParent.Childs["Serials"].Add(serial);
                                Quantities.RemoveAt(0);
                            }
                            else
                            {
                                // A larger serial is split. It keeps its quantity minus the need,
                                // and a new serial with the same bin, line, document, location and
                                // batch fields takes exactly the need: a need of 2 from a serial
                                // of 5 leaves 3 and adds 2. A split always ends the walk.
                                serialQuantity = serialQuantity - lowestQuantity;
                                serial.Properties.SetValue("Quantity", serialQuantity);

                                var newSerial = new SubBusinessItemContainer();
                                newSerial.Properties.SetValue("WMSBinLocationEntry", serial.Properties.GetValue<int>("WMSBinLocationEntry"));
                                newSerial.Properties.SetValue("WMSLocation", serial.Properties.GetValue<string>("WMSLocation"));
                                newSerial.Properties.SetValue("WMSLineNum", serial.Properties.GetValue<int>("WMSLineNum"));
                                newSerial.Properties.SetValue("WMSDocEntry", serial.Properties.GetValue<int>("WMSDocEntry"));
                                newSerial.Properties.SetValue("Location", serial.Properties.GetValue<string>("Location"));
                                newSerial.Properties.SetValue("DistNumber", serial.Properties.GetValue<string>("DistNumber"));

                                newSerial.Properties.SetValue("Quantity", lowestQuantity);

                                licParent.Childs["Serials"].Add(newSerial);
                                lowestQuantity = 0;
                                break;
                            }

                            if (lowestQuantity <= 0)
                                break;
                        }

                        var conf = lic.Childs["Items"][0];
                        conf.Properties.SetValueString("LicensePlate", bi.Properties.GetValue<string>("LicensePlate"));
                        conf.Properties.SetValueInt("DocEntry", bi.Properties.GetValue<int>("DocEntry"));
                        conf.Properties.SetValueInt("DocLineId", wmsLineNum);
                        conf.Properties.SetValueString("ItemCode", lpItem.Properties.GetValue<string>("ItemCode"));
                        conf.Properties.SetValueString("DistNumber", lpItem.Properties.GetValue<string>("DistNumber"));

                        // Without BinLocations rows, the entry quantity is the total moved into
                        // licParent's serials so far. Otherwise it is whatever is left of
                        // lowestQuantity after the serial walk.
                        int quantity = !ls.Any() ?
                            licParent.Childs["Serials"].Sum(x => x.Properties.GetValue<int>("Quantity"))
                            : lowestQuantity;

                        conf.Properties.SetValueInt("Quantity", quantity);

                        BusinessItemSecurityHelper.CanBeAdded(lic);
                        bi.Childs[0].Childs["Serials"].Add(lic);

                        // The remaining amount drops by the recorded quantity before the next
                        // Items row is handled.
                        smallerQuantity -= quantity;
                    }
                }

                // Empties the BinLocations child's own children before the response is built.
                item.Childs.Clear();

                return Helpers.PrepareResposne(bi);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (System.Net.HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (BL.Exceptions.OperationFailedException BLoperationException)
            {
                return Helpers.PrepareErrorResposne(new WebAPIException(BLoperationException.Message), (System.Net.HttpStatusCode)400);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }

        /// <summary>
        /// Route variant without a batch. It reads LocationCode and ItemCode from the route and
        /// lets PatchAddItemInternal accept any serial. A missing route value raises
        /// ArgumentException there, which lands in the generic handler.
        /// </summary>
        public HttpResponseMessage PatchAddItem(BusinessItem bi, double quantity)
        {
            try
            {
                var LocationCode = Helpers.GetRouteData("LocationCode");
                var itemCode = Helpers.GetRouteData("ItemCode");
                return PatchAddItemInternal(bi, quantity, LocationCode, itemCode);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (System.Net.HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (BL.Exceptions.OperationFailedException BLoperationException)
            {
                return Helpers.PrepareErrorResposne(new WebAPIException(BLoperationException.Message), (System.Net.HttpStatusCode)400);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }
        /// <summary>
        /// Same as the overload above, except that only serials whose DistNumber equals distNumber
        /// are recorded.
        /// </summary>
        public HttpResponseMessage PatchAddItem(BusinessItem bi, double quantity, string distNumber)
        {
            try
            {
                var LocationCode = Helpers.GetRouteData("LocationCode");
                var itemCode = Helpers.GetRouteData("ItemCode");
                return PatchAddItemInternal(bi, quantity, LocationCode, itemCode, distNumber);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (System.Net.HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (BL.Exceptions.OperationFailedException BLoperationException)
            {
                return Helpers.PrepareErrorResposne(new WebAPIException(BLoperationException.Message), (System.Net.HttpStatusCode)400);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }

        /// <summary>
        /// Records license-plate entries for a quantity of itemCode taken from bin location
        /// locationCode. It validates the input, then works through each line number on a clone of
        /// bi. It appends the queued entries to bi's first child and returns a reduced item with
        /// Pages, Licenses, Lines and DocEntry.
        /// </summary>
        private HttpResponseMessage PatchAddItemInternal(BusinessItem bi, double quantity, string locationCode, string itemCode, string desiredItemDistNumber = null, bool throwNoDistNumberExceptionWhenValueNotFound = false)
        {
            if (locationCode == null) throw new ArgumentException(String.Format("Route param '{0}' is missing!", "LocationCode"));
            if (itemCode == null) throw new ArgumentException(String.Format("Route param '{0}' is missing!", "ItemCode"));
            // These checks raise ArgumentException. PatchAddItems reports it as an item-code
            // error; the other callers pass it to the generic handler.
            if (quantity <= 0) throw new ArgumentException("Item quantity must be greater than zero!");


            var binLocations = bi.Childs.FirstOrDefault(el => el.Id.Equals("BinLocations"));
            // Only the first row for this item and location limits the request. With a row
            // quantity of 5, a request of 8 makes lowestQuantity 5 and is rejected; a request of 3
            // gives 3 and passes.
            var binLocation = binLocations.FirstOrDefault(el => el.Properties.GetValue<string>("ItemCode").EqualsICIC(itemCode) && el.Properties.GetValue<string>("Location").EqualsICIC(locationCode));
            if (binLocation == null)
                throw new WebAPIException(Model.Messages.NoSuchItem, 400);

            var quantityToPick = quantity;
            var lowestQuantity = Math.Min(binLocation.Properties.GetValue<double>("Quantity"), quantity);
            if (quantityToPick.CompareTo(lowestQuantity) > 0)
                throw new WebAPIException(
                    String.Format(Messages.QuantityTooHighForLocation, "{0}{1}"),
                    HttpStatusCode.BadRequest);

            var serialItems = new List<BusinessItem>();

            // Bin rows are reduced or removed on this clone, not on the BinLocations rows read
            // above.
            var cloned = bi.Clone();
            var cBinLocations = cloned.Childs.FirstOrDefault(el => el.Id.Equals("BinLocations"));
            var cItems = cBinLocations.Where(el => el.Properties.GetValue<string>("Location").EqualsICIC(locationCode) && el.Properties.GetValue<string>("ItemCode").EqualsICIC(itemCode));
            // Selects the first-child rows that share a WMSLineNum with any matching bin row;
            // these are the serials handed out below.
            var cSerlias = cloned.Childs[0].Where(el => cItems.Any(l => el.Properties.GetValue<int>("WMSLineNum") == l.Properties.GetValue<int>("WMSLineNum")));

            var wmsLineNumbs = cItems.Select(el => el.Properties.GetValue<int>("WMSLineNum")).Distinct();

            var subSrialesToAdd = cloned.Childs.FirstOrDefault(el => el.Id.Equals("Serials"));

            var licParent = new BusinessItem(new Item());
            licParent.Childs.Add(new BusinessItemObjects.SubBusinessItem("Items"));
            // lic is licParent's Items child. It holds the header fields and is overwritten for
            // each serial, and the Serials child added next becomes Childs[1].
            var lic = licParent.Childs[0];
            lic.Properties.SetValueString("LicensePlate", bi.Properties.GetValue<string>("LicensePlate"));
            lic.Properties.SetValueInt("DocEntry", bi.Properties.GetValue<int>("DocEntry"));
            licParent.Childs.Add(new BusinessItemObjects.SubBusinessItem("Serials"));

            // Each distinct line number is handled separately, and its warehouse must have
            // replenishment enabled or the call answers 400.
            foreach (var num in wmsLineNumbs)
            {
                var bine = cItems.Where(el => el.Properties.GetValue<int>("WMSLineNum") == num);
                var serls = cSerlias.Where(el => el.Properties.GetValue<int>("WMSLineNum") == num);

                var wareHouse = bine.First().Properties.GetValue<string>("WhsCode");

                if (!BusinessItemSecurityHelper.CheckBusinessProperty(wareHouse, BusinessItemSecurityHelper.SecurityProperties.EnableReplenishment))
                    throw new WebAPIException(
                        String.Format(BusinessItemSecurityHelper.SecurityPropertyErrorMessages.OperationProhibietedForWareHouse,
                            BusinessItemSecurityHelper.SecurityPropertyNames.EnableReplenishment,
                            wareHouse),
                        HttpStatusCode.BadRequest);

                bool shouldIncreaseMultiChild = false;
                double quantityToBeReplace = 0;
                // quantityLeft is capped by the line's bin rows and by the full request: rows of 3
                // and 4 with a request of 5 give 5. quantityToPick is not reduced between line
                // numbers.
                var quantityLeft = Math.Min(bine.Sum(el => el.Properties.GetValue<double>("Quantity")), quantityToPick);

                foreach (var subSerial in serls.ToList())
                {
                    if (quantityLeft <= 0) break;

                    if (quantityToPick < 0) break;

                    var serlQt = subSerial.GetValue<double>("Quantity");
                    // Trace with quantityLeft 5 and a serial of 3: all 3 are taken, the bin row is
                    // set to 0, and 2 remain. A next serial of 2 equals what remains, so its bin
                    // row is removed and quantityLeft becomes 0.
                    quantityToBeReplace = Math.Min(quantityLeft, serlQt);

                    subSrialesToAdd.Childs.Add(subSerial);

                    // The bin row is found by the serial's LineId; First throws if the clone has
                    // no such row.
                    var biSerial = cBinLocations.First(c => c.Properties.GetValue<int>("LineId") == subSerial.GetValue<int>("LineId"));
                    var itemProps = biSerial.Properties.GetAll();
                    var newItem = new SubBusinessItemContainer([], itemProps);

                    if (quantityLeft == serlQt)
                    {
                        cloned.Childs.Properties.Remove(biSerial);
                        quantityLeft = 0;
                    }
                    else
                    {
                        quantityLeft -= quantityToBeReplace;
                        biSerial.SetValue("Quantity", serlQt - quantityToBeReplace);
                    }

                    // lic's ItemCode and DocLineId follow the bin row of the current serial.
                    lic.SetValue("ItemCode", newItem.GetValue<string>("ItemCode"));
                    lic.SetValue("DocLineId", newItem.GetValue<int>("WMSLineNum"));

                    // Serials whose DistNumber already appears among the children of licParent's
                    // second child are skipped.
                    bool isSerialNumberExist = licParent.Childs[1].Childs.Any(x => x.Properties.GetValue<string>("DistNumber").EqualsICIC(newItem.GetValue<string>("DistNumber")));
                    if (!isSerialNumberExist)
                    {
                        if (desiredItemDistNumber == null || newItem.GetValue<string>("DistNumber").EqualsICIC(desiredItemDistNumber))
                        {
                            // If the Items child already has an entry with this DocLineId and
                            // ItemCode, a flag requests a quantity increase after the loop.
                            // Otherwise a snapshot of lic, carrying the bin row's quantity, is
                            // queued in serialItems. Only the flag set by the last matching serial
                            // counts.
                            bool isPairExist = licParent.Childs[0].Childs.Any(x => x.Properties.GetValue<int>("DocLineId") == newItem.GetValue<int>("WMSLineNum") && x.Properties.GetValue<string>("ItemCode").EqualsICIC(newItem.GetValue<string>("ItemCode")));
                            if (isPairExist)
                                shouldIncreaseMultiChild = true;
                            else
                            {
                                shouldIncreaseMultiChild = false;
                                lic.SetValue("Quantity", itemProps.GetValue<int>("Quantity"));
                                // CanBeAdded checks licParent before the snapshot is taken, so a
                                // failure queues nothing for this serial.
                                BusinessItemSecurityHelper.CanBeAdded(licParent);
                                var newLic = new BusinessItem(null, lic.Properties.SetAll());
                                serialItems.Add(newLic);
                            }

                            licParent.Childs.Add(subSerial);

                        }
                        else if (throwNoDistNumberExceptionWhenValueNotFound)
                            throw new WebAPIException("Failed to find or add serial number or batch from one of warehouse bin locations", HttpStatusCode.BadRequest);
                    }
                }

                // The increase adds the truncated quantityToBeReplace of the last serial handled,
                // so 2.6 adds 2, to the last child of the Items child.
                if (shouldIncreaseMultiChild)
                {
                    var lastChild = licParent.Childs[0].Childs.Last();
                    lastChild.SetValue("Quantity", lastChild.GetValue<int>("Quantity") + (int)(quantityToBeReplace));
                }
            }

            // The queued entries are appended to bi's first child; PatchAddItems relies on this
            // when it passes its clone as bi.
            bi.Childs[0].Childs.Add(serialItems);

            // The response holds only Pages, Licenses, the first child under the name Lines, and
            // DocEntry as a string property.
            var resultItems = new BusinessItem(null, new Item.SubItem("Items"));
            resultItems.Childs.Add(bi.Childs["Pages"]);
            resultItems.Childs.Add(bi.Childs["Licenses"]);
            resultItems.Childs.Add(bi.Childs[0], "Lines");
            resultItems.Properties.Set(new NameValueCollection { { "DocEntry", bi.Properties.GetValue<int>("DocEntry").ToString() } });
            return Helpers.PrepareResposne(resultItems);
        }

        /// <summary>
        /// Form variant. A missing LocationCode or ItemCode answers 400, and a missing Quantity
        /// defaults to 0, which is also rejected.
        /// </summary>
        public HttpResponseMessage PatchAddItem(BusinessItem bi, IDictionary<string, string> form)
        {
            try
            {
                var LocationCode = form["LocationCode"];
                if (LocationCode == null) throw new WebAPIException("Missing BinLocationCode param in request content!", 400);

                var ItemCode = form["ItemCode"];
                if (ItemCode == null) throw new WebAPIException("Missing ItemCode param in request content!", 400);

                var quantity = Convert.ToDouble(form["Quantity"] ?? "0");
                if (quantity <= 0) throw new WebAPIException("Missing Quantity param in request content or its value equals 0!", 400);

                // The quantity is truncated to an int before use, so 2.7 becomes 2.
                return PatchAddItemInternal(bi, (int)quantity, LocationCode, ItemCode);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (System.Net.HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (BL.Exceptions.OperationFailedException BLoperationException)
            {
                return Helpers.PrepareErrorResposne(new WebAPIException(BLoperationException.Message), (System.Net.HttpStatusCode)400);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }

        /// <summary>
        /// Applies each request in turn to a single clone of bi, so every request sees the changes
        /// made by the ones before it, and returns that clone. The first failure stops the loop and
        /// returns an error instead.
        /// </summary>
        public HttpResponseMessage PatchAddItems(BusinessItem bi, ICollection<AddItemRequest> items)
        {
            var cloned = bi.Clone();
            string itemCode = null, distNumber = null, locationCode = null;
            try
            {
                // A null collection counts as empty and returns the clone with no entries added;
                // null requests are skipped.
                foreach (var itemRequest in items ?? new List<AddItemRequest>())
                {
                    if (itemRequest == null)
                        continue;
                    itemCode = itemRequest.ItemCode;
                    locationCode = itemRequest.BinLocation;
                    var quantity = itemRequest.Quantity;
                    distNumber = itemRequest.Serial;

                    // Passing true makes a serial whose DistNumber differs from the requested
                    // Serial raise a 400 instead of being skipped.
                    PatchAddItemInternal(cloned, quantity, locationCode, itemCode, distNumber, true);
                }

                // Returns the whole clone, not the reduced item that PatchAddItemInternal returns.
                return Helpers.PrepareResposne(cloned);
            }
            catch (WebAPIException webApiError)
            {
                return Helpers.PrepareErrorResposne(webApiError, (HttpStatusCode)webApiError.HttpStatusCode);
            }
            catch (BL.Exceptions.OperationFailedException BLoperationException)
            {
                // itemCode, locationCode and distNumber still hold the request that was being
                // processed when the failure happened, so the message names that request. Without
                // a serial, the bin-location wording is used.
                if (distNumber == null)
                    return
                        Helpers.PrepareErrorResposne(
                            new WebAPIException(
                                String.Format("Failed to find bin location {0} at item {1}!", locationCode, itemCode)),
                            HttpStatusCode.BadRequest);
                return
                    Helpers.PrepareErrorResposne(
                        new WebAPIException(String.Format("Failed to find items at location {0}!", locationCode)),
                        HttpStatusCode.BadRequest);
            }
            catch (ArgumentException argumentException)
            {
                // ArgumentException comes from PatchAddItemInternal's checks on location, item and
                // quantity, and is reported by item code.
                return
                    Helpers.PrepareErrorResposne(
                        new WebAPIException(String.Format("Error while parsing searching for item Code {0} !", itemCode)),
                        HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                return Helpers.PrepareErrorResposne(ex);
            }
        }

    }
}
