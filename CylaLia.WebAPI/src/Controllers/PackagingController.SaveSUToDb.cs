/*
 * Saves a finished storage unit and, when asked, its scanned boxes, and serves two packaging
 * endpoints. SaveSUToDb sets an SSCC only when the default template is defined, saves the unit,
 * then writes one box record per row of the "Boxes" child. The manco action reloads the business
 * item from the session, flags one row, recalculates pallets and stores the item back under its
 * workflow ID.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Session;
using CylaLia.Base.SU;
using CylaLia.Base.Tools.SSCC;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model;
using SAPbobsCOM;
using System.Net.NetworkInformation;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : CylaLia.Base.BaseController
    {
        private void SaveSUToDb(BusinessItem su, BusinessItem bi, string logBoxes)
        {
            var suManager = new SUManager(Connection);

            var isDefined = new SSCCTools();
            // The SSCC is generated before SaveSU so the saved unit carries it; without a
            // definition, su["SSCC"] is left as it is.
            var tempSSCC = isDefined.ExistSSCCDefinition(Connection, isDefined.DefaultSSCCTemplateCode);
            
            if (tempSSCC)
            {
                var sscc = isDefined.GenerateSSCC(Connection, isDefined.DefaultSSCCTemplateCode);
                su["SSCC"] = sscc;
            }

            var sbi = suManager.SaveSU(su);
            // The comparison ignores case, so "y" also turns on box logging; any other value saves
            // only the unit.
            if (logBoxes.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
            {
                //save boxes
                var boxesChild = bi.Childs.FirstOrDefault(c => c.Id.Equals("Boxes", StringComparison.InvariantCultureIgnoreCase));
                var boxCodeGenerator = new CodeGenerator("CT_WMS_OPBX", 20);

                if (boxesChild != null && boxesChild.Properties.Count > 0)
                {
                    foreach (var box in boxesChild.Properties)
                    {
                        // Each box gets a fresh code, used as both Code and Name; with SULineId -1
                        // and an empty ItemCode, the record links to the unit only through SUCode.
                        var boxCode = boxCodeGenerator.GenerateCode(Connection);
                        BoxesModel boxesModel = new BoxesModel()
                        {
                            Code = boxCode,
                            Name = boxCode,
                            SUCode = su["SUCode"],
                            SULineId = -1,
                            ItemCode = "",
                            BoxCode = box.Properties["BoxID"],
                            LastBox = box.Properties["LastBox"] ? "Y" : "N"
                        };
                        Connection.SaveMasterDataUdo(boxesModel);
                    }
                }
            }
        }

        [HttpPut]
        [Route("api/packaging/details/scannerfinish")]
        public IHttpActionResult PackagingDetailsScannerFinish(ScannerPlaceholder scanner, int docEntry = -1)
        {
            return SaveFinishedSU(scanner.PlaceHolder);
        }
        
        [HttpPut]
        [Route("api/packaging/rowAction/manco")]
        public IHttpActionResult PackagingRowActionManco(BusinessItem bi, int row = -1)
        {
            bi = GetBusinessItemFromSession(bi);
            // The row is flagged and deselected before RecalculatePallets runs, so the
            // recalculation sees it as unselected.
            bi.Childs[0].Properties[row]["Highlighted"] = "manco";
            bi.Childs[0].Properties[row]["Selected"] = false;
            bi.Childs[0].Properties[row]["Order"] = 4;
            RecalculatePallets(bi);
            var outbi = SUPickAndPackTools.GetDisplayData(bi);

            // The session gets the updated item rather than the display data, so later actions in
            // the same workflow see the flagged row.
            Session.Set(bi.WorkflowID, bi);

            return Content(HttpStatusCode.OK, outbi);
        }
    }
}
