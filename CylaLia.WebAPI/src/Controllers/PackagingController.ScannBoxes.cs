/*
 * Two PUT endpoints handle box scanning during packaging. ScannBoxes validates one scanned box ID,
 * rejects a repeat, adds it as a row under the packing item's first child and updates the BoxCount
 * and ToScan counters. ScannBoxesFinish then either finishes the selected detail row, with special
 * handling for rows that share a MergeId, or closes the box set once ToScan is zero. It stores the
 * label item in the session and returns display data.
 */
namespace CylaLia.WebAPI.Controllers
{
    using System;
    using System.Linq;
    using System.Net;
    using CylaLia.WebAPI.Model.BusinessItem;
    using System.Web.Http;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.Base.CheckPointValidation;
    using CylaLia.Tools.CheckPointValidation.Configuration;
    using CylaLia.Base;
    using CylaLia.WebAPI.Tools;

    public partial class PackagingController : global::CylaLia.Base.BaseController
    {
        [HttpPut, Route("api/packaging/boxes/scanbox")]
        public IHttpActionResult ScannBoxes(ScannerPlaceholder scannerData)
        {
            BusinessItem packingBusinessItem = scannerData.PlaceHolder.BusinessItems[1];
            BusinessItem packageLabelBusinessItem = scannerData.PlaceHolder.BusinessItems[0];

            BusinessItem inParameters = new BusinessItem();
            inParameters["BoxId"] = scannerData.ScannerData.ScannerValue;

            // The box-scan checkpoint validation runs with the scanned value as BoxId before the
            // duplicate check and before any counter or row changes.
            CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, TransactionWMS.Packaging, CheckPointTypeEnum.BoxScan, packingBusinessItem, inParameters, null, null);

            // A string match on BoxID against every existing row rejects the scan: scanning "B7"
            // twice throws on the second call.
            if (packingBusinessItem.Childs[0].Properties.Count(pr => pr.GetValue<string>("BoxID") == scannerData.ScannerData.ScannerValue) > 0)
                throw new Exception("Box already scanned");


            bool isLastBox = false;
            // LastBox is read only when the header holds it, so a missing header value gives
            // false.
            if (packingBusinessItem.Header.Count(pr => pr.Name == "LastBox") > 0)
                isLastBox = packingBusinessItem["LastBox"];

            SubBusinessItemContainer newProperty = new SubBusinessItemContainer();
            newProperty.Properties.Add(new BusinessProperty() { Name = "BoxID", Value = scannerData.ScannerData.ScannerValue });
            newProperty.Properties.Add(new BusinessProperty() { Name = "LastBox", Value = isLastBox });

            packingBusinessItem.Childs[0].Properties.Add(newProperty);

            int boxCountValue = packingBusinessItem.Header.GetValue<int>("BoxCount");
            int boxQty = packingBusinessItem.Header.GetValue<int>("BoxQty");
            int toScan = packingBusinessItem.Header.GetValue<int>("ToScan");
            // With BoxCount 3 and ToScan 1, the result is BoxCount 4 and ToScan 0, which sets
            // CanClose; CanClose is set only at exactly zero and never cleared here.
            boxCountValue++;
            toScan--;
            if (toScan == 0)
            {
                packingBusinessItem["CanClose"] = true;
            }
            packingBusinessItem["BoxCount"] = boxCountValue;
            packingBusinessItem["ToScan"] = toScan;

            // The updated item is returned to the caller; this method does not put it in the
            // session.
            return Content(HttpStatusCode.OK, packingBusinessItem);
        }

        [HttpPut, Route("api/packaging/boxes/scanboxfinish")]
        public IHttpActionResult ScannBoxesFinish(ScannerPlaceholder scannerData)
        {
            // The packing item comes from the session at index 0, and the label item is at index
            // 1, the reverse of the indexes ScannBoxes reads.
            BusinessItem packingBusinessItem = GetBusinessItemFromSession(scannerData.PlaceHolder.BusinessItems[0]);

            BusinessItem packageLabelBusinessItem = scannerData.PlaceHolder.BusinessItems[1];

            int toScan = packageLabelBusinessItem.Header.GetValue<int>("ToScan");
            bool fromDetails = false;
            // FromDetails defaults to false when the label header lacks it.
            if (packageLabelBusinessItem.Header.Count(pr => pr.Name == "FromDetails") > 0)
                fromDetails = packageLabelBusinessItem["FromDetails"];
            BusinessItem sebBusinessItemToGoFinish;
            if (fromDetails)
            {
                // selectedRow is dereferenced right away, so one child row must have Selected set.
                SubBusinessItemContainer selectedRow = packingBusinessItem.Childs[0].Properties.FirstOrDefault(pr => pr["Selected"]);
                bool thereIsMerge = selectedRow.Properties.Count(pr => pr.Name == "MergeId") > 0;
                BusinessItem suBusinessItemToFinish = null;
                bool updateSUToLine = false;
                if (thereIsMerge)
                {
                    // Merged rows are marked one at a time, and every row carrying the same
                    // MergeId is collected for the header check below.
                    selectedRow["Highlighted"] = "finishedMerged";
                    var mergeID = selectedRow["MergeId"];
                    var mergedLinesAll = packingBusinessItem.Childs[0].Properties.Where(pr => pr.Properties.Count(p => p.Name == "MergeId") > 0 && pr["MergeId"] == mergeID).ToList();
                    if (mergedLinesAll.Count(pr => pr["Highlighted"].ToString().StartsWith("fisnished")) == mergedLinesAll.Count)
                        updateSUToLine = true;
                    var firstLine = mergedLinesAll[0];
                    // The first merged row gets the header marker only when it belongs to the
                    // selected row's SU.
                    if (firstLine["SUCode"] == selectedRow["SUCode"])
                        firstLine["Highlighted"] = "finishedMergedHeader";
                }
                else
                {
                    updateSUToLine = true;
                    selectedRow["Highlighted"] = "finished";
                    // First throws when no license plate has the row's SUCode.
                    suBusinessItemToFinish = packingBusinessItem.LicensePlates.First(s => s["SUCode"] == selectedRow["SUCode"]);
                }

                if (updateSUToLine && suBusinessItemToFinish != null)
                {
                    // The license plate is saved together with the row's LogBoxes value.
                    SaveSUToDb(suBusinessItemToFinish, packageLabelBusinessItem, selectedRow["LogBoxes"]);
                }

                // Clearing Selected lets the next call pick a different row.
                selectedRow["Selected"] = false;
            }
            else
            {
                // Outside the details path, the label's first child is attached and the form is
                // flagged to close only once nothing is left to scan; otherwise an error response
                // with an empty message returns and the session is left unchanged.
                if (toScan == 0)
                {
                    packingBusinessItem.Childs.Add(packageLabelBusinessItem.Childs[0]);
                    packingBusinessItem["CloseOnFormRefresh"] = true;
                }
                else
                {
                    return ResponseMessage(Tools.ResponseTools.GetErrorResponse(""));
                }
            }
            sebBusinessItemToGoFinish = SUPickAndPackTools.GetDisplayData(packingBusinessItem, null);
            // The label item, not the packing item, is stored under the label's WorkflowID.
            Session.Set(packageLabelBusinessItem.WorkflowID, packageLabelBusinessItem);
            return Content(HttpStatusCode.OK, sebBusinessItemToGoFinish);
        }

    }
}
