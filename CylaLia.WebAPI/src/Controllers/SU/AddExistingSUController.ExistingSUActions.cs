/*
 * Handles the steps for adding existing storage units to a transaction: choosing what happens to a
 * scanned SU when the transaction ends, deleting it, and opening a batch line from a scanned
 * barcode. Each request carries the business item, and the SU is found in it by its SUCode. The
 * chosen action is stored on the SU, and the recursive SetNewParentSU writes NewSUParent onto its
 * content lines. The details and delete endpoints then replace the transaction's licence plates
 * with the item's and complete the transaction found by SUTransactionGUID. The set-action endpoint
 * only edits the item and returns it, without completing anything.
 */
using CylaLia.Base;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.SU;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;

using CylaLia.Base.Enums;
namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : BaseController
    {
        /// <summary>
        /// Records the action on the SU and completes the transaction with IsDelete false. An
        /// unknown SUCode throws, while an unknown transaction GUID returns an error response.
        /// </summary>
        [HttpPut]
        [Route("api/su/ExistingSUDetailsAction")]
        public HttpResponseMessage ExistingSUDetailsAction(Model.BusinessItem.BusinessItem item, string action)
        {

            var connection = Connection;

            var suCode = item.GetValue<string>("SUCode");

            var lp = DocumentsTools.FindLicencePlate(item, suCode);

            if (lp == null)
                throw new Exception("SU not found");

            lp["ActionAtTransactionEnd"] = action;

            string parentSU = string.Empty;

            // AddOnlyItems gives the SU's lines the parent "None". Any other action passes an
            // empty parent, which is still written onto each line; children marked AddOnlyItems
            // may then get their own parent.
            if (action.EqualsICIC("AddOnlyItems"))
            {
                parentSU = "None";
                SetNewParentSU(parentSU, lp, action);
            }
            else
            {
                SetNewParentSU(parentSU, lp, action);
            }

            string suTransactionGUID = item["SUTransactionGUID"];

            var siSuService = RootWorkItem.Services.Get<ISUTransactionService>();


            var transaction = siSuService.GetTransaction(suTransactionGUID);

            if (transaction == null)
                return ResponseTools.GetErrorResponse("Transaction not found");


            // The transaction's plates are replaced wholesale by those in the request, so the
            // completed transaction reflects the client's item rather than earlier server state.
            transaction.LicensePlates.Clear();
            transaction.LicensePlates.AddRange( item.LicensePlates);
            transaction.IsDelete = false;       

            return siSuService.Complete(suTransactionGUID, connection, Translator, CustomConfiguration);
        }
        /// <summary>
        /// The delete has two steps. Without ignoreQuestion, only a translated Yes/No confirmation
        /// is returned and the transaction is not touched.
        /// </summary>
        [HttpPut]
        [Route("api/su/ExistingSUDeleteSU")]
        public HttpResponseMessage ExistingSUDeleteAction(Model.BusinessItem.BusinessItem item ,bool ignoreQuestion =false)
        {
            var connection = Connection;
                

            string suCode = item["SUCode"] ;

            if (!ignoreQuestion)
            {
                var message = String.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), suCode);
                var NoButtonLabel = Translator.Translate("No");
                var YesButtonLabel = Translator.Translate("Yes");

                return ResponseTools.GetConfirmationResponse(message, YesButtonLabel, NoButtonLabel);
            }

            string suTransactionGUID = item["SUTransactionGUID"] ;

            var siSuService = RootWorkItem.Services.Get<ISUTransactionService>();


            var transaction = siSuService.GetTransaction(suTransactionGUID);

            if (transaction == null)
                return ResponseTools.GetErrorResponse("Transaction not found");


            // Selects every content line of the item's first child in Line mode before completing
            // with IsDelete true. The item must have at least one child.
            foreach (var contentLine in item.Childs[0].Properties)
                SelectAllInLine(item, contentLine, LineSelectionModeEnum.Line);
             

            transaction.LicensePlates.Clear();
            transaction.LicensePlates.AddRange(item.LicensePlates);
            transaction.IsDelete = true;       

            return siSuService.Complete(suTransactionGUID, connection, Translator, CustomConfiguration);
        }

        /// <summary>
        /// Writes both ActionAtTransactionEnd and UserSetAction on the SU and echoes the edited
        /// item as JSON. No transaction is looked up or completed here.
        /// </summary>
        [HttpPut]
        [Route("api/su/ExistingSUSetSUAction")]
        public HttpResponseMessage ExistingSUSetSUAction(Model.BusinessItem.BusinessItem value, string action)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            string suCode = value["SUCode"];

            LicensePlate lp = DocumentsTools.FindLicencePlate(value, suCode);
            lp["ActionAtTransactionEnd"] = action;
            lp["UserSetAction"] = action;


            // Returns 500 when no item of the SU is selected. The action fields are already set on
            // lp by then, but the edited item is not sent back.
            double selectedCount = DocumentsTools.LicencePlateCountSelected(lp);
            if (selectedCount == 0)
            {
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                response.Content = new StringContent(Translator.Translate("Must select at least one item"));

                return response;
            }

            string parentSU = string.Empty;

            // Unlike the details action, AddOnlyItems here takes the new parent from the item's
            // Parent value.
            if (action.EqualsICIC("AddOnlyItems"))
            {
                parentSU = value["Parent"];
                SetNewParentSU(parentSU, lp, action);
            }
            else
            {
                SetNewParentSU(parentSU, lp, action);
            }

            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(value, new JsonMediaTypeFormatter());

            return response;
        }
        /// <summary>
        /// Of the parsed batch and quantity, only the batch is used. The endpoint finds the
        /// StorageInfo line whose DistNumber matches it case-insensitively and opens that line's
        /// edit details by WmsLineNum and SubLineId.
        /// </summary>
        [HttpPut]
        [Route("api/existingsu/scannerbatches")]
        [SupportedScanningSegments("BatchNumber", "Quantity")]
        public HttpResponseMessage ScannerBatches([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {

            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            var item = scannerData.BusinessItem;
            var barcoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            bool isParsed = barcoder.Parse(scannerValue);

            var distNumber = string.Empty;
            var quantity = 0d;

            distNumber = barcoder.GetBatch();
            quantity = barcoder.GetQuantity();

            if (!string.IsNullOrEmpty(distNumber))
            {
                var storageInfo = item.Childs.Where(x => x.Id.EqualsICIC("StorageInfo")).FirstOrDefault();
                if (storageInfo != null)
                {
                    var line = storageInfo.Properties.Where(x => (bool)x.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (line != null)
                    {
                        int lineNum = (int)line["WmsLineNum"];
                        int subLineId = (int)line["SubLineId"];

                        return SetExistingSUEditLineDetails(item, lineNum, subLineId);

                    }
                }

            }
            // Reached when the scan yields no batch, the item has no StorageInfo child, or no line
            // matches the batch.
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Content = new StringContent(Translator.Translate("Invalid barcode"));

            return response;
        }


        /// <summary>
        /// Sets parent as NewSUParent on every content line of lp's first child, then walks the
        /// child plates. Under AddOnlyItems, only children also marked AddOnlyItems inherit the
        /// same parent. Under AddSU, children marked AddOnlyItems are re-parented to their own
        /// Parent value, which then spreads down as AddOnlyItems. Children with other actions are
        /// left unchanged.
        /// </summary>
        private void SetNewParentSU(string parent, LicensePlate lp, string action)
        {

            foreach (var contentLine in lp.Childs[0].Properties)
            {
                contentLine["NewSUParent"] = parent;
            }
            foreach (var child in lp.LicensePlates)
            {
                if (action.EqualsICIC("AddOnlyItems") && child["ActionAtTransactionEnd"].Equals(action, StringComparison.InvariantCultureIgnoreCase))
                {
                    SetNewParentSU(parent, child, action);
                }
                else if (action.EqualsICIC("AddSU") && child["ActionAtTransactionEnd"].Equals("AddOnlyItems", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For example, SU A set to AddSU has child B set to AddOnlyItems with Parent
                    // P. B's lines get NewSUParent P, and so do the lines of B's own AddOnlyItems
                    // children.
                    string parentSU = child["Parent"];
                    SetNewParentSU(parentSU, child, "AddOnlyItems");


                }
            }

        }
    }
}
