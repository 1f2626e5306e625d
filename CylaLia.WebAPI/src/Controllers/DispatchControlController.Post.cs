/*
 * Records one dispatch check for a picked line of a pick list and returns the updated pick list.
 * The request carries the pick-list header as its first business item and the checked line as its
 * second; the header's first child holds the open lines, each with sub-lines. After checkpoint
 * validation, a record for the checked batch, serial or plain quantity is added through the
 * dispatch control object. The matching sub-line is then removed and the open line's quantity
 * reduced, or the line is dropped with an extra "Line" record. When no open lines remain, a header
 * record with line number -1 is added, and the modified header is sent back as JSON.
 */
using System;
using System.Linq;
using CylaLia.WMS.API.BusinessObjects.DispatchControl;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Core2;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class DispatchControlController : BaseController
    {
        [HttpPut]
        [Route("api/dispatchcontrol/Post")]
        public HttpResponseMessage Post([FromBody] BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsCn = Connection;
            // Position matters: index 0 must be the header and index 1 the checked line, so a
            // request with fewer than two items throws here.
            var header = value.BusinessItems[0];
            var bi = value.BusinessItems[1];


            // One instance is reused for every Add below, so fields set for an earlier record
            // carry into later ones unless overwritten; for example, the "Line" record keeps the
            // DistNumber and quantities of the checked record.
            using (var dcObj = CoreManager.GetUDO(wmsCn.Token, "CT_WMS_OVDA") as IDispatchControl)
            {

                int wmsLineNum = bi["WMSLineNum"];
                string manageType = bi["ManageType"];
                string docBaseEntry = header["DocEntry"];
                string idlineBase = bi["BaseDocLineNum"].ToString();
                // The header must contain an open line with this WMSLineNum, because its
                // UserFields are read in the validation call and its sub-lines and quantity are
                // changed later.
                var itemProperties = header.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

                CheckPointValidationManager.Manager.ExecuteValidation(wmsCn, Request, TransactionWMS.PickListReceiptShelfDisposal, CheckPointValidationManager.Manager.GetCheckPointPickedType(bi.Header["Type"]), header, bi, lineProperties: itemProperties, udf: itemProperties.UserFields);


                // The match ignores case, so "b" and "s" count too; any other value goes to the
                // else branch, which writes type "N" with an empty DistNumber.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase) || manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    SubBusinessItemContainer itemProperty;
                    // With this setting on, the first sub-property is taken whatever its number;
                    // otherwise the header's DistNumber must match one, since a null result fails
                    // when its properties are read below.
                    if (CustomConfiguration.ReadBoolValue("DispatchControlCheckOnlyForItem"))
                        itemProperty = bi.Childs[0].Properties.First();
                    else
                        itemProperty =
                        bi.Childs[0].Properties.FirstOrDefault(
                            prp =>
                            prp.Properties["DistNumber"].Equals(bi.Header["DistNumber"],
                                                                StringComparison.InvariantCultureIgnoreCase));
                    dcObj.U_LineNum = idlineBase.ToString();
                    dcObj.U_Status = "Y";
                    dcObj.U_Header = "N";
                    dcObj.U_DocBaseEntry = docBaseEntry;
                    dcObj.U_Type = manageType;

                    dcObj.U_DistNumber = itemProperty.Properties["DistNumber"];
                    dcObj.U_DocQty = itemProperty.Properties["Quantity"];
                    dcObj.U_CheckQty = bi["CheckQuantity"];


                    Tools.ControllerTools.DispatchControl.Manager.SaveExtraField(dcObj, bi);
                    // Add returns 0 on success; a nonzero result stops the request before any
                    // sub-line or quantity is changed.
                    if (dcObj.Add() != 0)
                        throw new InvalidOperationException("Adding the dispatch control record failed with code " + wmsCn.Company.GetLastErrorCode() + ".");


                    itemProperties.SubLines.RemoveAll(prp => prp.Properties["LineId"] == itemProperty.Properties["LineId"]);
                    // A count of one means the checked item had only this sub-property, so the
                    // open line is treated as fully checked.
                    if (bi.Childs[0].Properties.Count - 1 == 0)
                    {
                        dcObj.U_LineNum = idlineBase.ToString();
                        dcObj.U_Status = "Y";
                        dcObj.U_Header = "N";
                        dcObj.U_DocBaseEntry = docBaseEntry;
                        dcObj.U_Type = "Line";
                        dcObj.Add();

                        header.Childs[0].Properties.Remove(itemProperties);
                    }
                    else
                    {
                        var subBusinessItemContainer = itemProperties;
                        // Example: an open quantity of 10 with 4 checked leaves 6, and DisplayQty
                        // becomes "6" in the configured quantity format.
                        subBusinessItemContainer["Quantity"] -= itemProperty.Properties["Quantity"];
                        subBusinessItemContainer["DisplayQty"] = itemProperties["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    }

                }
                else
                {
                    // Items that are neither batch- nor serial-managed have no number to match, so
                    // the first sub-property is used.
                    var itemProperty = bi.Childs[0].Properties.First();
                    dcObj.U_LineNum = idlineBase.ToString();
                    dcObj.U_Status = "Y";
                    dcObj.U_Header = "N";
                    dcObj.U_DocBaseEntry = docBaseEntry;
                    dcObj.U_Type = "N";
                    dcObj.U_DistNumber = "";
                    dcObj.U_DocQty = itemProperty.Properties["Quantity"];
                    dcObj.U_CheckQty = bi["CheckQuantity"];

                    Tools.ControllerTools.DispatchControl.Manager.SaveExtraField(dcObj, bi);

                    if (dcObj.Add() != 0)
                        throw new InvalidOperationException("Adding the dispatch control record failed with code " + wmsCn.Company.GetLastErrorCode() + ".");

                    itemProperties.SubLines.RemoveAll(
                        prp => prp.Properties["LineId"] == itemProperty.Properties["LineId"]);
                    if (bi.Childs[0].Properties.Count - 1 == 0)
                    {
                        dcObj.U_LineNum = idlineBase.ToString();
                        dcObj.U_Status = "Y";
                        dcObj.U_Header = "N";
                        dcObj.U_DocBaseEntry = docBaseEntry;
                        dcObj.U_Type = "Line";
                        dcObj.Add();

                        header.Childs[0].Properties.Remove(itemProperties);
                    }
                    else
                    {
                        var subBusinessItemContainer = itemProperties;
                        subBusinessItemContainer["Quantity"] -= itemProperty.Properties["Quantity"];
                        subBusinessItemContainer["DisplayQty"] = itemProperties["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    }

                }

                // Once the last open line is removed, the whole document counts as checked; the
                // header record's U_Type is not set here, so it keeps the last value written.
                if (header.Childs[0].Properties.Count == 0)
                {
                    dcObj.U_LineNum = "-1";
                    dcObj.U_Status = "Y";
                    dcObj.U_Header = "Y";
                    dcObj.U_DocBaseEntry = docBaseEntry;
                    dcObj.Add();
                }
            }

            response.StatusCode = HttpStatusCode.OK;
            // The response carries the modified header rather than the checked line, so the client
            // gets back the lines still open.
            response.Content = new ObjectContent<BusinessItem>(header, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
