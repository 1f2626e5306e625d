/*
 * Handles a POST that splits a storage unit's content, either by moving the picked Target lines
 * into a newly created SU or by releasing nested SUs from it back to stock. The request's SUCode
 * loads the existing license plate, and form-save checkpoint validation runs on it before any
 * write. The NewSU and ReleaseToStock header flags choose the branch, and if neither is set
 * nothing is changed. After either branch, a Source whose quantities are all zero closes the
 * original SU and records it in the inventory register. Otherwise the original SU's content is
 * replaced by the Source lines and saved.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Core;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// The bi argument carries the SUCode, the NewSU and ReleaseToStock flags, and two
        /// children: Target for picked lines and Source for what stays in the original SU.
        /// </summary>
        [HttpPost]
        [Route("api/su/sudisassembly",Name ="sudisassemblysave")]
        public HttpResponseMessage SaveSUdisassembly(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi)
        {
            var rec = 0;
            var response = new HttpResponseMessage();
            var conn = Request.GetWMSConnection();

            // A missing or empty Target returns an error before validation or any database write.
            var target = bi.Childs.FirstOrDefault(c => c.Id.Equals("Target", StringComparison.InvariantCultureIgnoreCase));
            if (target == null || target.Properties.Count == 0)
            {
                response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("Please pick any item");
                return response;

            }
            var suCode = bi["SUCode"];
            var source = bi.Childs.FirstOrDefault(c => c.Id.Equals("Source", StringComparison.InvariantCultureIgnoreCase));
            // True when every Source line has Quantity 0. For example, three lines that are all 0
            // give 3 == 3. An empty Source also gives 0 == 0, so it counts as fully disassembled.
            var itemsToDisassemblyAreZero = source.Properties.Count(q => q.GetValue<double>("Quantity") == 0) == source.Properties.Count;

            var suManager = new CylaLia.Base.SU.SUManager(Connection);
            var irManager = new CylaLia.Base.SU.IRManager(Connection);
            LicensePlate lpl = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetLicensePlate(Connection, suCode);
            // Validation runs on the loaded plate and its user fields before either branch touches
            // data.
            CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.GenericSUCheckpointValidation, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.FormSave, lpl, null, null, lpl.UserFields);
            //save new SU related data
            if (bi.Header.GetValue<bool>("NewSU"))
            {
                // A new SU may not take all of the content, so an all-zero Source is rejected
                // here.
                if (itemsToDisassemblyAreZero)
                {
                    response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("Cannot pick all content to new SU");
                    return response;
                }

                // The new plate is asked for with an SSCC only when the original has a non-empty
                // SSCC.
                LicensePlate newsu = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(Connection, !string.IsNullOrEmpty(lpl["SSCC"]));
                foreach (var prop in lpl.Header)
                {
                    // All header values are copied except the identity and persistence fields, so
                    // the new SU keeps its own codes.
                    if (prop.Name != "Code" && prop.Name != "InDB" && prop.Name != "U_Code" && prop.Name != "SSCC" && prop.Name != "SUCode") newsu[prop.Name] = prop.Value;
                }
                List<string> items = new List<string>();
                // Each picked line moves into the new SU's first child. Nested SUs are collected
                // once per ItemCode so they can be reparented.
                foreach(var item in target.Properties)
                {
                    newsu.Childs[0].Properties.Add(item);
                    if (item.Properties.Any(prp => prp.Name.Equals("ItemType")))
                        if (item.GetValue<string>("ItemType").EqualsICIC("SU"))
                            if (!items.Contains(item["ItemCode"])) items.Add(item["ItemCode"]);
                }
               List<BusinessItem> notYetCommited = new List<BusinessItem>();
                notYetCommited.Add(newsu);
                // The new SU is saved with status "O" before reparenting, and its SU code is read
                // after this save.
                LicensePlateManager.SaveLplWithoutDocument(Connection, notYetCommited, "O");
                if (items.Any())
                {
                    string sscc = newsu["SuCode"];
                    foreach (string i in items)
                        LicensePlateManager.UpdateSUParent(Connection, i, sscc);
                }


               // The original SU's creation date and time are read so the new SU can carry the
               // same values. Single quotes in the code are doubled for the literal.
               string sqlsscode = string.Format(@"
                SELECT
	                ""CreateDate"",
	                ""CreateTime"" 
                FROM
	                ""@CT_WMS_OSTU""
                WHERE
	                ""U_Code"" = '{0}' ", Convert.ToString((object)lpl.Header["SUCode"]).Replace("'", "''"));
                var sscdeRecords = conn.ExecuteList(sqlsscode, ref rec);
                // Only the first row is used, and the date is formatted to fit the UPDATE string.
                string dt = sscdeRecords[0].Header["CreateDate"].ToString("yyyy-MM-dd HH:mm:ss");
                int time = sscdeRecords[0].Header["CreateTime"];

                string createDate = string.Format(@"
                UPDATE ""@CT_WMS_OSTU"" 
                SET ""CreateDate"" = '{0}', ""CreateTime"" = '{1}' 
                WHERE ""U_Code"" = '{2}' ", dt, time, Convert.ToString((object)newsu.Header["SUCode"]).Replace("'", "''"));
                conn.ExecuteQuery(createDate);
            }
            //release items to stock
            else if (bi.Header.GetValue<bool>("ReleaseToStock"))
            {
                // These are the ItemCodes of picked lines whose ItemType is SU, meaning the nested
                // units being released.
                var suItems = target.Properties.Where(k => k["ItemType"] == "SU").ToList().Select(k => k.GetValue<string>("ItemCode")).ToList();
                var disassemblAndUpdateparentSU = (LicensePlate)suManager.GetSU(lpl["SUCode"]);
                // The released units are removed from both the content lines and the nested plate
                // list before the parent is saved.
                disassemblAndUpdateparentSU.Childs[0].Properties.RemoveAll(p => suItems.Contains((p)["ItemCode"]));
                disassemblAndUpdateparentSU.LicensePlates.RemoveAll(p => suItems.Contains(((BusinessItem)p)["SUCode"]));
                suManager.SaveSU(disassemblAndUpdateparentSU, false, false, false, null, true, true, null);
                suItems.ForEach(it =>
                {
                    // Clearing U_Parent detaches each released SU from the parent.
                    string update = string.Format(@"
                    UPDATE
	                    ""@CT_WMS_OSTU""
                    SET
	                    ""U_Parent"" = '' 
                    WHERE ""U_Code"" = '{0}' ", Convert.ToString((object)it).Replace("'", "''"));
                    conn.ExecuteQuery(update);
                });
            }
            else
            {
                // Neither flag is set, so the request is rejected.
                response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("Not valid input values");
                return response;
            }
            //at least automatic close SU if disassembly
            if (itemsToDisassemblyAreZero)
            {
                // The SU is reloaded so that closing sees the state left by the branch above.
                var disassemblAndClosePrentSU = suManager.GetSU(lpl["SUCode"]);

                var closeData = suManager.CloseSU(disassemblAndClosePrentSU);
                // The closing data is recorded in the inventory register.
                irManager.SaveInventoryRegister(closeData, -2, -2);
                if (bi.Header.GetValue<bool>("ReleaseToStock"))
                {
                    // Released nested SUs are set back to status 'O' after their parent is closed.
                    target.Properties.Where(k => k["ItemType"] == "SU").ToList().ForEach(s =>
                    {
                        conn.ExecuteQuery(string.Format(@"
                                UPDATE
	                                ""@CT_WMS_OSTU""
                                SET
	                                ""U_Status"" = 'O' 
                                WHERE
	                                ""U_Code"" = '{0}' ", Convert.ToString((object)s["ItemCode"]).Replace("'", "''")));
                    });
                }
            }
            else
            {
                // The original SU's content is replaced wholesale by the Source lines.
                lpl.Childs[0].Properties.Clear();
                foreach (var c in source.Properties)
                {
                    // Source lines that lack ItemType take it from U_ItemType before being added.
                    if (!c.Properties.Exists(prp => prp.Name.Equals("ItemType")) && c.Properties.Exists(prp => prp.Name.Equals("U_ItemType"))) c["ItemType"] = c["U_ItemType"];
                    lpl.Childs[0].Properties.Add(c);

                }
                List<BusinessItem> notCommitde = new List<BusinessItem>();
                notCommitde.Add(lpl);
                LicensePlateManager.SaveLplWithoutDocument(Connection, notCommitde, "O");
            }
            // Both successful paths answer 201 Created with a translated message.
            response.StatusCode = HttpStatusCode.Created;
            response.Content = new StringContent(Translator.Translate("SU disassembly completed succecfully"));
            return response;
        }
    }
}
