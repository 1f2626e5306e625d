/*
 * Splits a storage unit's license plate in two: rows from the "Target" child leave the plate and
 * rows from the "Source" child stay on it. The plate is loaded and passed through the DISASSEMBLY
 * on-modify checkpoint validation before any change is made. If the header flag NewSU is set, the
 * moved rows go onto a newly created plate at the destination warehouse and bin, and that plate's
 * storage unit takes the original's creation date and time. If only ReleaseToStock is set, nothing
 * extra happens. The original plate is then saved with the remaining rows, and its storage unit is
 * closed when every remaining row has zero quantity.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.ProcessForce;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.LayoutRenderers;

#endregion

using CylaLia.Tools.CheckPointValidation.Configuration;
namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class StorageUnit
        {
            public bool SaveSUdisassembly(BusinessItem bi, WMSConnection conn, HttpRequestMessage request)
            {
                int errno = 0;
                // The "Target" child holds the rows being split off, so the method stops before
                // any validation or save when it is missing or has no rows.
                SubBusinessItem source = bi.Childs.FirstOrDefault(c => c.Id.Equals("Target", StringComparison.InvariantCultureIgnoreCase));
                if (source == null || source.Properties.Count == 0)
                {
                    throw new Exception("Please pick any item");
                }
                dynamic LPL = bi["SUCode"];
                SubBusinessItem target = bi.Childs.FirstOrDefault(c => c.Id.Equals("Source", StringComparison.InvariantCultureIgnoreCase));
                // This holds when every remaining row has zero quantity. Quantities 0 and 0 give 2
                // == 2, so it is true; 0 and 5 give 1 != 2, so it is false. An empty row list also
                // gives true, since 0 == 0.
                bool pallet = target.Properties.Count(q => q.GetValue<double>("Quantity")==0) == target.Properties.Count;

                SUManager suManager = new SUManager(conn);
                IRManager irManager= new IRManager(conn);
                LicensePlate item = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetLicensePlate(conn, LPL);
                CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(conn, request,
                    TransactionWMS.DISASSEMBLY, CheckPointTypeEnum.OnModify,
                    item, null, null, item.UserFields);
                if (bi.Header.GetValue<bool>("NewSU"))
                {
                    // The new plate asks for an SSCC only when the original plate has a non-empty
                    // one.
                    LicensePlate nItem = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, !String.IsNullOrEmpty(item["SSCC"]));
                    foreach (BusinessProperty prop in item.Header)
                    {
                        // Identity fields are skipped so the new plate keeps the codes it was just
                        // given, while every other header value is copied from the original.
                        if (prop.Name != "Code" && prop.Name != "InDB" && prop.Name != "U_Code" && prop.Name != "SSCC" && prop.Name != "SUCode") nItem[prop.Name] = prop.Value;
                    }
                    foreach (SubBusinessItemContainer subItm in source.Properties)
                    {
                        nItem.Childs[0].Properties.Add(subItm);
                    }
                    
                    List<BusinessItem> items = new List<BusinessItem>();
                    items.Add(nItem);
                    nItem["WhsCode"] = bi["ToWhsCode"];
                    nItem["BinAbs"] = bi["ToBinAbs"];
                    nItem["BinCode"] = bi["ToBinCode"];
                    
                    CylaLia.WebAPI.LicensePlates.LicensePlateManager.SaveLplWithoutDocument(conn, items, "O");
                    //set date to match SU date instead of licence plate one
                    string qry = String.Format(@"SELECT ""CreateDate"", ""CreateTime"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{0}' ", Convert.ToString((object)item.Header["SUCode"]).Replace("'", "''"));
                    var res = conn.ExecuteList(qry, ref errno);
                    // Indexing res[0] requires the original storage unit to have a row, and the
                    // date is written back in "yyyy-MM-dd HH:mm:ss" form.
                    string createDate = res[0].Header["CreateDate"].ToString("yyyy-MM-dd HH:mm:ss");
                    int createTime = res[0].Header["CreateTime"];
                    string updateQuery = String.Format(@"UPDATE ""@CT_WMS_OSTU"" SET ""CreateDate"" = '{0}', ""CreateTime"" = '{1}' WHERE ""U_Code"" = '{2}' ", createDate, createTime, Convert.ToString((object)nItem.Header["SUCode"]).Replace("'", "''"));
                    conn.ExecuteQuery(updateQuery);
                }
                else if (bi.Header.GetValue<bool>("ReleaseToStock"))
                {
                }
                else
                    throw new Exception("Not valid input values");
                // Both accepted branches reach this point, and the original plate's first child is
                // rebuilt from only the remaining rows.
                item.Childs[0].Properties.Clear();
                foreach (SubBusinessItemContainer subItm in target.Properties)
                {
                    item.Childs[0].Properties.Add(subItm);
                }
                List<BusinessItem> itms = new List<BusinessItem>();
                itms.Add(item);

                CylaLia.WebAPI.LicensePlates.LicensePlateManager.SaveLplWithoutDocument(conn, itms, "O");
                // The storage unit is closed only after the emptied plate has been saved, and the
                // closed unit is then passed to the inventory register.
                if (pallet)
                {
                    var su = suManager.GetSU(item["SUCode"]);
                    var closedSU = suManager.CloseSU(su);
                    irManager.SaveInventoryRegister(closedSU, -2, -2);
                }
                // Every failure is raised as an exception, so a call that returns always returns
                // true.
                return true;
            }
        }

    }

}
