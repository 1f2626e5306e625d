/*
 * Writes each serial's DistNumber back onto the serial record found by its AbsEntry, pausing
 * briefly when any write reports success, and maps QC statuses to single-letter codes.
 */
using System.Collections.Generic;

using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

using Newtonsoft.Json;

using System.Web.Mvc;
using System.Collections;
using CylaLia.ProcessForce.API.Documents;
using static CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails;
using WMSAPI = CylaLia.WMS.API;
using PFAPI = CylaLia.ProcessForce.API;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : WMSAPI.Tools.IPickAndPackDocumentsTools

    {
        /// <summary>
        /// Does nothing unless manageMethodOnReleaseOnly is true; the 300 ms sleep happens at most
        /// once per call, however many serials are updated.
        /// </summary>
        private static void UpdateEmptySerialNamesIfNeeded(WMSConnection conn, string itemCode, IEnumerable<SubBusinessItemContainer> srns, bool manageMethodOnReleaseOnly)
        {
            bool updatesPossible = false;
            foreach (var item in srns)
            {
                string distNum = item["DistNumber"];
                // The AbsEntry property is checked for existence before the next line reads
                // item["AbsEntry"], so items without it are skipped.
                bool isValidUpdateTarget = manageMethodOnReleaseOnly && !string.IsNullOrEmpty(distNum)
                    && item.Properties.Exists(k => k.Name.EqualsIC("AbsEntry"));
                if (isValidUpdateTarget && item["AbsEntry"] > 0)
                {
                    // Only a true result from the update marks the batch as changed, which is what
                    // triggers the wait.
                    if (UpdateSerialDistNumberByAbsEntry(conn, itemCode, item["AbsEntry"], distNum))
                        updatesPossible = true;
                }
            }
            //grace wait for possible transaction spin
            if (updatesPossible)
                System.Threading.Thread.Sleep(300);
        }

        private static string GetQCStatusString(QCStatus status)
        {
            switch (status)
            {
                case (QCStatus.Approved):
                    return "F";
                case (QCStatus.Hold):
                    return "H";
                case (QCStatus.Incalidated):
                    return "I";
                case (QCStatus.Pending):
                    return "P";
                case (QCStatus.Rejected):
                    return "T";
                // Any status not listed falls back to "P", the same code as Pending.
                default:
                    return "P";
            }
        }
    }
}
