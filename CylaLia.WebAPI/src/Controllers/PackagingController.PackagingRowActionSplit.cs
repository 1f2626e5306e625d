/*
 * Handles the packaging screen's row-split action on the business item kept in the session for the
 * workflow. With type 0 and no NumBoxes query value it returns a dialog asking for that number;
 * with a valid number it moves that many full boxes from the selected row's pallet onto a new
 * storage unit and adds a matching row below the source row. With type 1 it takes every row
 * sharing the selected row's MergeId and gives each its own new pallet. Both branches then call
 * RecalculatePallets, build display data and write the item back to the session; any other type
 * returns 204.
 */
using CylaLia.WebAPI.Model.UI.Workflows.Response;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
namespace CylaLia.WebAPI.Controllers 
{
	public partial class PackagingController : BaseController
	
    
	{
        [HttpPut]
        [Route("api/packaging/rowAction/split")]
        public IHttpActionResult PackagingRowActionSplit(BusinessItem bi, int row = -1, int type = 0)
        {            
            // The posted item is swapped for the session copy, so every change below is made on
            // the session state and saved again at the end.
            bi = GetBusinessItemFromSession(bi);
            if(type == 0)
            {
                // The first call, without NumBoxes, falls through to the dialog below; the client
                // then repeats the call with the chosen number.
                var QueryStrings = Request.GetQueryStrings();
                if (QueryStrings.ContainsKey("NumBoxes"))
                {
                    var numBoxesStr = Request.GetQueryString("NumBoxes");
                    var numBoxes = 0;
                    // Non-numeric input becomes 0 and is then rejected by the check that follows.
                    if (!Int32.TryParse(numBoxesStr, out numBoxes))
                        numBoxes = 0;
                    if(numBoxes <= 0)
                        throw new Exception("Please select number of boxes to take");
                    // Row is an index into the first child's Properties, which also drives the
                    // insert position below.
                    if (row < 0 || row >= ((SubBusinessItem)bi.Childs[0]).Properties.Count)
                        throw new Exception("Please select a row to split");
                    //BUSINESS LOGIC
                    var sourcePallet = bi.LicensePlates.FirstOrDefault(s => ((BusinessItem)s)["SUCode"].Equals(((SubBusinessItem)bi.Childs[0]).Properties[row]["SUCode"], StringComparison.InvariantCultureIgnoreCase));
                    // Example: with 10 full boxes, 10 is rejected as taking the whole pallet and
                    // 11 fails with "must be less than 10"; 3 passes.
                    var fullBoxes = ((SubBusinessItem)bi.Childs[0]).Properties[row].GetValue<int>("FullBoxesQty");
                    if (fullBoxes == numBoxes)
                        throw new Exception("Cannot take all boxes from palette");
                    if(fullBoxes < numBoxes)                    
                        throw new Exception($"Number of boxes must be less than {fullBoxes}");
                    //take packInstruction
                    var packaging = sourcePallet["Attr1"];
                    var rowCount = 0;
                    // Single quotes in the pack instruction code are doubled so the value stays
                    // inside the SQL string literal.
                    var packagingBI = Connection.ExecuteList($"SELECT \"U_Count\" FROM \"@CT_WMS_PKI1\" WHERE \"Code\" = '{Convert.ToString((object)packaging).Replace("'", "''")}'", ref rowCount);
                    // boxContent is the per-box quantity, used to turn box counts into item
                    // quantities for both pallets.
                    var boxContent = packagingBI[2].Header.GetValue<double>("U_Count");
                    //next row, palette
                    var newRow = sourcePallet.Clone() as LicensePlate;
                    var suManager = new SUManager(Connection);
                    // The clone of the source pallet takes the new unit's SUCode and Code, so it
                    // is no longer tied to the source pallet.
                    var newSU = suManager.NewSU();

                    newRow["SUCode"] = newSU["SUCode"];
                    // InDB is set to false on the copy, which otherwise keeps the value cloned
                    // from the source pallet.
                    newRow["InDB"] = false; ;
                    newRow["Code"] = ((BusinessItem)newSU)["Code"];

                    // Example: taking 3 boxes of 12 gives the new pallet Attr2 3 and quantity 36;
                    // the source pallet then loses 36 and shows 7 full boxes. Attr2 and Attr3
                    // carry the same box counts as FullBoxesQty and LastBoxQty, as the type 1
                    // branch also sets them.
                    newRow["Attr2"] =  numBoxes;
                    newRow["Attr3"] =  0;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["Quantity"]                       = numBoxes * boxContent;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0].SubLines[0]["Quantity"]           = numBoxes * boxContent;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["DisplayQty"]                     = numBoxes;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["ExtraFieldTwo"]                  = "";
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["Highlighted"]                    = "standard";
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["SUCode"]                         = newRow["SUCode"];
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["FullBoxesQty"]                   = numBoxes;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["LastBoxQty"]                     = 0;
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["Completed"]                      = 0;


                    // The visible row for the new pallet is copied from the selected row, so its
                    // other fields match the source before the box values are overwritten.
                    var clonedSourceRow = ((SubBusinessItem)bi.Childs[0]).Properties[row].Clone() as SubBusinessItemContainer;
                    clonedSourceRow["DisplayQty"                ] = numBoxes;
                    clonedSourceRow["ExtraFieldTwo"             ] = "";
                    clonedSourceRow["Highlighted"               ] = "standard";
                    clonedSourceRow["SUCode"                    ] = newRow["SUCode"];
                    clonedSourceRow["FullBoxesQty"              ] = numBoxes;
                    clonedSourceRow["LastBoxQty"                ] = 0;
                    clonedSourceRow["Completed"                 ] = 0;
                    clonedSourceRow["Selected"                  ] = false;
                    clonedSourceRow["Order"                     ] = 3;
                    
                    ((SubBusinessItem)newRow.Childs[0]).Properties[0]["Selected"] = false;
                    // The new row is placed directly after the source row: appended when the
                    // source is the last row, inserted at row + 1 otherwise.
                    if (row == ((SubBusinessItem)bi.Childs[0]).Properties.Count - 1)
                    {
                        ((SubBusinessItem)bi.Childs[0]).Properties.Add(clonedSourceRow);
                    }
                    else
                    {
                        ((SubBusinessItem)bi.Childs[0]).Properties.Insert(row + 1, clonedSourceRow);
                    }
                    // After the new pallet is added, the source pallet's quantities and box counts
                    // are reduced and the selected row is set to the remaining full boxes.
                    bi.LicensePlates.Add(newRow);


                    //Update Source pallet
                    ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["Quantity"] -= numBoxes * boxContent;
                    ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0].SubLines[0]["Quantity"] -= numBoxes * boxContent;
                    ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["FullBoxesQty"] = fullBoxes - numBoxes;
                    ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["DisplayQty"] = ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["FullBoxesQty"];

                    ((SubBusinessItem)bi.Childs[0]).Properties[row]["FullBoxesQty"] = ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["FullBoxesQty"];
                    ((SubBusinessItem)bi.Childs[0]).Properties[row]["DisplayQty"]   = ((SubBusinessItem)sourcePallet.Childs[0]).Properties[0]["FullBoxesQty"];
                    ((SubBusinessItem)bi.Childs[0]).Properties[row]["Highlighted"]  = "standard";
                    ((SubBusinessItem)bi.Childs[0]).Properties[row]["Selected"] = false;
                    ((SubBusinessItem)bi.Childs[0]).Properties[row]["Order"] = 3;
                    // Runs only once the row lists and the pallets show the split.
                    RecalculatePallets(bi);
                    var di = SUPickAndPackTools.GetDisplayData(bi);
                
                    // Saving under WorkflowID keeps the split for the next call on this workflow.
                    Session.Set(bi.WorkflowID, bi);
                    return Content(HttpStatusCode.OK, di);
                }
                // Dialog definition: one required integer field named NumBoxes with a default of
                // 1, matching the query key read above.
                var newBi = new BusinessItem();
                newBi.Header.Add(new BusinessProperty()
                {
                    DataType = PropertyDataType.dtInt,
                    Name = "NumBoxes",
                    Required = true,
                    Value = 1,                    
                });
                ActionResponse response = new ActionResponse();
                response.ContentType = Model.Enums.ContentType.ciBusinessItem;
                response.Content = newBi;
                response.Status = Model.Enums.ActionStatus.action;
                HttpResponseMessage dialogResponse = new HttpResponseMessage(HttpStatusCode.OK);
                // The WMSContentType header labels the body as an ActionResponse.
                dialogResponse.Headers.Add("WMSContentType", "ActionResponse");
                // The response is written with the JSON formatter, whatever the request's Accept
                // header says.
                dialogResponse.Content = new ObjectContent<ActionResponse>(response, new JsonMediaTypeFormatter());
                return ResponseMessage(dialogResponse);

            }
            if (type == 1)
            {
                // Same bounds check as the box split, since row indexes the same list.
                if (row < 0 || row >= ((SubBusinessItem)bi.Childs[0]).Properties.Count)
                    throw new Exception("Please select a row to split");
                SUManager sm = new SUManager(Connection);
                // The MergeId is read once before the loop, because the loop removes that property
                // from each matching row.
                object mergeId = ((SubBusinessItem)bi.Childs[0]).Properties[row]["MergeId"];
                // Rows are compared to the selected row's MergeId by value with object.Equals;
                // rows without a MergeId property are skipped first,
                // so the indexer is never asked for a missing name.
                var rows = ((SubBusinessItem)bi.Childs[0]).Properties.Where(pr => pr.Properties.Count(p => p.Name == "MergeId") > 0 && object.Equals(pr["MergeId"], mergeId));
                // The query is lazy, so rows are tested as the loop reaches them; removing MergeId
                // touches each row's own property list, not the list being walked.
                foreach (SubBusinessItemContainer rw in rows)
                {
                    // Once MergeId is removed, the row no longer counts as merged and a later type
                    // 1 call will skip it.
                    rw.Properties.RemoveAll(p => p.Name == "MergeId");
                    rw["Highlighted"] = "standard";
                    rw["Selected"] = false;
                    rw["Order"] = 3;
                    // The pallet that held this row, matched by SUCode, is removed before the row
                    // gets its own pallet.
                    var pallet = bi.LicensePlates.FirstOrDefault(s => ((BusinessItem)s)["SUCode"] == rw["SUCode"]);
                    if (pallet != null)
                    {
                        bi.LicensePlates.Remove(pallet);
                    }
                    // Each matched row gets a separate new storage unit whose Attr1 to Attr3 come
                    // from its pack instruction and box counts.
                    var newPallet = sm.NewSU();
                    ((SubBusinessItem)newPallet.Childs[0]).Properties.Add(rw);
                    ((BusinessItem)newPallet)["Attr1"] = rw["PackInstruction"];
                    ((BusinessItem)newPallet)["Attr2"] = rw["FullBoxesQty"];
                    ((BusinessItem)newPallet)["Attr3"] = rw["LastBoxQty"];
                    bi.LicensePlates.Add(newPallet);
                    // The row's SUCode is updated last so it points to the pallet that now holds
                    // it.
                    rw["SUCode"] = ((BusinessItem)newPallet)["SUCode"];
                }
                // Recalculation and the session save happen once, after every merged row has
                // moved.
                RecalculatePallets(bi);
                var di = SUPickAndPackTools.GetDisplayData(bi);
                Session.Set(bi.WorkflowID, bi);
                return Content(HttpStatusCode.OK, di);
            }
            // Any type other than 0 or 1 changes nothing and returns 204.
            return StatusCode(HttpStatusCode.NoContent);
        }       
	}
}
