/*
 * Builds and edits the storage-unit rows of a goods issue document. GetSelectedItemSUs turns
 * chosen license plates into numbered sub-rows with a location and a type name, and GetChildsLine
 * fills default values into the bin rows copied from a document line. NewSUDeleteSU takes one
 * storage unit out of the document, but only after a confirmation round, and returns the changed
 * document. ProcessItemWorkflowScan hands scanner input to the shared workflow. Rows are matched
 * by DistNumber and numbered by WMSLineNum, and that number is what NewSUDeleteSU uses to release
 * allocations.
 */
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        private static void GetSelectedItemSUs(BusinessItem value, string itemCode, string whsCode, SubBusinessItem childToAdd, WMSConnection conn, List<LicensePlate> listSU = null)
        {
            if (listSU.Count() > 0)
            {
                // New rows are numbered after the highest existing WMSLineNum. For example,
                // existing rows 0 to 4 give three new storage units the numbers 5, 6 and 7; with
                // no rows, the -1 start gives 0, 1 and 2.
                int maxWmsLineNum = -1;

                if (childToAdd.Properties.Count() > 0)
                    maxWmsLineNum = childToAdd.Properties.Max(sl => sl.Properties.GetValue<int>("WMSLineNum"));

                // Caches item names by storage-unit type code, so each distinct type is queried
                // only once per call.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // Select is lazy, so this lambda runs during the AddRange below. That is when
                // maxWmsLineNum and dict are updated, in list order.
                var listSubBusinessItemContainer = listSU.Select(su =>
                {
                    var suRow = new SubBusinessItemContainer();
                    suRow.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = su["SUCode"] });
                    suRow.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = "STU" });
                    var whscode = su["BinCode"];
                    // The bin code is resolved from the numeric BinAbs only when the plate carries
                    // no bin code and BinAbs is nonzero; otherwise Location stays empty.
                    if (string.IsNullOrEmpty(whscode))
                    {
                        if (su["BinAbs"] != 0)
                        {
                            whscode = conn.BinCode((su.Header.GetValue<int>("BinAbs")));
                        }
                    }
                    suRow.Properties.Add(new BusinessProperty() { Name = "Location", Value = whscode });
                    suRow.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = "False" });
                    maxWmsLineNum++;
                    suRow.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = maxWmsLineNum });
                    string sutype = su["Type"];
                    // The type code is replaced by the item name from OITM, with single quotes
                    // doubled inside the literal. A type that is null or empty is kept as it is.
                    if (!string.IsNullOrEmpty(sutype))
                    {
                        if (!dict.ContainsKey(sutype))
                        {
                            var query = $"SELECT \"ItemName\" FROM \"OITM\" WHERE \"ItemCode\" = '{sutype.Replace("'", "''")}'";
                            string itemName = conn.ExecuteScalar<string>(query);
                            dict[sutype] = itemName;
                            sutype = itemName;
                        }
                        else
                        {
                            sutype = dict[sutype];
                        }
                    }
                    suRow.Properties.Add(new BusinessProperty() { Name = "SUType", Value = sutype });

                    // Each storage unit counts as one unit of quantity, with nothing left open.
                    suRow.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = 1d });
                    suRow.Properties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = 0d });

                    return suRow;
                });

                childToAdd.Properties.AddRange(listSubBusinessItemContainer);
            }
            // Gives every row, new or already present, an SUType property (empty if missing), so
            // all rows carry the same property set. Name matching ignores case.
            childToAdd?.Properties.ForEach(sc =>
            {
                if (sc.Properties.Where(pr => pr.Name.Equals("SUType", StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
                    sc.Properties.Add(new BusinessProperty() { Name = "SUType", Value = "" });
            });
        }
        SubBusinessItem GetChildsLine(WMSConnection conn, SubBusinessItemContainer line)
        {
            // Gathers the line's sub-lines under the id "BinData" and fills in only the properties
            // each one lacks, so values already set are kept.
            SubBusinessItem childLines = new SubBusinessItem() { Id = "BinData" };
            childLines.Properties.AddRange(line.SubLines);
            childLines.Properties.ForEach(itm =>
            {

                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted"))) itm.Properties["Highlighted"] = false;
                // Without its own number, a row takes its LineId as WMSLineNum.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum"))) itm.Properties["WMSLineNum"] = itm.Properties.GetValue<int>("LineId");
                if (!itm.Properties.Exists(prp => prp.Name.Equals("OpenQuantity"))) itm.Properties["OpenQuantity"] = 0;
                // Location comes from the bin allocation with the same LineId, turned into a bin
                // code, and that bin's number is stored in BinAbs. With no matching allocation,
                // the line's warehouse code is used.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                    if (line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                    {
                        var allocBin = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);
                        itm.Properties["Location"] = conn.BinCode(allocBin.GetValue<int>("BinAbsEntry"));
                        itm.Properties["BinAbs"] = allocBin.GetValue<int>("BinAbsEntry");
                    }
                    else
                    {
                        itm.Properties["Location"] = line.Properties["WhsCode"];
                    }


                // The quantity is formatted for display with the configured quantity number
                // format.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("DisplayQty")))
                    itm["DisplayQty"] = itm["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);

            });

            return childLines;
        }
        [HttpPut]
        [Route("api/goodsissue/newsudeletesu")]
        public HttpResponseMessage NewSUDeleteSU([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false)
        {
            // The first item is the document being edited and the second is the storage unit to
            // delete.
            BusinessItem to = items.BusinessItems[0];
            BusinessItem su = items.BusinessItems[1];
            WMSConnection connection = Request.GetWMSConnection(true);
            string suCode = su.GetValue<string>("SUCode");

            // Without ignoreQuestion, nothing is changed and only a Yes/No confirmation naming the
            // storage unit is returned.
            if (!ignoreQuestion)
            {
                var question = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), suCode);
                var No = Translator.Translate("No");
                var Yes = Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(question, Yes, No);
            }

            // Finds the license plate whose nested SU item has the same SUCode; this is null if
            // none matches.
            var suLine = to.LicensePlates
                .Where(x => x.GetValue<BusinessItem>("SU").Properties["SUCode"] as string == suCode)
                .FirstOrDefault();
            var baseDocEntry = to.Header.GetValue<int>("BaseDocEntry");

            var baseDocumentType = to.Header.GetValue<int>("BaseDocumentType");

            int pickAbsEntry = to.Header.GetValue<int>("PickAbsEntry");
            var suPickTools = new SUPickAndPackTools(Connection);
            suPickTools.RemoveSUsFromPickAndPack(to, suCode, pickAbsEntry);

            // The plate's WMSLineNums are collected so their allocations can be released once the
            // rows are gone.
            var wmsLineNums = new List<int>();
            if (suLine != null)
            {
                wmsLineNums.AddRange(suLine.Childs[0].Properties.Select(k => k.GetValue<int>("WMSLineNum")).ToList());
                to.LicensePlates.Remove(suLine);
            }

            // Rows are matched on DistNumber, which GetSelectedItemSUs sets to the SU code. After
            // the first match is removed, RemoveAll below also drops any duplicates.
            var itemToRemove = to.Childs[0].Properties.Where(x => x.Properties.GetValue("DistNumber", "") == suCode).FirstOrDefault();
            if (itemToRemove != null) to.Childs[0].Properties.Remove(itemToRemove);

            // Area selection is turned off and its info cleared, and no row stays highlighted
            // after the deletion.
            to.Header["EnableArea"] = false;

            to.Header["AreaInfo"] = string.Empty;
            (to.Childs[0].Properties as List<SubBusinessItemContainer>).RemoveAll(child => child.Properties.GetValue("DistNumber", "") == suCode);
            (to.Childs[0].Properties as List<SubBusinessItemContainer>).ForEach(childToAdd => { childToAdd.Properties["Highlighted"] = false; });
            SUTools suTools = new SUTools();
            // Releases the allocation of each collected line number; if no plate matched, there is
            // nothing to release.
            wmsLineNums.ForEach(wmsLineNum => suTools.RemoveAlloced(this.Connection, wmsLineNum));
            DocumentsTools.SetTitleInfo(to);
            var message = new HttpResponseMessage(HttpStatusCode.OK);
            // The response body is the same object as `to`, so the client receives the document
            // with all the changes above.
            message.Content = new ObjectContent<BusinessItem>(items.BusinessItems[0], new JsonMediaTypeFormatter());

            return message;
        }
        [HttpPut]
        [Route("api/goodsissue/processworkflowscan")]

        public HttpResponseMessage ProcessItemWorkflowScan([FromBody] ScannerPlaceholder items, string printerName = "")
        {
            // Unwraps the scanner payload and passes it, with the optional printer name, to the
            // common workflow handler.
            return ProcessItemWorkflow(items.PlaceHolder, printerName);
        }

    }
}
