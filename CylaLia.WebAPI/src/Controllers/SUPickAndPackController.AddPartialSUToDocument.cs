/*
 * Moves a storage unit, whole or in part, into a picking or packing document and returns the
 * document's refreshed display data. The request carries the target document and a line holding
 * the SU code and per-line selected quantities. Those quantities are copied onto the SU loaded
 * from the database, which decides between adding the SU as a single line and adding its selected
 * content. A checkpoint validation then runs, the SU is attached to the document, and the quantity
 * property is set on each matching document line before the display data is built.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilterAttribute]
    [SemaphorFilterActions]
    public partial class SUPickAndPackController : BaseController
    {
        /// <summary>
        /// Expects the first business item to be the target document and the second to be the
        /// source line; with entireSU true the quantity check and copy are skipped, so the SU is
        /// handled as fully taken.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/supickandpack/savepartialsu")]
        public HttpResponseMessage AddPartialSUToDocument(BusinessItemPlaceholder items, bool entireSU = false)
        {
            BusinessItem sourceDocument = items.BusinessItems[0];
            BusinessItem sourceLine = items.BusinessItems[1];

            // Rejects a partial move in which no sub-line has a selected quantity above zero.
            if (!entireSU && (sourceLine.Childs[0] as SubBusinessItem).Properties.Any(pr => pr["SelectedQty"] > 0) == false)
                return ResponseTools.GetErrorResponse(Translator.Translate("There must be at least one item with quantity greater than 0."));

            SUManager suManager = new SUManager(Connection);
            LicensePlate su = suManager.GetSU(sourceLine.Header.GetValue<string>("SUCode"));
            su.WorkflowID = sourceLine.WorkflowID;
            SUTools suTools = new SUTools { Connection = this.Connection };

            bool isSuEmpty = true;
            // Running counter across every sub-line of every item unit, matched against the source
            // line's WMSLineNum; units with 2 and 1 sub-lines get ids 0, 1 and 2.
            int lineId = 0;

            if (!entireSU)
            {
                foreach (SubBusinessItemContainer itemUnit in su.Childs[0].Properties)
                {
                    foreach (SubBusinessItemContainer line in itemUnit.SubLines)
                    {
                        line["SelectedQty"] = sourceLine.Childs[0].Properties.FirstOrDefault(sbi => sbi.GetValue<int>("WMSLineNum") ==  lineId).Properties.GetValue<double>("SelectedQty");
                        lineId++;
                    }

                    // The unit's selected quantity is the sum of its sub-lines, e.g. 3 + 2 gives
                    // 5.
                    itemUnit["SelectedQty"] = itemUnit.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));

                    // One unit not fully selected is enough to treat the SU as partial; isSuEmpty
                    // stays true only when every unit's Quantity equals its SelectedQty.
                    if (itemUnit["Quantity"] != itemUnit["SelectedQty"])
                        isSuEmpty = false;
                }
            }

            if (!isSuEmpty)
            {
                // Marks a partial SU with action code "3" before it is added to the document and
                // to its parent.
                su["SUAction"] = "3";
            }

            // The two branches differ only in passing the SU's CardCode for a LicensePlate target
            // and in setting unit-line AbsIDs from DocEntry otherwise.
            if (sourceDocument is LicensePlate)
            {
                if(isSuEmpty)
                {
                    // A fully taken SU becomes one line keyed by its code, using the item code of
                    // its first item unit and its warehouse as both warehouse arguments.
                    CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(sourceDocument.Childs[0] as SubBusinessItem, su["SUCode"],
                        su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"],
                        su["WhsCode"], sourceDocument["CardCode"], "1", "STU", "SU");

                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (CylaLia.Tools.Documents.TransactionWMS)sourceDocument["TransactionWMS"], CheckPointTypeEnum.AfterSourceDocumentLineAdded, sourceDocument, su);

                }
                else
                {
                    // A partial SU contributes its content instead, so the Updated checkpoint runs
                    // rather than Added.
                    suTools.AddSUContentToDocument(su, sourceDocument, su["CardCode"]);

                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (CylaLia.Tools.Documents.TransactionWMS)sourceDocument["TransactionWMS"], CheckPointTypeEnum.AfterSourceDocumentLineUpdated, sourceDocument, su);
                }
            }
            else
            {
                if(isSuEmpty)
                {
                    CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(sourceDocument.Childs[0] as SubBusinessItem, su["SUCode"],
                        su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"],
                        su["WhsCode"], sourceDocument["CardCode"], "1", "STU", "SU");

                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (CylaLia.Tools.Documents.TransactionWMS)sourceDocument["TransactionWMS"], CheckPointTypeEnum.AfterSourceDocumentLineAdded, sourceDocument, su);

                }
                else
                {
                    suTools.AddSUContentToDocument(su, sourceDocument);

                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (CylaLia.Tools.Documents.TransactionWMS)sourceDocument["TransactionWMS"], CheckPointTypeEnum.AfterSourceDocumentLineUpdated, sourceDocument, su);

                }
                SUPickAndPackTools.SetUnitLinesAbsID(sourceDocument, sourceDocument.Header.GetValue<int>("DocEntry"));
            }

            List<ItemIndex> items2 = new List<ItemIndex>();
            // Fills items2 with the items contained in the SU, driving the quantity refresh below.
            suTools.ListItemInSU(su, items2);
            CylaLia.Base.Tools.BusinessItemTools.AddSUToParent(sourceDocument, su, isSuEmpty);

            // Set up ParentWMSLineNum
            int parentWMSLineNum = sourceLine.GetValue<int>("ParentWMSLineNum", -1);
            su["ParentWMSLineNum"] = parentWMSLineNum;

            foreach (var itemCode in items2)
            {

                // Document lines whose item code and warehouse match the SU's, compared with
                // EqualsICIC.
                var sb = sourceDocument.Childs[0].Properties.Where(pp =>
                        pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode) &&
                        pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode", null))
                    )?.ToList();

                if (sb.Count() > 0)
                {
                    // Prefers the line whose WMSLineNum equals the parent line number; when none
                    // matches, including the -1 default, the first matching line is used.
                    SubBusinessItemContainer selectedLine = sb?.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == parentWMSLineNum) ?? sb?.First();

                    if (selectedLine != null)
                    {
                        Model.Helper.HelperQty hq = new Model.Helper.HelperQty(sourceDocument, selectedLine.Properties, this.Connection, itemCode.Itemcode, -1, sourceDocument.LicensePlates);
                        hq.SetQuantityProperty();
                    }
                }
            }

            // The response is 200 with the display data serialized as JSON.
            BusinessItem displayInfo = SUPickAndPackTools.GetDisplayData(sourceDocument, Connection);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(displayInfo, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
