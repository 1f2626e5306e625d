using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        [HttpGet]
        [Auth()]
        public List<LicensePlate> GetOpenStorageUnits()
        {
            return SUMService.GetOpenStorageUnits();
        }

        [HttpGet]
        [Auth()]
        public List<LicensePlate> GetStorageUnits()
        {
            List<LicensePlate> lpls = SUMService.GetStorageUnits();

            return lpls.Where(lpl => ((Model.BusinessItem.BusinessItem)lpl)["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase)).ToList();
        }

        [HttpGet]
        [Auth()]
        public Model.BusinessItem.BusinessProperties GetTypeSUConfiguration()
        {
            var sbTemplate =
            @"SELECT * FROM ITEMTYPES WHERE ""TABLE_NAME""='{0}' AND {1}";
            string whereClause = " 1=1";
            if ((bool)this.Request.GetQueryNameValuePairs().Any(k => k.Key == "ContainsItems"))
            {
                if (this.Request.GetQueryNameValuePairs().Where(k => k.Key == "ContainsItems").First().Value.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    whereClause = string.Format(@" ""ContainsItems""=1 ");
                }
                else
                {
                    whereClause = string.Format(@" 1=1 ");
                }
            }
            var sqlSB = string.Format(sbTemplate, "@CT_WMS_OMTT", whereClause);

            var daBusinessProperties = CylaLia.Tools.Helpers.RecordsetHelper.CreateRecordset(StaticRecordsetHlp.GetSharedMemoryStruct());
            daBusinessProperties.Query(sqlSB);
            var bpl = daBusinessProperties.ToBusinessItem();
            return bpl.Properties;
        }

        [HttpPost]
        [Auth()]
        public Model.BusinessItem.SubBusinessItemContainer PostTransactionDetails(Model.BusinessItem.SubBusinessItemContainer pr)
        {
            String sbTemplate =
                @"Select A.BinEntry ""BinAbs"", A.ItemCode ""ItemCode"", A.WhsCode ""WhsCode"", Max(SysNumber) ""SysNumber"", Sum(Qty) ""Qty"", A.AbsEntry ""DocEntry""" +
                 @"From  [@{0}] A" +
                @" Inner Join [@{1}] B On B.DocEntry = A.AbsEntry" +
                @" Left Join OBTN C On C.ItemCode = A.ItemCode" +
                @" Left Join OSRI D On D.ItemCode = A.ItemCode And D.WhsCode = A.WhsCode And D.SysNumber = Case When C.SysNumber Is Null Then D.SysNumber Else C.SysNumber End " +
                @" And D.WhsCode = A.WhsCode" +
                @" Where A.{3} And A.[{2}] = {4} {5}" +
                @" Group By A.BinEntry, A.ItemCode, A.WhsCode, A.AbsEntry";

            String documentType = "UOM";
            if (pr.Properties.Exists(k => k.Name.EqualsICIC("DocumentType")))
            {
                documentType = pr.Properties.Where(k => k.Name.EqualsICIC("DocumentType")).First().Value as string;
            }
            string documentTypeFilter = documentType == "SU" ? 
                " And A.\"U_ItemType\" = 'SU'"
                                                             :
                " And A.\"U_ItemType\" <> 'SU'";

            if (!pr.Properties.Exists(k => k.Name.EqualsICIC("DocumentType")))
            {
                sbTemplate = string.Format(sbTemplate,
                                           "\"WMS_PICKHEADER\"",
                                           "\"WMS_PICKEXECUTION\"",
                                           "DocEntry",
                                           "Status = 'N'",
                                           Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string),
                                           "");
            }
            else
            if (Settings.WMSPickAndPackVersion >= "2.0")
            {
                sbTemplate = string.Format(sbTemplate,
                                           "WMS_DOCUMENT",
                                           "WMS_EXECUTION",
                                           "DocEntry",
                                           "Status = 'N'",
                                           Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string), documentTypeFilter);
            }
            else
            {
                sbTemplate = string.Format(sbTemplate,
                                           "WMS_DOCUMENT",
                                           "WMS_EXECUTION",
                                           "DocEntry",
                                           "Status = 'N'",
                                           Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string),
                                           documentTypeFilter);
            }

            var daResults = StaticRecordsetHlp.GetRecordset(sbTemplate);
            pr.SubLines.Add(daResults.ToBusinessItem());
            return pr;
        }

        [HttpPost]
        [Auth()]
        public Model.BusinessItem.SubBusinessItemContainer PostPickList(Model.BusinessItem.SubBusinessItemContainer pr)
        {
            String sbTemplate =
                @"select * from [@WMS_PICKHEADER] A " +
                @" inner join [@WMS_PICKEXECUTION] D on A.docentry = D.absentry" +
                @" inner join {0} X on D.PickAbsEntry = X.AbsEntry" +
                @" left join OITM B on  B.ItemCode = D.U_ItemCode " +
                @" left join OCRD C on C.CardCode = A.U_CardCode" +
                @" Where A.U_DocEntry = {1} And A.U_DocType = {2}" +
                 @" And A.Status<>'C' ";

            string where = "TR.\"U_ItemType\" = 'SU'";

            if (Settings.WMSPickAndPackVersion >= "2.0")
            {
                if (!pr.Properties.Exists(x => x.Name.Equals(Constants.MOR_DOC_ENTRY, StringComparison.InvariantCultureIgnoreCase)))
                {
                    where = where + " and TR.\"Type\" = 0"; /* 0 - Transfer */
                }
                else
                {
                    where = where + " and TR.\"Type\" = 3"; /* 3 - Issue for Prod Order */
                }
                sbTemplate = string.Format(sbTemplate, "\"WMS_DOCUMENT\"",
                                                                 Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string),
                                                                "0");
            }
            else
            {
                sbTemplate = string.Format(sbTemplate, "\"@WMS_PICKHEADER\"",
                                                                 Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string),
                                                                 "2");
                if (Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase))
                    where = where + " and D.U_ItemType <> 'SU'";
            }

            if (pr.Properties.Exists(p => p.Name.EqualsICIC("Transaction") && p.GetValue<bool>()))
            {
                where = where + " AND (A.\"Status\" = 'N' OR A.\"Status\" = 'O') AND ( D.\"Status\" = 'C' OR D.\"Status\" = 'V'  OR D.\"Status\" = 'S'  OR D.\"Status\" = 'N')";
            }
            else
            {
                if (Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (Settings.ReportThawedQtyAtSystemBin)
                        where = where + " AND A.\"Status\" = 'N' AND (D.\"Status\" = 'V' OR (D.\"U_TaskType\" = -1 AND X.\"BinAbsEntry\" <> SUSTB.\"U_SystemWHS\"))";
                    else
                        where = where + " AND A.\"Status\" = 'N' AND D.\"Status\" = 'V'";
                }
                else
                {
                    if (Settings.ReportThawedQtyAtSystemBin)
                        where = where + " AND A.\"Status\" = 'N' AND D.\"Status\" = 'A' AND (((D.\"U_ActionType\" = 0 OR D.\"U_ActionType\" = 1) AND D.\"U_TaskType\" = -1) OR (D.\"U_ActionType\" = -1 AND D.\"U_TaskType\" = 0))";
                    else
                        where = where + " AND A.\"Status\" = 'N' AND D.\"Status\" = 'A' AND D.\"U_ActionType\" = -1 AND D.\"U_TaskType\" = 0";
                }
            }

            if (pr.Properties.Exists(p => p.Name.EqualsICIC("BaseLine")))
            {
                where += Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase) ?
                    " And D.\"U_BaseLine\" = " + pr.Properties.First(p => p.Name.EqualsICIC("BaseLine")).GetValue<int>() :
                    " And D.\"U_LineNum\" = " + pr.Properties.First(p => p.Name.EqualsICIC("BaseLine")).GetValue<int>();
            }

            sbTemplate = string.Format(sbTemplate,
                                        pr.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string,
                                        "C".EqualsICIC(pr.SubLines.SBOObjectType) ? "' || '" : "'",
                                        where);

            var daResults = StaticRecordsetHlp.GetRecordset(sbTemplate);
            pr.SubLines.Add(daResults.ToBusinessItem());
            return pr;
        }

        [HttpPost]
        [Auth()]
        public SubBusinessItemContainer PostGetByQuery(SubBusinessItemContainer sbc)
        {
            string sbTemplate =
            @"Select * FROM STORAGEUNITS" +
            @" Where {0}" +
            @" And (""BINABS"" = """" Or ""BINABS"" = '-1' Or ""BINABS"" IS NULL)" +
            @" And(""WhsFilter"" = '' OR (Select Top 1 Y0.""U_WhsCode"" From" +
            " " +
            @" [@CT_WMS_OMTT] Y0" +
            @" Where Y0.U_Code = ""SUCode"") = '' OR(Case When A.""WhsCode"" Is null Then sb.'U_WhsCode' else A.""WhsCode"" End) = 'ALL' OR (Case When A.""WhsCode"" Is null Then sb.'U_WhsCode' else A.""WhsCode"" End) IN ('' ";
            string sbItemCodeFilter =
            @" UNION ALL Select ""ITEMCODE"" FROM OITM" +
            @" Where ItemCode IN ({0}))";
            string sbWhsFilter =
            @" UNION ALL Select ""WhsCode"" FROM OWHS";

            if (Settings.WMSPickAndPackVersion >= "2.0")
            {
                sbTemplate =
                @"Select DISTINCT A.""SSCC"", A.""CardCode"", " +
                @" Case" +
                @" WHEN (A.""Parent"" = '') THEN A.""SSCC"" ELSE ""Parent"" " +
                @" END ""Parent"" " +
                @", A.""ItemCode"", A.""ItemType"", A.""ItemName"", A.""BaseQty"", A.""BaseDocEntry"", A.""WhsCode"", A.""WMSLineNum"",A.""DocumentType"", A.""Status"", A.""DocumentStatus"", A.""BinCode"" ,A.""WhsFilter"", ""ManageType"", ""OriginalSSCC"",""SBItemCode"" FROM STORAGEUNITS A" +
                @" Left Join WMS_DOCUMENT B on A.""BaseDocEntry"" = CAST(B.""DocEntry"" as int)" +
                @" Left Join WMS_EXECUTION C on C.""AbsEntry"" = B.""AbsEntry"" And CAST(C.""BaseLine"" as int) = A.""WMSLineNum""" +
                @" Where {0}" +
                @" And (""BINABS"" = """" Or ""BINABS"" = '-1' Or ""BINABS"" IS NULL)" +
                @" And (""WhsFilter"" = '' OR (Select Top 1 Y0.""U_WhsCode"" From" +
                @" [@CT_WMS_OMTT] Y0" +
                @" Where Y0.""U_Code"" = ""SUCode"") = '' OR(Case When A.""WhsCode"" Is null Then sb.""U_WhsCode"" else A.""WhsCode"" End) = 'ALL' OR (Case When A.""WhsCode"" Is null Then sb.""U_WhsCode"" else A.""WhsCode"" End) IN ('' ";

                if (Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase))
                {
                    sbTemplate = sbTemplate.Replace("CAST(B.\"DocEntry\" as int)", "B.\"AbsEntry\"");
                    sbTemplate = sbTemplate.Replace("[@CT_WMS_OMTT]", "CT_WMS_OMTT");
                }
            }
            bool returnValues = false;
            if (sbc.Properties.Exists(k => k.Name.EqualsICIC("ReturnValues")))
            {
                returnValues = bool.Parse(sbc.Properties.Where(k => k.Name.EqualsICIC("ReturnValues")).First().Value as string);
            }

            String sbWhere = " (Case WHEN (A.\"BaseDocEntry\" = '')" +
                             " THEN CAST(N'false' as bit) ELSE CAST(N'true' as bit)" +
                             " END = CAST(N'true' as bit))";

            if (sbc.Properties.Exists(k => k.Name.EqualsICIC("ManageType")))
            {
                sbWhere = @" ((A.""ItemType"" = 'SU' AND A.""ManageType"" <> 'N' ) " + @" OR (A.""DocumentType"" = 'SU' AND A.""ManageType"" = 'P' ))";
            }

            if (sbc.Properties.Exists(k => k.Name.EqualsICIC("ContainsItems")))
            {
                sbWhere = sbWhere + @" AND A.""ContainsItems"" = " + Convert.ToInt32(sbc.Properties.Where(k => k.Name.EqualsICIC("ContainsItems")).First().Value);
            }

            if (sbc.Properties.Exists(k => k.Name.EqualsICIC("BatchAndSerials")))
            {
                sbWhere = sbWhere + @" AND A.""BatchAndSerials"" = " + Convert.ToInt32(sbc.Properties.Where(k => k.Name.EqualsICIC("BatchAndSerials")).First().Value);
            }

            if (sbc.Properties.Exists(k => k.Name.EqualsICIC("DocumentType")))
            {
                if (string.Equals((string)sbc.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                              .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                {
                    sbWhere = sbWhere + " AND A.\"ItemType\" <> 'SU'";
                }
                else
                {
                    sbWhere = sbWhere + " AND A.\"ItemType\" = 'SU'";
                }
            }
            sbWhere += " AND (A.\"DocumentStatus\" IS NULL OR A.\"DocumentStatus\" = 'N')";
            sbTemplate = String.Format(sbTemplate, sbWhere);

            List<Tools.Helpers.RecordsetHelper.Parameter> prms = new List<Tools.Helpers.RecordsetHelper.Parameter>();

            if (sbc.Id.EqualsICIC("LPLS"))
            {
                CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subBusinessItemContainerLPL =
                    (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer)sbc.SubLines["LPLS"];
                if (subBusinessItemContainerLPL.Properties.Exists(r => r.Name.EqualsICIC("BaseDocEntry")))
                {
                    prms.Add(new Tools.Helpers.RecordsetHelper.Parameter("BaseDocEntry", subBusinessItemContainerLPL.Properties.Where(r => r.Name.EqualsICIC("BaseDocEntry")).First().Value));
                }
            }
            else
            {
                if (sbc.Properties.Exists(k => k.Name.EqualsICIC("BaseDocEntry")))
                {
                    prms.Add(new Tools.Helpers.RecordsetHelper.Parameter("BaseDocEntry", (string)sbc.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value));
                }
            }

            if (sbc.SubLines.Exists(a => a.Id.EqualsICIC("LPLS")))
            {
                CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subBusinessItemContainerLPL =
                    (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer)sbc.SubLines["LPLS"];
                
                sbTemplate = String.Format(sbTemplate, String.Format(sbItemCodeFilter, String.Join(",", subBusinessItemContainerLPL.GetValue<string>("ContainsItems").Split(';').Select(q => "'" + EscapeSqlLiteral(q) + "'"))));

                if (subBusinessItemContainerLPL.Properties.Exists(r => r.Name.EqualsICIC("WhsFilter")))
                {
                    sbTemplate = String.Format(sbTemplate, String.Format(sbWhsFilter));
                }
                else
                {
                    sbTemplate = String.Format(sbTemplate, "");
                }
            }
            else
            {
                sbTemplate = String.Format(sbTemplate, "");
            }

            var daResults = StaticRecordsetHlp.GetRecordset(sbTemplate, prms);
            
            if (returnValues)
            {
                if (daResults.Result.Count > 0)
                {
                    var ssccs = daResults.Result.Select(k => k.GetValue<string>("SSCC")).ToList();

                    if (sbc.SubLines.Exists(a => a.Id.EqualsICIC("LPLS")))
                    {
                        var subBusinessItemContainerLPL =
                            (SubBusinessItemContainer)sbc.SubLines["LPLS"];

                        if (!string.IsNullOrEmpty(subBusinessItemContainerLPL.GetValue<string>("SSCC"))   
                            && !ssccs.Contains(subBusinessItemContainerLPL.GetValue<string>("SSCC"))) { 
                            throw new SUNotFoundException(subBusinessItemContainerLPL.GetValue<string>("SSCC")); 
                        }
                    }

                    foreach (var item in daResults.Result)
                    {
                        item.Properties.Add("BatchReservations", StaticRecordsetHlp.GetRecordset(
                            "Select ItemCode, BatchNum, WhsCode, SUM(OnHandQty) [OnHandQty] from OIBT where OnHandQty <> 0 And ItemCode = {0}" +
                            " And WhsCode =" + (item.GetValue<string>("DocumentType").EqualsIC("SU") ? "{1}" : "{2}") +
                            " Group By ItemCode, BatchNum, WhsCode Having SUM(OnHandQty) <> 0", 
                            new List<Tools.Helpers.RecordsetHelper.Parameter> { 
                                new Tools.Helpers.RecordsetHelper.Parameter {
                                    isString = true,
                                    Value = item.GetValue<string>("ItemCode")
                                },
                                new Tools.Helpers.RecordsetHelper.Parameter {
                                    isString = true,
                                    Value = item.GetValue<string>("BinCode")
                                },
                                new Tools.Helpers.RecordsetHelper.Parameter {
                                    isString = true,
                                    Value = item.GetValue<string>("WhsCode")
                                }
                        }).Result);

                        item.Properties.Add("SerialReservations", StaticRecordsetHlp.GetRecordset(@"Select ""ItemCode"", ""DistNumber"", ""WhsCode"" from OSRI" +
                            " where Quantity <> 0 And ItemCode = {0} And SUCode = {1} " +
                            " Group By ItemCode, DistNumber, WhsCode Having SUM( Quantity ) <> 0",
                            new List<Tools.Helpers.RecordsetHelper.Parameter> {
                            new Tools.Helpers.RecordsetHelper.Parameter {
                                isString = true,
                                Value = item.GetValue<string>("ItemCode")
                            },
                            new Tools.Helpers.RecordsetHelper.Parameter {
                                isString = true,
                                Value = item.GetValue<string>("BinCode")
                            }
                        }).Result);
                    }
                }
                
                return new SubBusinessItemContainer("SUListResult") { SubLines = daResults.Result };
            }
            return daResults;
        }

        [HttpGet]
        [Auth]
        public SubBusinessItemContainer GetLicensePlatesQuery(string Edit, string SSCC, string FilterFrozen, string SUSSCC)
        {
            string sbQuery;

            string sbTemplate = @"If Object_id(""tempdb..#TYPEBIN"") is not null Drop Table #TYPEBIN
                Select SSCC, Count(SSCC) Items, BinCode, WhsCode, DistNumber = (Select Count(A.""Code"") from [@CT_WMS_SCCD] A Where A.""U_SSCCCode"" = T0.SUCode), ItemCode, TYPE,IsSYSBIN, AdmSysCode into #TYPEBIN From [@{0}] T0 Where T0.TYPE <> 0" + 
                (!string.IsNullOrEmpty(SUSSCC) ? " And SSCC = '" + EscapeSqlLiteral(SUSSCC) + "'" : "") + 
                @" Group BY SSCC,BinCode,WhSCode,SUCode,ItemCode,TYPE,IsSYSBIN,AdmSysCode
                Select * Into #SUTYPEBIN From #TYPEBIN
                If Object_id(""tempdb..#DBBIN"") is not null Drop Table #DBBIN
                Select * into #DBBIN From [@{1}] A Where A.U_TYPE <> 0 and ((A.U_ItemCode = '' And A.U_TYPE = 1) Or (A.U_ItemCode <> '' And A.U_TYPE > 1)) 
                Select MIN(CAST(0 AS BIT)) IsFixSU From #SUTYPEBIN X0 Inner Join OITM O On O.ItemCode = X0.ItemCode Where O.""U_ItemType"" = 'SU'
                Drop Table #SUTYPEBIN";
            
            if (Edit != null)
                sbQuery = string.Format(sbTemplate, "CT_WMS_SCCD", "CT_WMS_SUTB");
            else
                sbQuery = string.Format(sbTemplate, "CT_WMS_SUTB", "CT_WMS_TYPB"); 

            List<Tools.Helpers.RecordsetHelper.Parameter> prms = new List<Tools.Helpers.RecordsetHelper.Parameter>();

            if (string.Equals(FilterFrozen, "true", StringComparison.CurrentCultureIgnoreCase))
            {
                sbQuery = sbQuery + AppendWhereFilter("Where B.SUCode Is Null");
            }

            if (SSCC != null)
            {
                sbQuery = sbQuery + AppendWhereFilter("Where x.SSCC = {0}");

                prms.Add(new Tools.Helpers.RecordsetHelper.Parameter(SSCC, "", ""));
            }

            if (prms.Count == 0)
            {
                var sbc = new SubBusinessItemContainer("LPLResult");
                return sbc;
            }

            var daResults = StaticRecordsetHlp.GetRecordset(sbQuery, prms);
            var sbcl = new SubBusinessItemContainer("LPLResult");
            sbcl.SubLines.Add(daResults.ToBusinessItem());
            return sbcl;
        }

        private String AppendWhereFilter(String s)
        {
            return s.Replace("Where", " Where");
        }

        private static string EscapeSqlLiteral(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

        [HttpPost]
        [Auth()]
        public IHttpActionResult PostRemoveItemFromLPL(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer pr)
        {
            if (!pr.Properties.Exists(k => k.Name.EqualsICIC("SUCode")))
            {
                throw new SUPropertyMissing("SUCode");
            }
            if (!pr.Properties.Exists(k => k.Name.EqualsICIC("LineNum")))
            {
                throw new SUPropertyMissing("LineNum");
            }
            CylaLia.WebAPI.Model.Services.SUMService sumService = new CylaLia.WebAPI.Model.Services.SUMService();
            string result = sumService.RemoveItemFromSU(pr.Properties.Where(k => k.Name.EqualsICIC("SUCode")).First().Value as String,
             pr.Properties.Where(k => k.Name.EqualsICIC("LineNum")).Select(k => Convert.ToInt32((string)k.Value)).First());
            return Ok();
        }

        [HttpPost]
        [Auth()]
        public async System.Threading.Tasks.Task<IHttpActionResult> PostEditLPLSAsync(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer pr)
        {
            Logger.LogConsole(Logger.Severity.Information, "PostEditLPLSAsync Params: "+ pr);

            if (!pr.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")))
            {
                throw new SUPropertyMissing("BinAbs");
            }

            if (!pr.SubLines.Exists(k => k.Id.EqualsICIC("LPLS")))
            {
                throw new SUPropertyMissing("LPLS");
            }
            int AbsEntry = Convert.ToInt32(pr.Properties.Where(k => k.Name.EqualsICIC("BinAbs")).First().Value as String);
            LicensePlate lpl = new LicensePlate(pr.SubLines["LPLS"]);

            if (pr.Properties.Exists(k => k.Name.EqualsICIC("Transaction")) && pr.Properties.Exists(k => k.Name.EqualsICIC("DocEntry")))
            {
                if (pr.Properties.GetProperty("Transaction", true).Value as bool? == true)
                {
                    var daResultsRS = new Tools.Helpers.RecordsetHelper().GetRecordset(SUMService.SBSProvider.GetStatusAndBatchOpenedDoc(pr.Properties.GetValue<int>("DocEntry")).Sql);
                    var daResultsFilter = (from b in daResultsRS.Result where b.GetValue<string>("Status").Equals("C", StringComparison.CurrentCultureIgnoreCase) select b);

                    if (daResultsFilter.Any())
                    {
                        throw new TransactionClosedException(pr.Properties.GetValue<int>("DocEntry"));
                    }
                }
            }

            if (!lpl.Properties.Exists(k => k.Name.EqualsICIC("BaseDocEntry")))
            {
                throw new SUPropertyMissing("BaseDocEntry");
            }

            if (!lpl.Properties.Exists(k => k.Name.EqualsICIC("WMSLineNum")))
            {
                throw new SUPropertyMissing("WMSLineNum");
            }

            await SUMService.EditLPLAsync(AbsEntry, lpl);
            return Ok();
        }

        [HttpGet]
        public List<Boolean> GetPickListStatus(string objectID,string DocEntry)
        {
            if (!(Settings.WMSPickAndPackVersion >= "2.0"))
            {
                string sb = "select U_PickStatus from [@WMS_PICKHEADER] where U_DocType = {0} and  U_DocEntry = {1}";


                var daResults = Tools.Helpers.RecordsetHelper.CreateRecordset(StaticRecordsetHlp.GetSharedMemoryStruct());
                daResults.Query(sb,objectID,DocEntry);
                return daResults.Records.Select(k => k.Value<string>("U_PickStatus") != null && (k.Value<string>("U_PickStatus")).Equals("O", StringComparison.CurrentCultureIgnoreCase)).ToList();
            }
            else
            {
                string sb = "select [Status] from \"WMS_DOCUMENT\" where \"ObjType\" = {0} and  \"DocEntry\" = {1}";

                var daResults = Tools.Helpers.RecordsetHelper.CreateRecordset(StaticRecordsetHlp.GetSharedMemoryStruct());
                daResults.Query(sb,(Int32.Parse(objectID)+13).ToString(),DocEntry);
                return daResults.Records.Select(k => k.Value<string>("Status") != null && (k.Value<string>("Status")).Equals("O", StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
        }

        [HttpPost]
        [Auth()]
        public async System.Threading.Tasks.Task<IHttpActionResult> PostCreateLPLSAsync(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer pr)
        {
           if (!pr.SubLines.Exists(k => k.Id.EqualsICIC("LPLS")))
            {
                throw new SUPropertyMissing("LPLS");
            }

            LicensePlate lpl = new LicensePlate(pr.SubLines["LPLS"]);

            if (!(lpl.GetValue<string>("Generation") is null))
            {
                if (lpl.GetValue<string>("Generation").EqualsIC("P")
                    && !(lpl.GetValue<string>("SSCC") is null
                        || lpl.GetValue<string>("SSCC").Length == 0))
                {
                    SqlTools.Endpoint endpoint = new SqlTools.Endpoint(Connection.Instance.ServerType) {
                        Server = Connection.Instance.ServerName,
                        UserID = Connection.Instance.DataBaseUserName, Password = Connection.Instance.DataBaseUserPassword,
                        Database = Settings.CylaliaWMSDataBase
                    };

                    SqlTools.Connection connection = new SqlTools.Connection(endpoint);
                    connection.Open();

                    String sql = $"select top 1 * from SGSEQ where blocked = 0 and pref = '{EscapeSqlLiteral(lpl.GetValue<string>("SSCC"))}'";
                    var recordSet = Connection.Instance.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset) as SAPbobsCOM.Recordset;

                    var recordsection = connection.OpenRecordset(endpoint, sql);

                    var sequence = new SqlTools.Common.SAPRecordset(connection, recordSet, recordsection);
                    if (sequence.RecordCount == 0) {
                        connection.Disconnect();
                        throw new SUPrefixMismatch();
                    }

                    sequence.MoveFirst();

                    string SUCodeTemplate = $"{sequence.Fields.Item("pref").Value}{{0:{sequence.Fields.Item("patt").Value}}}";
                    lpl.Code = SUMService.GetNextStorageUnitCode(SUCodeTemplate);

                    connection.Disconnect();
                }
            }

            if (!(lpl.GetValue<string>("DocumentType") is null))
            {
                Logger.LogConsole(Logger.Severity.Information, "PostCreateLPLSAsync Params2: " + lpl);

                if (Settings.IDCarrier == "3" && lpl.GetValue<string>("DocumentType").EqualsIC("SU") && !(lpl.ContainsItems == null || lpl.ContainsItems.Trim().Length == 0))
                {
                    var batchReserve = lpl.BaseLines.Where(k => k.BatchReservations != null && k.BatchReservations.Result.Count > 0).ToList();
                    var serialReserve = lpl.BaseLines.Where(k => k.SerialReservations != null && k.SerialReservations.Result.Count > 0).ToList();

                    if (batchReserve.Count > 0 || serialReserve.Count > 0)
                    {
                        Logger.LogConsole(Logger.Severity.Information, "PostCreateLPLSAsync Params3: "+lpl);

                        if (lpl.Properties.Exists(p => p.Name.EqualsICIC("BaseDocEntry")))
                        {
                            int docEntry = int.Parse(lpl.Properties.First(p => p.Name.EqualsICIC("BaseDocEntry")).GetValue<string>());

                            var rulesDeterminingHelper = new BusinessLogic.RulesDeterminingHelper();
                            var currentRuleInfo = (await rulesDeterminingHelper.GetCurrentRuleLineAsync(
                                docEntry, new BusinessLogic.RulesDeterminingHelper.RootDocumentLine { StructureCode = lpl.Code })).Item1;

                            if (!(currentRuleInfo is null)
                                && currentRuleInfo.AllocationStructure
                                && currentRuleInfo.BatchSerialSelection == BusinessLogic.RulesDeterminingHelper.RuleInformation.RuleLine
                                    .BatchSerialSelectionOption.SpecifySNBatchesMan)
                            {
                                var reservedBatchEntry = new Tools.Helpers.RecordsetHelper().GetRecordset(
                                    $"select * from OIBT where ItemCode = '{EscapeSqlLiteral(lpl.ItemCode)}' and WhsCode = '{EscapeSqlLiteral(lpl.WhsCode)}' and SuSCode = '{EscapeSqlLiteral(lpl.Code)}'"
                                    );
                                var reservedSerialEntry = new Tools.Helpers.RecordsetHelper().GetRecordset(
                                    $"select * from OSRI where ItemCode = '{EscapeSqlLiteral(lpl.ItemCode)}' and WhsCode = '{EscapeSqlLiteral(lpl.WhsCode)}' and SUSCode = '{EscapeSqlLiteral(lpl.Code)}'"
                                    );


                                foreach (var batch in batchReserve.Select(r => r.BatchReservations).SelectMany(r => r.Result))
                                {
                                    var reservedBatch = reservedBatchEntry.Result.FirstOrDefault(rsb => rsb.GetValue<string>("BatchNum").EqualsIC(batch.GetValue<string>("BatchNum")));
                                    if (reservedBatch is null)
                                    {
                                        if ((bool?)lpl.UseNewQuantityDeterminingMethodologyFlag ?? false)
                                        {
                                            string itemInfo = $"'{lpl.ItemCode}' (WH: '{lpl.WhsCode}', SU: '{lpl.Code}')";
                                            throw new BatchNotReservedByStorageUnitException($"unable to find batch '{batch.GetValue<string>("BatchNum")}' in item {itemInfo}, please check if the item is defined correctly and that batch number declarations matches the actual value");
                                        } else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (decimal.Parse(reservedBatch.GetValue<string>("OnHandQty")) != decimal.Parse(batch.GetValue<string>("OnHandQty")))
                                        {
                                            string itemInfo = $"'{lpl.ItemCode}' (WH: '{lpl.WhsCode}', SU: '{lpl.Code}'";

                                            if ((bool?)lpl.UseNewQuantityDeterminingMethodologyFlag ?? false)
                                            {
                                                throw new BatchQuantityReservedByStorageUnitException(
                                                    $"while for item {itemInfo} the system was able to find batch '{batch.GetValue<string>("BatchNum")}', the quantity doesn't match the one which the system reserved ([{reservedBatch.GetValue<string>("OnHandQty")}] -> [{batch.GetValue<string>("OnHandQty")}]), please check item definition before proceeding further",
                                                    reservedBatch.GetValue<string>("BatchNum"),
                                                    batch.GetValue<string>("OnHandQty"),
                                                    reservedBatch.GetValue<string>("OnHandQty")
                                                    );
                                            }
                                            else
                                            {
                                                throw new BatchQuantityReservedByStorageUnitException(
                                                    $"while for item {itemInfo} the system was able to find batch '{batch.GetValue<string>("BatchNum")}', the quantity doesn't match with which was reserved already by system ([{reservedBatch.GetValue<string>("OnHandQty")}] -> [{batch.GetValue<string>("OnHandQty")}])",
                                                    reservedBatch.GetValue<string>("BatchNum"),
                                                    batch.GetValue<string>("OnHandQty"),
                                                    reservedBatch.GetValue<string>("OnHandQty"));
                                            }
                                        }
                                    }
                                }


                                foreach (var serial in serialReserve.Select(r => r.SerialReservations).SelectMany(r => r.Result))
                                {
                                    var reservedSerial = reservedSerialEntry.Result.FirstOrDefault(rss => rss.GetValue<string>("DistNumber").EqualsIC(serial.GetValue<string>("DistNumber")));
                                    if (reservedSerial is null)
                                    {
                                        if ((bool?)lpl.UseNewQuantityDeterminingMethodologyFlag ?? false)
                                        {
                                            string itemInfo = $"'{lpl.ItemCode}' (WH: '{lpl.WhsCode}', SU: '{lpl.Code}')";
                                            throw new SerialNotReservedByStorageUnitException($"unable to find serial '{serial.GetValue<string>("DistNumber")}' in item {itemInfo}, please check if the item is defined correctly and that serial number declarations matches the actual value");
                                        } else
                                        {
                                            continue;
                                        }
                                    }
                                }

                                if ((bool?)lpl.UseNewQuantityDeterminingMethodologyFlag ?? false)
                                {
                                    /* checking declared serials */
                                    if (lpl.BaseLines.Exists(rdl =>
                                    {
                                        int distNumberCount = rdl.Properties.Exists(prp=>prp.Name.EqualsIC("DistNumber")) ? 1 : 0;
                                        string serialCode = rdl.GetValue<string>("Serials");
                                        if (!(serialCode is null) && serialCode.Length > 0)
                                        {
                                            distNumberCount += "1".IsEqualAny(lpl.GetValue<string>("GenSerNum").Split(Constants.ITEM_SEPARATORS));
                                        }
                                        return distNumberCount != rdl.GetValue<string>("Qty").Split(Constants.ITEM_SEPARATORS).Length;
                                    }))
                                    {
                                        throw new DeclaredSerialsAreMismatchedException("declared serial quantity does not match to quantity declarationin storage unit");
                                    }
                                    /* checking declared batches */
                                    if (lpl.BaseLines.Exists(rdl =>
                                    {
                                        var declaredSumQty = rdl.GetValue<decimal>("Qty");
                                        if ("1".EqualsIC(lpl.GetValue<string>("GenBatNum")) || !(rdl.Properties.Exists(prp => prp.Name.EqualsIC("DistNumber"))))
                                        {
                                            return false;
                                        }
                                        return Convert.ToDecimal(rdl.BatchReservations.Result.Sum(bt => double.Parse(bt.GetValue<string>("OnHandQty")))) != declaredSumQty;
                                    }))
                                    {
                                        throw new DeclaredBatchesAreMismatchedException("declared batch quantity does not match to quantity declarationin storage unit");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            await SUMService.CreateLPLAsync(lpl);
            return Ok();
        }

        [HttpPost]
        [Auth]
        public IHttpActionResult PostGetRemainingQuantity(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer structure)
        {
            TableProvider tp = (TableProvider)TableProvider.Instance.GetTableProvider(Connection.Instance.ServerType);

            String sb =
                @"Select LineId, Qty from [@{0}] Where ItemCode = '{1}' And BinEntry = {2} And WhsCode = '{3}'" +
                       " And AbsEntry = {4} Order By LineId";
            String baseTransactionTable = "WMS_PICKEXECUTION";
            if (Settings.WMSPickAndPackVersion >= "2.0")
            {
                baseTransactionTable = "WMS_DOCUMENT";
                if (Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase))
                {
                    baseTransactionTable = "\"" + baseTransactionTable + "\"";
                }
            }
            else
            {
                baseTransactionTable = "\"" + baseTransactionTable + "\"";
            }

            //ERPPick
            if (structure.Properties.Exists(k => k.Name.EqualsICIC("PickAbsEntry")))
            {
                sb = string.Format(tp.Top(sb, "1"), baseTransactionTable.Replace("[", "").Replace("]", ""),
                   EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("ItemCode")).First().Value as String),
                   Convert.ToInt32(structure.Properties.Where(k => k.Name.EqualsICIC("BinAbs")).First().Value as String),
                   EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("WarehouseCode")).First().Value as String),
                   Convert.ToInt32(structure.Properties.Where(k => k.Name.EqualsICIC("PickAbsEntry")).First().Value as string));
                sb = sb.Replace("From", "from");
                sb = sb.Replace(";", "");
                sb = sb.Replace("Top ( 1 )", "Top 1");
            }
                //Normal
            else if (structure.Properties.Exists(k => k.Name.EqualsICIC("BaseDocEntry")))
            {
                sb = string.Format(sb, "WMS_DOCUMENT",
                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("ItemCode")).First().Value as String),
                    Convert.ToInt32(structure.Properties.Where(k => k.Name.EqualsICIC("BinAbs")).First().Value as String),
                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("WarehouseCode")).First().Value as String),
                    Convert.ToInt32(structure.Properties.Where(k => k.Name.EqualsICIC("BaseDocEntry")).First().Value as string));
            }
            else
            {
                throw new SBSPropertyMissing("BaseDocEntry");
            }

            var daResults = StaticRecordsetHlp.GetRecordset(sb);
            int remainingQuantity = 0;
            Int32 lastLine = 0;
            if (daResults.Result.Count > 0)
            {
                remainingQuantity = Convert.ToInt32(daResults.Result.First().Properties.Where(k => k.Name.EqualsICIC("Qty")).First().Value);
                lastLine = Convert.ToInt32(daResults.Result.Last().Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value);
            }

            return Json(new { RemainingQty = remainingQuantity, LastLine = lastLine });
        }

        [HttpPost]
        [Auth()]
        public IHttpActionResult PostOpenOrCloseLPL(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer structure)
        {
            if (!structure.Properties.Exists(k => k.Name.EqualsICIC("SUSSCC")))
            {
                throw new SUPropertyMissing("SUSSCC");
            }

            if (!structure.Properties.Exists(k => k.Name.EqualsICIC("Code")))
            {
                throw new SUPropertyMissing("Code");
            }
            String sbQuery;

            if (Settings.IDCarrier == "1")
            {
                sbQuery = @"SELECT T0.""Code"", T0.U_CardCode ""CardCode"", T0.U_CardName ""CardName"", T0.U_SSCC ""SSCC"", T0.U_LicensePlate ""LicensePlate"", T0.U_Parent ""Parent"", T0.U_Group ""Group"", T0.U_ItemCode ""ItemCode"", CASE WHEN T0.U_ItemCode != '' then T0.U_ItemName ELSE T0.U_AltName END ""ItemName"", T0.U_BaseQty ""BaseQty"", T0.U_BaseEntry ""BaseDocEntry"", T0.U_WhsCode ""WhsCode"", T0.U_Status ""Status"", T0.U_SYSBIN ""IsSYSBIN"", T0.U_AdmSysCode ""AdmSysCode"",T0.U_LineNum ""WMSLineNum"" FROM ""@CT_WMS_OSTD"" T0 left join ""@CT_WMS_SCCD"" T1 on T0.U_SUSSCC = T1.U_SSCC Where T0.U_SUSSCC ='{0}'  Order By T0.U_LineNum";
            }
            else
            {
                sbQuery = @"SELECT T0.""ItemCode"", Case when T0.""ItemName"" is not null Then T0.""ItemName"" Else T1.""ItemName"" END ""ItemName"", T0.""UOMCode"" ""UoM"", T0.""SSCC"" ,T0.""CardCode"" ,T0.""PackOff"" ,T0.""Parent"",IsNull(T0.""Parent"",'') ""Parent"",T0.""Status"",T0.""WhsCode"",T0.""Generation"",T2.""BatchNum"",T2.""ExpDate"", T0.""CardCode"" ""CardCode"", T0.""ItemType"", T0.""WMSLineNum"", T0.""BaseQty"", T0.""BaseDocEntry"", T0.""BinAbs"" FROM ""@CT_WMS_SUTB"" T0
                                                               LEFT JOIN OITM T1 on T0.""ItemCode"" = T1.""ItemCode""
                                                               LEFT JOIN ""@CT_WMS_SCCD"" T2 on T0.""SSCC"" = T2.""U_SSCC"" and T0.""ItemCode"" = T2.""U_ItemCode""
                                                               Where T0.""SSCC"" ='{0}'  Order By T0.""LineId""";
            }


            String action = "Delete from [@{0}] Where U_SUCode = '{1}' And U_SSCC = '{2}' And U_ItemCode = '{3}'";
            String baseTransactionTable = "WMS_PICKEXECUTION";
            if (Settings.WMSPickAndPackVersion >= "2.0")
            {
                action = "Delete from [@{0}] Where U_SUCode = '{1}' And  U_SSCC = '{2}' And U_ItemCode = '{3}' And U_WMSLineNum = '{4}'";
                baseTransactionTable = "WMS_DOCUMENT";
                if (Connection.Instance.Company.CompanyDB.Equals(Constants.CYLALIA_WMS_DB, StringComparison.InvariantCultureIgnoreCase))
                {
                    baseTransactionTable = "\"" + baseTransactionTable + "\"";
                    action = "Delete from \"{0}\" Where \"U_WMS_SUCODE\" = '{1}' And \"U_WMS_SSCC\" = '{2}' And \"U_WMS_ITEM\" = '{3}' And \"U_WMS_BASELINE\" = '{4}'";
                }
            }
            else
            {
                baseTransactionTable = "\"" + baseTransactionTable + "\"";
            }

            if (structure.Properties.Exists(k => k.Name.EqualsICIC("Remove")))
            {
                if ((bool)structure.Properties.Where(k => k.Name.EqualsICIC("Remove")).First().Value)
                {
                    if (string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                                  .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                    {
                        action = action + " And U_ItemType <> 'SU'";
                    }
                    else
                    {
                        action = action + " And U_ItemType = 'SU'";
                    }

                    var daResults = StaticRecordsetHlp.GetRecordset(string.Format(action, "CT_WMS_PLDT", EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("ItemCode")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BaseLine")).Select(k => k.Value as String).FirstOrDefault())));

                    if (Settings.IDCarrier == "1")
                        StaticRecordsetHlp.GetRecordset(string.Format(action, "CT_WMS_SUTB", EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BaseHeaderDocEntry")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("ItemCode")).First().Value as String), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BaseLine")).First().Value as String)));

                    return Ok();
                }
            }

            if (structure.Properties.Exists(k => k.Name.EqualsICIC("STATUS")))
            {
                if (Settings.IDCarrier == "1")
                {
                    var daResultsOSTD = StaticRecordsetHlp.GetRecordset(String.Format(sbQuery.Replace(" on T0.U_SUSSCC = T1.U_SSCC", " on T0.U_SUSSCC = T1.U_SSCC and T0.U_SUCode = T1.U_SSCCCode and T0.U_LineNum = T1.U_LineNum"), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as string)));

                    var progressedItemsList = daResultsOSTD.Result.Where(k => (k.Properties.Where(m => m.Name.EqualsICIC("Status")).First().Value as string == "A" || k.Properties.Where(m => m.Name.EqualsICIC("Status")).First().Value as string == "P")
                                    &&
                                    (k.Properties.Exists(m => m.Name.EqualsICIC("WhsCode")) && k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string == "ALL" ||
                                    k.Properties.Exists(m => m.Name.EqualsICIC("WhsCode")) && k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string == "" ||
                                       (!k.Properties.Exists(m => m.Name.EqualsICIC("WhsCode")) && k.Properties.Exists(q => q.Name.EqualsICIC("BinCode")) && k.Properties.Where(q => q.Name.EqualsICIC("BinCode")).First().Value.ToString() != "" && k.Properties.Where(q => q.Name.EqualsICIC("BinCode")).First().Value.ToString() != "-1")
                                       ||
                                       (k.Properties.Exists(m => m.Name.EqualsICIC("WhsCode")) && k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string != "ALL" &&
                                       k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string != "") &&
                                   k.Properties.Exists(q => q.Name.EqualsICIC("BinCode") && q.Value.ToString() != "")
                                   )).ToList();

                    if (progressedItemsList.Count > 0)
                    {
                        var c = "(";

                        foreach (var item in progressedItemsList)
                        {
                            if (string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                              .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                            {
                                c = c + "('SU', '', " + item.Properties.Where(k => k.Name.EqualsICIC("WMSLineNum")).First().Value + "),";
                            }
                            else
                            {
                                c = c + "('TR', " + item.Properties.Where(k => k.Name.EqualsICIC("ItemType")).First().Value
                                + ", " + item.Properties.Where(k => k.Name.EqualsICIC("WMSLineNum")).First().Value.ToInt() + "),";
                            }
                        }

                        c = c.TrimEnd(',') + ")";

                        var baseActionTempTable = "CT_WMS_PLDT";
                        var sbQueryTemplate = "Select LineId from [@CYLALIA_WMS_PLDT] where U_SUCode = '{0}' And (U_WMSLineNum, U_ItemCode) in ({1})";

                        var daResults = StaticRecordsetHlp.GetRecordset(String.Format(sbQueryTemplate, EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string), c));

                        foreach (var item in daResults.Result)
                        {
                            String sbAction = "Insert into [@" + baseActionTempTable + "] (U_SUCode, Code, Name, U_LineID) Values ('" +
                                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string) + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "')";

                            StaticRecordsetHlp.GetRecordset(sbAction);


                            if (Settings.IDCarrier == "1")
                            {
                                String baseLine = string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                                  .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase)
                                    ? ""
                                    : " AND U_BaseLine = " + item.Properties.Where(k => k.Name.EqualsICIC("WMSLineNum")).First().Value.ToInt();

                                var actionExecQuery = "Delete from [@CT_WMS_SUTB] Where U_SSCC = '{0}' And U_SUCode = '{1}' And U_BaseHeaderDocEntry = '{2}' {3}";

                                StaticRecordsetHlp.GetRecordset(String.Format(actionExecQuery,
                                    item.Properties.Where(k => k.Name.EqualsICIC("SSCC")).First().Value as string,
                                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string),
                                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BaseHeaderDocEntry")).First().Value as string),
                                    baseLine));                                
                            }
                        }

                        String sbUpdateQuery = "Update [@CYLALIA_WMS_PLDT] SET U_PlannedQty2 = '-1', U_Status = 'N', U_ManType = 'N' where U_SUCode = '{0}' And U_SCCC = '{1}' And (U_WMSLineNum, U_ItemCode) In ({2})";

                        StaticRecordsetHlp.GetRecordset(String.Format(sbUpdateQuery, EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as string), c));
                    }
                }
                else
                {
                    var daResults = StaticRecordsetHlp.GetRecordset(String.Format(sbQuery, EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as string)));

                    var progressedItemsList = daResults.Result.Where(k => (k.Properties.Where(m => m.Name.EqualsICIC("Status")).First().Value as string == "R" || k.Properties.Where(m => m.Name.EqualsICIC("Status")).First().Value as string == "P")
                                    &&
                                        (k.Properties.Exists(m => m.Name.EqualsICIC("WhsCode")) &&
                                            (
                                                    k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string == "ALL"
                                                    ||
                                                    k.Properties.Where(m => m.Name.EqualsICIC("WhsCode")).First().Value as string == ""
                                                    ||
                                                    (k.Properties.Where(q => q.Name.EqualsICIC("WhsCode")).First().Value.ToString() != "" && k.Properties.Where(q => q.Name.EqualsICIC("BinAbs")).First().Value.ToString() != "" && k.Properties.Where(q => q.Name.EqualsICIC("BinAbs")).First().Value.ToString() != "-1")
                                             )
                                        )
                                   ).ToList();

                    if (progressedItemsList.Count > 0)
                    {
                        var c = "(";

                        foreach (var item in progressedItemsList)
                        {

                            if (string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                              .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                            {
                                c = c + "('SU', '', " + item.Properties.Where(k => k.Name.EqualsICIC("WMSLineNum")).First().Value + "),";
                            }
                            else
                            {
                                c = c + "('TR', " + item.Properties.Where(k => k.Name.EqualsICIC("ItemType")).First().Value
                                       + ", " + item.Properties.Where(k => k.Name.EqualsICIC("WMSLineNum")).First().Value.ToInt() + "),";
                            }
                        }

                        c = c.TrimEnd(',') + ")";

                        var baseActionTempTable = "WMS_PICKTEMP";
                        var sbQueryTemplate = "Select X.AbsEntry, X.LineId from WMS_PICKEXECUTION X inner join WMS_DOCUMENT Y on X.BaseLine = Y.AbsEntry" +
                             " where X.U_SUCode = '{0}' And (CAST(X.BaseLine as INT), U_ItemCode) in ({1})";

                        sbQueryTemplate = sbQueryTemplate + " And X.\"PickAbsEntry\" = '" + EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BinAbs")).First().Value as string) + "'";

                        if (string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                                          .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                        {
                            sbQueryTemplate = sbQueryTemplate + " And X.U_ItemType = 'SU'";
                        }
                        else
                        {
                            sbQueryTemplate = sbQueryTemplate + " And X.U_ItemType <> 'SU'";
                        }

                        List<Tools.Helpers.RecordsetHelper.Parameter> prms = new List<Tools.Helpers.RecordsetHelper.Parameter>();


                        var daResultsLines = StaticRecordsetHlp.GetRecordset(String.Format(sbQueryTemplate, EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string), c), prms);

                        foreach (var item in daResultsLines.Result)
                        {
                            String sbAction = "Insert into [@" + baseActionTempTable + "] (U_SUCode, Code, Name, U_LineID, U_AbsEntry) Values ('" +
                                    EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string) + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("LineId")).First().Value as string + "', '" +
                                    item.Properties.Where(k => k.Name.EqualsICIC("AbsEntry")).First().Value as string + "'" +
                                    ")";

                            StaticRecordsetHlp.GetRecordset(sbAction);
                        }

                        String sbUpdateQuery = "Update [@WMS_PICKEXECUTION] SET \"U_PlannedPackQty\" = '-1', Status = 'N', U_ManType = 'N' where \"U_SUCode\" = '{0}' And \"U_SCCC\" = '{1}' And (CAST(BaseLine as INT), U_ItemCode) In ({2})";

                        sbUpdateQuery = sbUpdateQuery + " And \"PickAbsEntry\" = '" + EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("BinAbs")).First().Value as string) + "'";

                        if (string.Equals((string)structure.Properties.Where(k => k.Name.Equals("DocumentType", StringComparison.CurrentCultureIgnoreCase))
                                                          .First().Value, "SU", StringComparison.CurrentCultureIgnoreCase))
                        {
                            sbUpdateQuery = sbUpdateQuery + " And U_ItemType = 'SU'";
                        }
                        else
                        {
                            sbUpdateQuery = sbUpdateQuery + " And U_ItemType <> 'SU'";
                        }

                        StaticRecordsetHlp.GetRecordset(String.Format(sbUpdateQuery, EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("Code")).First().Value as string), EscapeSqlLiteral(structure.Properties.Where(k => k.Name.EqualsICIC("SUSSCC")).First().Value as string), c));
                    }
                }
            }
            return Ok();
        }

        [HttpPost]
        [Auth()]
        public SubBusinessItemContainer PostCheckStorageUnits(SubBusinessItemContainer pr)
        {
            Model.DBModels.StorageUnitM SUDBModel =
                (Model.DBModels.StorageUnitM)(new Model.BusinessItem.ObjectAdapter()).
                                    ToDBObject(pr);
            return CheckStorageUnit(SUDBModel);
        }

        private SubBusinessItemContainer CheckStorageUnit(Model.DBModels.StorageUnitM sucM)
        {
            List<BEObject> beList = SUMService.CheckSU(sucM);

            SubBusinessItemContainer sub = new SubBusinessItemContainer("ResultSU");
            sub.SubLines.Add(beList.Select(k => (Model.BusinessItem.StorageUnit)
                new Model.BusinessItem.ObjectAdapter().ToBusinessItem(k)).ToList());
            return sub;

        }
    }
}
