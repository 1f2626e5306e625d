/*
 * Handles a PUT that creates a requested number of new storage units in one pass and returns them
 * together with the request. The header supplies the count, warehouse, bin and card code, and the
 * first child supplies the item each unit will carry. A fresh license plate is requested for each
 * unit and added to the item's license plates. A summary row with the plate's code, SSCC and line
 * index is added to a new "SUList" child, so the caller gets back the same business item enriched
 * with both.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.Extensions.Warehouse;
using Newtonsoft.Json;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem.Base;

using CylaLia.Base.UDF;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : global::CylaLia.Base.BaseController
    {
        [Route("api/su/SUWizard/Execute")]
        [HttpPut]
        public HttpResponseMessage SUWizardExecute(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // Only the first child is used later, so a missing or empty first child is rejected
            // before any plate is created.
            if (bi.Childs.Count == 0 || bi.Childs[0].Properties.Count == 0)
            {
                return ResponseTools.GetErrorResponse("Please pick any item");
            }

            // A count of zero or less skips the loop, so the response still carries an empty
            // SUList child and no new plates.
            int SUCount = bi.Header.GetValue<int>("SUCount");

            string whsCode = bi.Header.GetValue<string>("WhsCode");
            int BinAbsEntry = bi.Header.GetValue<int>("BinAbsEntry");

            bool show_UDF = CustomConfigurationManager.GetReader(this.Connection).ReadBoolValue("SUEnableShowAndEditUDFinSUInFo") && global::CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(Connection, UDFConfigReader.ConfigTransactionType.SUInfo);

            var sbi = bi.Childs[0];
            var cardCode = bi.Header.GetValue<string>("CardCode");
            bool copyCardCode= this.CustomConfiguration.ReadBoolValue("SUCopyCardCodeEveryTimeNewGRPOIsAdded");

            var suList = new SubBusinessItem();
            suList.Id = "SUList";
            bi.Childs.Add(suList);

            for (int i = 0; i < SUCount; i++)
            {
                var lp = LicensePlateManager.GetNewLicensePlate(Connection, false, "CT_WMS_OSTU", "", "", whsCode);
                
                lp["WhsCode"] = whsCode;
                lp["Save"] = true;
                lp.Header["ShowUDF"] = show_UDF;

                // A bin entry of zero or less is stored as an empty string instead of a number.
                if (BinAbsEntry > 0)
                    lp["BinAbs"] = BinAbsEntry;
                else
                    lp["BinAbs"] = "";

                lp["BinCode"] = Connection.BinCode( BinAbsEntry);
                lp["Status"] = "O";
                if(copyCardCode) lp["CardCode"] = cardCode;

                // Each plate gets the item picked in the request as its first child and takes the
                // request's user fields.
                lp.Childs[0] = sbi;
                lp.UserFields = bi.UserFields;

                bi.LicensePlates.Add(lp);
           
                var sscc_sbi = new SubBusinessItemContainer();
                sscc_sbi.Properties.Add(new BusinessProperty() { Name = "Completed", Value = "1" });
                sscc_sbi.Properties.Add(new BusinessProperty() { Name = "SUCode", Value = lp["SUCode"] });
                sscc_sbi.Properties.Add(new BusinessProperty() { Name = "SSCC", Value = lp["SSCC"] });
                sscc_sbi.Properties.Add(new BusinessProperty() { Name = "UoM", Value = "STU" });
                sscc_sbi.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = i });
                suList.Properties.Add(sscc_sbi);
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());

            return response;
        }
    }
}
