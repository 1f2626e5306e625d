/*
 * Adds a storage unit (SU), whole or in part, to the parent business item sent by the client and
 * returns that parent. It loads the business item stored in the session under biUid, whose first
 * child holds the quantities the user selected, and copies those quantities onto the lines and
 * sublines of the SU read from the database. A partial pick appends cloned lines with new
 * WMSLineNum values and runs ExpandSU validation. A whole pick either copies the SU's content
 * lines or adds one line for the SU, depending on a configuration flag, and runs AddSU validation.
 * AddSUToParent then attaches the SU in both cases.
 */
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using SAPbobsCOM;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
using System.Web.Http.Controllers;
using System.Net.Http.Formatting;



namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {

        [HttpGet, HttpPut, Route("api/su/suinfo/addsu")]
        public IHttpActionResult AddPartialSUToDocument(CylaLia.WebAPI.Model.BusinessItem.BusinessItem parent, string biUid, string suAction = "", bool entireSU = false)
        {
            var mainBi = Session.Get<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(biUid);
            // In partial mode at least one session line must have a SelectedQty above zero, or an
            // error response is returned before any database read.
            if (!entireSU && !mainBi.Childs[0].Properties.Any(pr => pr["SelectedQty"] > 0))
            { return ResponseMessage(ResponseTools.GetErrorResponse("There must be at least one item with quantity greater than 0.")); }
            SUManager manager = new CylaLia.Base.SU.SUManager(Connection);
            // The SU code comes from the session item's header, not from the parent.
            CylaLia.WebAPI.Model.BusinessItem.LicensePlate su = manager.GetSU(mainBi.Header.GetValue<string>("SUCode"), false, false);
            su.WorkflowID = mainBi.WorkflowID;         

            var mgr = new SUTools { Connection = this.Connection };
            // The loop below runs only when entireSU is false and can only set this flag to false,
            // so the whole-SU branch is taken only when entireSU is true.
            bool removeEntireSU = entireSU;
            int lineId = 0;
            if (!entireSU)
            {
                foreach (var line in su.Childs[0].Properties)
                {
                    // lineId counts sublines across every SU line, so the document line is matched
                    // by its WMSLineNum against that running subline index. For example, if the
                    // first SU line has two sublines, they read the document lines numbered 0 and
                    // 1, and the next SU line starts at 2. Each index must have a matching
                    // document line, or docQty.Value throws. Each subline gets the docQty of its
                    // own document line.
                    foreach (var sl in line.SubLines)
                    {
                        var docQty = mainBi.Childs[0].Properties.FirstOrDefault(sbi => sbi.GetValue<int>("WMSLineNum") == lineId)?.Properties.GetValue<double>("SelectedQty");
                        sl["SelectedQty"] = docQty.Value; lineId++;
                    }
                    // A line's selection is the sum of its sublines, so sublines of 2 and 3 give
                    // 5.
                    line["SelectedQty"] = line.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
                    if (line["Quantity"] != line["SelectedQty"])
                        removeEntireSU = false;
                }
                     
            }
            if (!removeEntireSU)
            {
                su["SUAction"] = "3";
                // Only lines with a selection are copied, and a line whose selection is zero adds
                // nothing.
                var itemsToAdd = su.Childs[0].Properties.Where(ln => ln["SelectedQty"] > 0);
                foreach (var it in itemsToAdd)
                {
                    // The clone becomes a new line whose Quantity is the selected amount and whose
                    // SelectedQty is reset to 0. For example, 5 selected out of 8 gives a line of
                    // 5. Only the first subline is updated this way.
                    var line = it.Clone() as SubBusinessItemContainer;
                    line["Quantity"] = it["SelectedQty"];
                    line["LineId"] = -2;
                    line["BinAbsEntry"] = su["BinAbs"];
                    line["SelectedQty"] = 0;
                    line["FromWhsCode"] = su["WhsCode"];
                    line.SubLines[0]["Quantity"] = it["SelectedQty"];
                    line.SubLines[0]["SelectedQty"] = 0;
                    // The maximum is recomputed on each pass, so if the parent's highest
                    // WMSLineNum is 7, two added lines get 8 and then 9. Max throws on an empty
                    // line list, so the parent must already have at least one line.
                    int addedlastLine = parent.Childs[0].Properties.Max(l => l.GetValue<int>("WMSLineNum"));
                    addedlastLine++;
                    line["WMSLineNum"] = addedlastLine;
                    parent.Childs[0].Properties.Add(line);
                }
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)parent["TransactionWMS"], CheckPointTypeEnum.ExpandSU, parent, su);
            }
            else
            {
                // This flag chooses between copying the SU's content lines and adding a single
                // line for the SU itself.
                bool takeContentWhenAddSUToAnotherSU = CustomConfiguration.ReadBoolValue("SUTakeContentWhenAddSUToAnotherSU");
                if (takeContentWhenAddSUToAnotherSU)
                {
                    su["SUAction"] = OutSUAction.EntireSUContentOnly;
                    foreach (var itemToAdd in su.Childs[0].Properties)
                    {
                        // Zero-quantity lines are skipped, and each copied line keeps its full
                        // Quantity.
                        if (itemToAdd["Quantity"] == 0)
                        {
                            continue;
                        }
                        var line = itemToAdd.Clone() as SubBusinessItemContainer;
                                     
                        line["LineId"] = -2;
                        line["BinAbsEntry"] = su["BinAbs"];
                        line["FromWhsCode"] = su["WhsCode"];
                        // Creates the first child when the parent has none, so the Add below has a
                        // list to append to.
                        if (parent.Childs != null && parent.Childs.Count == 0)
                            parent.Childs.Add(new SubBusinessItem());
                        parent.Childs[0].Properties.Add(line);
                    }
                }
                else
                {
                    // The new line takes its ItemCode from the SU's first content line, so the SU
                    // must hold at least one line.
                    BusinessItemTools.AddLineToBusinessItem(
                                                                parent.Childs[0]
                                                                , su["SUCode"]
                                                                , su.Childs[0].Properties.FirstOrDefault()["ItemCode"]
                                                                , su["WhsCode"]
                                                                , su["WhsCode"]
                                                                , parent["CardCode"]
                                                                , "1"
                                                                , "STU"
                                                                , "SU"
                                                                , -1
                                                                , -1
                                                                , 1
                                                                , 0
                                                                , 1
                                                                , ""
                                                                , "1"
                                                                );
                    su["SUAction"] = OutSUAction.EntireSU;
                }
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)parent["TransactionWMS"], CheckPointTypeEnum.AddSU, parent, su);
            }
            
            // Both branches end here, and removeEntireSU tells AddSUToParent whether the whole SU
            // was taken.
            BusinessItemTools.AddSUToParent(parent, su, removeEntireSU);

            // The changed parent is returned with status 200.
            return Content(HttpStatusCode.OK, parent);
        }
    }
}
