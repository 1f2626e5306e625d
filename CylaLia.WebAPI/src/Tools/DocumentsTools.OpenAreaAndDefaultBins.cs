/*
 * Reads open-area and default storage bin settings from a business item's header and user fields,
 * and reorders the lines of its first child container. IsOpenArea gates the root licence plate
 * lookup. The bin lookups use -1 to mean no bin: the SU-aware variant takes the bin of the current
 * target SU when one is set and otherwise falls back to the bin stored in user fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Xml.Serialization;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base;
using Force.DeepCloner;
using CylaLia.Base.Extensions;
using System.Net.Http;
using CylaLia.Barcode.Decoder;
using System.Data;
using System.Security.Cryptography;
using NLog;
using Newtonsoft.Json;
using CylaLia.Configuration;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using NLog.Targets;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools: CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        public static bool IsOpenArea(BusinessItem value)
        {
            // Both header names are checked for presence before they are read, so an item that
            // lacks either one is simply not an open area.
            return (value.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("EnableArea")) && value.Header["EnableArea"] && (value.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("EnableAreaCode")) && !string.IsNullOrEmpty(value.Header["EnableAreaCode"]);
        }
        public static LicensePlate GetRootSUOpenArea(BusinessItem value)
        {
            if (IsOpenArea(value))
                return SUAreaTools.FindLicencePlateRoot(typeof(CylaLia.WebAPI.Tools.DocumentsTools), value, value.Header["EnableAreaCode"]);
            return null;
        }
        public static string GetDefaultStoragePlaceWhs(BusinessItem bi)
        {
            return (bi.UserFields.Where(k => k.Name.EqualsICIC("CTSPWhsCode")).FirstOrDefault()?.Value) ?? string.Empty;
        }
        /// <summary>
        /// A non-empty SU code wins even when whsCode is given, so the warehouse filter only
        /// applies on the fallback path.
        /// </summary>
        public static int GetDefaultStorageBinAbsEntryWithCheckSU(BusinessItem bi, string whsCode = "")
        {
            var info = SUAreaTools.GetCurrentSU_To_Info(bi, true);

            if (!string.IsNullOrEmpty(info.SUCode))
                return info.BinAbs;
            return GetDefaultStorageBinAbsEntry(bi, whsCode);
        }
        public static int GetDefaultStorageBinAbsEntry(BusinessItem bi, string whsCode = "")
        {
            if (!string.IsNullOrEmpty(whsCode))
            {
                // A requested warehouse that differs from the default storage warehouse means no
                // default bin, for example "W2" against "W1" gives -1.
                if(!(whsCode.EqualsICIC(GetDefaultStoragePlaceWhs(bi))))
                    return -1;
            }

            int lBinAbs;

            // A missing field or text that does not parse leaves lBinAbs at 0, which like "0" or
            // "-5" maps to -1.
            int.TryParse(bi.UserFields.Where(k => k.Name.EqualsICIC("CTSPBinAbsEntry")).FirstOrDefault()?.Value.ToString(), out lBinAbs);
          
            return lBinAbs > 0 ? lBinAbs : -1;
        }
        public static void MoveItemToBottom(BusinessItem value, SubBusinessItemContainer sub)
        {
            if (value.Header["BaseDocumentType"] == 0)
                return;

            (value.Childs[0].Properties as List<SubBusinessItemContainer>).Remove(sub);

            // The line is reinserted just before the first SU line, so [A, B, SU1] becomes [B, A,
            // SU1] when A moves; with no SU line it goes to the end.
            var subTmp = value.Childs[0].Properties.Where(k=>k["ItemType"]== "SU").FirstOrDefault();
            if (subTmp == null)
                (value.Childs[0].Properties as List<SubBusinessItemContainer>).Add(sub);
            else
                (value.Childs[0].Properties as List<SubBusinessItemContainer>).Insert((value.Childs[0].Properties as List<SubBusinessItemContainer>).IndexOf(subTmp), sub);
        }
    }
}
