/*
 * Folds each license plate's property lines into the properties of that plate's first child, and
 * also re-parents related plates along the way. Lines are matched by ItemCode and WMSLineNum, or
 * by ItemCode alone, and their quantities and DistNumber sublines are summed. Unmatched lines are
 * added as they are. Plates whose Parent code lies inside the current plate are flagged
 * NewSUInserted and attached to that parent. Everything is changed in place on the BusinessItem
 * that is passed in.
 */
using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {

        private void newSUNotInDocument(BusinessItem businessItem)
        {
            foreach (var su in businessItem.LicensePlates)
            {
                foreach (var p in su.Properties)
                {
                    // The first property line of a plate with no warehouse code supplies it, and
                    // later lines leave it unchanged.
                    if (su.WarehouseCode == null)
                    {
                        su.WarehouseCode = p["WhsCode"].ToString();
                    }

                    // The predicate returns false for every plate, so FirstOrDefault runs it on
                    // all of them for its side effects and found is always null.
                    LicensePlate found = businessItem.LicensePlates.Where(stu => {
                        // Wrapping su in a temporary BusinessItem limits both searches to su and
                        // the plates nested in it.
                        BusinessItem bus = new BusinessItem();
                        bus.LicensePlates.Add(su);
                        LicensePlate l = DocumentsTools.FindLicencePlate(bus, stu["SUCode"]);
                        if (l is null && !string.IsNullOrEmpty(stu["Parent"]))
                        {
                            LicensePlate parent = DocumentsTools.FindLicencePlate(bus, stu["Parent"]);
                            if (parent != null)
                            {
                                BusinessItem b = new BusinessItem();
                                b.LicensePlates.Add(stu);
                                // Flags stu and its nested plates before stu is attached under the
                                // parent.
                                DocumentsTools.IterateActionOverItemsLicencePlates(b, null, stu1 => {
                                    stu1["NewSUInserted"] = true;
                                    return false;
                                });
                                parent.LicensePlates.Add(stu);
                            }
                        }
                        return false;
                    }).FirstOrDefault();
                    if (found == null)
                    {
                        // Requires su to have at least one child, because lines merge into the
                        // first child's properties.
                        var properties = su.Childs[0].Properties;

                        var prop = properties.Where(pr => pr["ItemCode"] == p["ItemCode"] && pr["WMSLineNum"] == p["WMSLineNum"]).FirstOrDefault();
                        if (prop == null)
                        {
                            // Falls back to ItemCode alone when no line has the same WMSLineNum.
                            prop = properties.Where(pr => pr["ItemCode"] == p["ItemCode"]).FirstOrDefault();
                        }

                        if (prop != null)
                        {
                            // Example: merging p (Quantity 5, sublines A=2 and B=3) into prop
                            // (Quantity 10, subline A=4) gives Quantity 15, A=6, and B added with
                            // 3.
                            prop["Quantity"] += p["Quantity"];
                            p.SubLines.ForEach(subl =>
                            {
                                var lines = prop.SubLines.Where(ps => ps["DistNumber"] == subl["DistNumber"]).FirstOrDefault();
                                if (lines != null)
                                {
                                    lines["Quantity"] += subl["Quantity"];
                                }
                                else
                                {
                                    prop.SubLines.Add(subl);
                                }

                            });

                        }
                        else
                        {
                            properties.Add(p);
                        }
                    }
                }
            }
        }
    }
}
