  /*
   * Removes one serial sub-line from a production receipt line through a two-call PUT exchange.
   * The first item in the payload is the receipt document and the second identifies the selected
   * line and sub-line. The matching detail entry is found by WMSLineNum in the document's first
   * child collection. After confirmation, the sub-line and its bin allocation are dropped, the
   * quantity is reduced and the updated document is sent back.
   */
  using CylaLia.Base;
  using CylaLia.WebAPI.Model;
  using CylaLia.Configuration;
  using System.Web.Http;
  using System.Net.Http;
  using CylaLia.Base.Extensions.Http;
  using CylaLia.WebAPI.Model.Placeholders;
  using CylaLia.WebAPI.Model.BusinessItem;
  using CylaLia.WebAPI.Tools;
  using System.Net;
  using System.Linq;
  using Classes = CylaLia.WebAPI.Model;
  using TimeActionFilter = CylaLia.WebAPI.Model.TimeActionFilter;

  namespace CylaLia.WebAPI.Controllers
  {
      [TimeActionFilter.TimeActionFilter]
      [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
      public partial class SAPProductionReceiptController : BaseController
      {
          [HttpPut]
          [Route("api/SAPProductionReceipt/RemoveSubLine")]
          public HttpResponseMessage RemoveSubLine(BusinessItemPlaceholder value, bool ignoreQuestion = false)
          {
              HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
              var wmsConnection = Request.GetWMSConnection(true);
              var businessItem = value.BusinessItems[0];
              var prodLine = value.BusinessItems[1];
              // SubLineNum is matched against LineId for both the sub-line and the bin allocation,
              // so they are removed as a pair.
              var subLineNum = (int)prodLine.Header["SubLineNum"];
              var detailEntry = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == prodLine["WMSLineNum"]);
              var prodSubline = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == prodLine["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
              var binAllocation = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == prodLine["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);

              // Without ignoreQuestion, only a translated yes/no confirmation is returned and the
              // document stays unchanged.
              if (!ignoreQuestion)
              {
                  string msg = Translator.Translate(string.Format("Are you sure to delete Serial '{0}' from the list ?", prodLine["DistNumber"]));
                  var no = Translator.Translate("No");
                  var yes = Translator.Translate("Yes");
                  return ResponseTools.GetConfirmationResponse(msg, yes, no, "");
              }

              else
              {
                  detailEntry.BinAllocations.Remove(binAllocation);
                  detailEntry.SubLines.Remove(prodSubline);
                  // Each sub-line counts as one serial, so 5 serials become 4.
                  detailEntry["Quantity"] -= 1;
                  // HelperQty then recomputes the quantity-related properties from the reduced
                  // Quantity for this item and line.
                  var helperQty = new Model.Helper.HelperQty(businessItem, detailEntry.Properties, Connection, detailEntry["ItemCode"], prodLine.Header["WMSLineNum"]);
                  helperQty.SetQuantityProperty();

                  // The whole updated document is returned as JSON, not just the changed line.
                  response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                  return response;
              }
          }
      }
  }
