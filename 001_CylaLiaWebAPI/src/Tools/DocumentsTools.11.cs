using System.Collections.Generic;

using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails;
using CylaLia.ProcessForce.API.Master;
using CylaLia.ProcessForce.API.Master.Forms;
using CylaLia.ProcessForce.API.Master.Forms._Other_;

using CylaLia.WMS.API.Models.WmsProcess;
using processWizardControllers = CylaLia.ProcessForce.API.Controllers.Wizard;
using processWizard = CylaLia.ProcessForce.API.Wizard;
using CylaLia.ProcessForce.API.Wizard.Controllers;
using CylaLia.ProcessForce.API.Wizard.Models;
using Newtonsoft.Json;
using CylaLia.ProcessForce.API.Objects;

using static CylaLia.WebAPI.Tools.Tools;
using CylaLia.WebAPI.Model.WMS;
using CylaLia.WebAPI.Model.WMS.Documents.Picking;
using CylaLia.WebAPI.Model.WMS.Documents.Putaway;
using CylaLia.WebAPI.Model.WMS.Documents.Transfer;
using CylaLia.WebAPI.Model.WMS.Documents.RepackingMagement;
using CylaLia.WebAPI.Model.WMS.Documents.StockTake;
using CylaLia.WebAPI.Model.WMS.Documents.GoodAndIssueManagement;
using CylaLia.WebAPI.Model.WMS.Documents.GoodsTransfers;
using CylaLia.ProcessForce.API.Items;
using CylaLia.WebAPI.Tools.Exceptions.Processes;
using CylaLia.Core2.Data;
using System.Web.Mvc;
using CylaLia.ProcessForce.API.Documents.StockTake;
using CylaLia.WebAPI.Model.PF.Result;
using CylaLia.WebAPI.Model.PF.Result.Production;
using System.Collections;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.ProcessForce.API.Relations;
using WMSAPI = CylaLia.WMS.API;
using PFAPI = CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.WMS.Documents.GoodAndIssueManagement.ServiceModels;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : WMSAPI.Tools.IPickAndPackDocumentsTools

    {
        /// <summary>
        /// For each serial record in srns that qualifies, writes its DistNumber through its
        /// AbsEntry. If srns is empty or nothing updates, it returns without waiting.
        /// </summary>
        private static void UpdateEmptySerialNamesIfNeeded(WMSConnection conn, string itemCode, IEnumerable<SubBusinessItemContainer> srns, bool manageMethodOnReleaseOnly)
        {
            bool updatesPossible = false;
            foreach (var item in srns)
            {
                string distNum = item["DistNumber"];
                // Only records in release-only management mode that have a non-empty DistNumber
                // and an AbsEntry property qualify; without the property check, reading
                // item["AbsEntry"] below could fail.
                bool isValidUpdateTarget = manageMethodOnReleaseOnly && !string.IsNullOrEmpty(distNum)
                    && item.Properties.Exists(k => k.Name.EqualsIC("AbsEntry"));
                // An AbsEntry of zero or less is skipped, so records without a stored key are
                // never updated.
                if (isValidUpdateTarget && item["AbsEntry"] > 0)
                {
                    // A single successful update is enough to trigger the wait; failed updates
                    // leave the flag as it was.
                    if (UpdateSerialDistNumberByAbsEntry(conn, itemCode, item["AbsEntry"], distNum))
                        updatesPossible = true;
                }
            }
            //grace wait for possible transaction spin
            if (updatesPossible)
                System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Maps a batch QC status to the one-letter code the business system stores, for example
        /// Approved gives "F" and Rejected gives "T".
        /// </summary>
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
                default:
                    // Any value not matched above, including one added to QCStatus later, is
                    // stored as "P", the same code as Pending.
                    return "P";
            }
        }
    }
}
