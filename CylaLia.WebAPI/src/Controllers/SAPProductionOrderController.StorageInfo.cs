/*
 * Builds, for one production order line chosen by wmsLineNum, a list of rows saying how much
 * quantity sits at which bin or warehouse, and returns it as JSON with a pagination header. The
 * item's management type picks the layout. For "B", rows are merged per DistNumber and bin. For
 * "S", each sub-line gets one row of quantity 1. Any other type gets rows merged per bin. Quantity
 * not covered by bin allocations is reported against the line's WhsCode. The request's connection
 * supplies the token for the management type lookup and turns bin entries into bin codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        [System.Web.Http.HttpPut()]
        [System.Web.Http.Route("api/productionorders/storageinfo1", Name = "storageinfo1")]
        public HttpResponseMessage storageinfo1(BusinessItem item, int wmsLineNum)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var CurrentConnection = this.Request.GetWMSConnection(true);
            // Only the first child of the item is searched, and the first property container whose
            // WMSLineNum matches is used.
            var parent = item.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);
            var manageType = ItemUtils.GetItemManageType(CurrentConnection.Token, parent["ItemCode"]);
            List<SimpleBusinessItem> results = new List<SimpleBusinessItem>();
            // Counts rows as they are created, so the "B" and default branches number their rows
            // 0, 1, 2 and so on; the "S" branch ignores it and uses LineId instead.
            int subLineNum = 0;

            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (SubBusinessItemContainer daclrow in parent.SubLines)
                {
                    var manageLineId = (int)daclrow["LineId"];
                    // Bin allocations are tied to a sub-line through a shared LineId. The query is
                    // lazy, so Count, the foreach and the Sum below each run it again.
                    IEnumerable<SubBusinessItemContainer> binLocations = parent.BinAllocations.Where(b => b["LineId"] == manageLineId);
                    if (binLocations.Count() > 0)
                    {
                        foreach (SubBusinessItemContainer binrow in binLocations)
                        {
                            var binAbsID = (int)binrow["BinAbsEntry"];
                            var itemCode = (string)daclrow["DistNumber"];
                            var localization = CurrentConnection.BinCode(binAbsID);

                            // Rows are merged when both the bin code and the DistNumber match,
                            // ignoring case. For example, allocations of 3 and 2 for the same
                            // DistNumber in the same bin give one row of 5.
                            var row = results.FirstOrDefault(prp => prp.Header["Localization"].Equals(localization, StringComparison.InvariantCultureIgnoreCase) && prp.Header["Text"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                            if (row != null)
                            {
                                row.Header["Qty"] += binrow["Quantity"];
                            }
                            else
                            {
                                var newrow = new SimpleBusinessItem();
                                newrow.Header.Add(new BusinessProperty { Name = "Text", Value = itemCode });
                                newrow.Header.Add(new BusinessProperty { Name = "Qty", Value = binrow["Quantity"] });
                                newrow.Header.Add(new BusinessProperty { Name = "Localization", Value = localization });
                                newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = subLineNum });
                                results.Add(newrow);
                                subLineNum++;
                            }

                        }
                    }

                    // Whatever the sub-line holds beyond its bin allocations goes into a separate
                    // row. For example, a sub-line of 10 with allocations of 4 and 3 adds a row of
                    // 3 at the line's WhsCode. When there are no allocations, the whole quantity
                    // lands there.
                    var totalAddes = binLocations.Sum(b => b.GetValue<double>("Quantity"));
                    if (totalAddes < daclrow.GetValue<double>("Quantity"))
                    {
                        var newrow = new SimpleBusinessItem();
                        newrow.Header.Add(new BusinessProperty { Name = "Text", Value = daclrow["DistNumber"] });
                        newrow.Header.Add(new BusinessProperty { Name = "Qty", Value = daclrow.GetValue<double>("Quantity") - totalAddes });
                        newrow.Header.Add(new BusinessProperty { Name = "Localization", Value = (parent["WhsCode"]) });
                        newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = subLineNum });

                        results.Add(newrow);
                        subLineNum++;
                    }
                }
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (SubBusinessItemContainer dacrow in parent.SubLines)
                {
                    var manageLineId = (int)dacrow["LineId"];
                    IEnumerable<SubBusinessItemContainer> binLocations = parent.BinAllocations.Where(b => b["LineId"] == manageLineId);
                    // Only the first allocation's bin is shown, and each row always reports a
                    // quantity of 1 no matter what the allocation holds.
                    if (binLocations.Count() > 0)
                    {
                        var firstLocation = binLocations.FirstOrDefault();
                        var binAbsID = (int)firstLocation["BinAbsEntry"];

                        var newrow = new SimpleBusinessItem();
                        newrow.Header.Add(new BusinessProperty { Name = "Text", Value = dacrow["DistNumber"] });
                        newrow.Header.Add(new BusinessProperty { Name = "Qty", Value = 1 });
                        newrow.Header.Add(new BusinessProperty { Name = "Localization", Value = CurrentConnection.BinCode(binAbsID) });
                        // SubLineNum is the sub-line's LineId here, not the running counter, so
                        // the values need not be consecutive.
                        newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = manageLineId });
                        results.Add(newrow);
                    }
                    else
                    {
                        var newrow = new SimpleBusinessItem();
                        newrow.Header.Add(new BusinessProperty { Name = "Text", Value = dacrow["DistNumber"] });
                        newrow.Header.Add(new BusinessProperty { Name = "Qty", Value = 1 });
                        newrow.Header.Add(new BusinessProperty { Name = "Localization", Value = (parent["WhsCode"]) });
                        newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = manageLineId });
                        results.Add(newrow);
                    }
                }


            }
            else
            {
                // Without batch or serial data, rows are keyed by bin code alone and labelled with
                // the translated word "Quantity".
                foreach (SubBusinessItemContainer binrow in parent.BinAllocations)
                {
                    var binAbsID = (int)binrow["BinAbsEntry"];
                    var localization = CurrentConnection.BinCode(binAbsID);

                    var row = results.FirstOrDefault(prp => prp.Header["Localization"].Equals(localization, StringComparison.InvariantCultureIgnoreCase));
                    if (row != null)
                    {
                        row.Header["Qty"] += binrow["Quantity"];
                    }
                    else
                    {
                        var newrow = new SimpleBusinessItem();
                        newrow.Header.Add(new BusinessProperty { Name = "Text", Value = Translator.Translate("Quantity") });
                        newrow.Header.Add(new BusinessProperty { Name = "Qty", Value = binrow["Quantity"] });
                        newrow.Header.Add(new BusinessProperty { Name = "Localization", Value = CurrentConnection.BinCode(binAbsID) });
                        newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = subLineNum });
                        results.Add(newrow);
                        subLineNum++;
                    }
                }
                var totalBins = parent.BinAllocations.Sum(b => b.GetValue<double>("Quantity"));
                // QuantityOnLoad is optional on the line; when it is missing, nothing is
                // subtracted.
                double onLoadQuantity = parent.Properties.Exists(k => k.Name.EqualsICIC("QuantityOnLoad")) ? parent["QuantityOnLoad"] : 0;

                // The remainder is the line quantity less QuantityOnLoad less the bin total. For
                // example, a quantity of 10 with 2 on load and 5 in bins gives 8 > 5, so a row of
                // 3 is added at WhsCode. If the remainder is zero or negative, no row is added.
                if ((parent.GetValue<double>("Quantity") - onLoadQuantity) > totalBins)
                {
                    var newrow = new SimpleBusinessItem();
                    newrow.Header["Text"] = Translator.Translate("Quantity");
                    newrow.Header["Qty"] = parent.GetValue<double>("Quantity") - totalBins - onLoadQuantity;
                    newrow.Header["Localization"] = parent["WhsCode"];
                    newrow.Header.Add(new BusinessProperty { Name = "SubLineNum", Value = subLineNum });

                    results.Add(newrow);
                    subLineNum++;
                }
            }

            // No paging is applied, so the header describes the whole result list, built from the
            // route name and the row count.
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(Request, "storageinfo1", 0, results.Count, 1, results.Count));
            // The rows are always serialized with a new JSON formatter, whatever the request asked
            // for.
            response.Content = new ObjectContent<SimpleBusinessItem[]>(results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;


        }
    }
}
