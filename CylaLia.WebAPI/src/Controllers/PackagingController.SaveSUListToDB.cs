/*
 * Saves the packaging lines of a business item as storage units and records each one in an
 * inventory register for the picking document. Lines that share a MergeId are saved once, with the
 * other plates' first lines appended to the first plate. Lines without a MergeId are saved alone.
 * After every save, the register lines for the document's register code are deleted, the whole
 * queue built so far is written again, and the last document number is returned.
 */
using System.Net.Http;

using System.Web.Http;


using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.WMS;


using CylaLia.WebAPI.Model.BusinessItem;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Web.Http.Results;

using CylaLia.WebAPI.Model.BusinessItem.Base;
using SAPbobsCOM;

using CylaLia.WebAPI.Model;

using static CylaLia.WebAPI.Model.Warehouse;
using Newtonsoft.Json;
using System.Runtime.ExceptionServices;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {

        #region 70. Save SU List to DB
        /// <summary>
        /// Returns an empty string when the first child holds no lines. Example: lines A and B with
        /// MergeId 7 and line C without one give two saves, with A's plate carrying B's line, and a
        /// queue of two entries.
        /// </summary>
        private string SaveSUListToDB(BusinessItem bi)
        {
            // Declared outside the loop so that each register save covers every storage unit
            // handled so far.
            List<SimpleBusinessItem> suQueue = new List<SimpleBusinessItem>();
            SUManager suManager = new SUManager(Connection);
            List<string> mergedIDs = new List<string>();
            // True means the line is not marked finished; it is set again for each line before
            // use.
            bool shouldFinish = true;
            string irDocNum = "";

            foreach (var line in (bi.Childs[0] as SubBusinessItem).Properties)
            {
                BusinessItem su = null;

                var hasMergeID = line.Properties.Count(pr => pr.Name == "MergeId") > 0;

                // should merge : MergeId exists
                if (hasMergeID)
                {
                    // already merged - dont perform operations again
                    var mergeID = line["MergeId"];
                    // Later lines of a merge group already handled are skipped, since the first
                    // line's pass saved the whole group.
                    if (mergedIDs.Contains(mergeID.ToString()))
                        continue;

                    mergedIDs.Add(mergeID.ToString());

                    // Where keeps input order, so mergedSUs[0] is the current line and the loop
                    // below starts at 1.
                    var mergedSUs = bi.Childs[0].Properties.Where(pr => pr.Properties.Count(p => p.Name == "MergeId") > 0 && pr["MergeId"] == mergeID).ToList();

                    // False only when every line of the group has a Highlighted value beginning
                    // with "finished".
                    shouldFinish = !(mergedSUs.Count(pr => pr["Highlighted"].ToString().StartsWith("finished")) == mergedSUs.Count());

                    // GET LICENSE PLATE OF FIRST SU 
                    su = bi.LicensePlates.First(lp => lp["SUCode"] == line["SUCode"]);

                    for (int i = 1; i < mergedSUs.Count(); i++)
                    {
                        var licensePlateToRemove = bi.LicensePlates.First(lp => lp["SUCode"] == mergedSUs[i]["SUCode"]);

                        // ADD LINE TO FIRST LICENSE PLATE
                        su.Childs[0].Properties.Add(licensePlateToRemove.Childs[0].Properties[0]);
                    }
                }
                else
                {
                    su = bi.LicensePlates.First(lp => lp["SUCode"] == line["SUCode"]);

                    shouldFinish = line["Highlighted"] != "finished";
                }

                if (!shouldFinish)
                {
                    // Lines marked finished get status "O" before the save.
                    su["Status"] = "O";
                }

                suManager.SaveSU(su, false, shouldFinish, false, null, false, true, null);

                //save to inventory register

                SimpleBusinessItem item = new SimpleBusinessItem();

                item.Header.Add(new BusinessProperty() { Name = "ItemCode", Value = (object)"" });
                item.Header.Add(new BusinessProperty() { Name = "WhsCode", Value = (object)su.Header.GetValue<string>("WhsCode") });
                item.Header.Add(new BusinessProperty() { Name = "SUCode", Value = (object)su.Header.GetValue<string>("Code") });
                item.Header.Add(new BusinessProperty() { Name = "SULine", Value = -1 });
                item.Header.Add(new BusinessProperty() { Name = "SULineQty", Value = (object)1 });
                item.Header.Add(new BusinessProperty() { Name = "Direction", Value = (object)"OUT" });
                item.Header.Add(new BusinessProperty() { Name = "DocLineNum", Value = (object)-1 });
                item.Header.Add(new BusinessProperty() { Name = "OriginalSU", Value = (object)"" });
                item.Header.Add(new BusinessProperty() { Name = "OriginalSULn", Value = (object)-1 });
                item.Header.Add(new BusinessProperty() { Name = "OriginalSUQty", Value = (object)-1 });
                item.Header.Add(new BusinessProperty() { Name = "DistNumber", Value = (object)"" });
                // Each entry is an OUT movement of the whole unit, with -1 or empty values where
                // no document line, source unit or batch applies.
                suQueue.Add(item);

                IRManager ir = new IRManager(Connection);

                // Always true here, since an entry was just added.
                if (suQueue.Count > 0)
                {
                    var irCode = ir.GetIRCode(bi.Header.GetValue<int>("DocEntry"), DocumentTypeID.Picking23);

                    // Clears the register's existing lines, with quotes doubled for the SQL
                    // literal, so the save below writes the full queue anew.
                    base.Connection.ExecuteQuery($"DELETE FROM \"@CT_WMS_IRG1\" WHERE \"Code\" = '{irCode?.Replace("'", "''")}'");

                    irDocNum = ir.SaveInventoryRegister(suQueue, bi.Header.GetValue<int>("DocEntry"), DocumentTypeID.Picking23, false, irCode);
                }
            }

            // Holds the number from the last pass of the loop.
            return irDocNum;
        }

        #endregion

    }
}
