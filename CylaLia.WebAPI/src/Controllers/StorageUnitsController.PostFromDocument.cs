/*
 * Writes storage-unit changes that come from a document. On update, each item's unit number is
 * taken from its header field, from a depended header object, or from its package or pallet
 * number. The unit is then looked up among the WMS provider's storage units, and a one-row DataSet
 * is built from it and handed to the internal warehouse reconciliation trigger. On add, only
 * header items are kept, and each one is added with a license plate, under a shared lock and
 * inside a NoPostDateScope. A failure throws HttpException, which stops any items that come after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using SAPbobsCOM;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.WebAPI.AfterStartup;
using CylaLia.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Configuration;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// Only bo_UPDATE and bo_ADD are handled; any other action returns without doing anything.
        /// </summary>
        public void Post(string docType, ActionType action, IEnumerable<BusinessItem> storageUnits)
        {
            if (action == ActionType.bo_UPDATE)
            {
                foreach (var suToSave in storageUnits)
                {
                    string UnitNum = null;
                    // This is fetched for every item, but it is only used when the item itself is
                    // not a CT_SCM_SUDH header.
                    var dependedObject = suToSave.GetDependedObject("CT_SCM_SUDH", "2");
                    if (suToSave.BusinessObjectName == "CT_SCM_SUDH")
                    {
                        UnitNum = suToSave.GetValue<string>("UnitNum", null);
                    }
                    else if (dependedObject != null)
                    {
                        UnitNum = dependedObject.GetValue<string>("UnitNum", null);
                    }
                    else if (suToSave.BusinessObjectName == "CT_SCM_SUD")
                    {
                        // A package number is preferred; the pallet number is used only when the
                        // package number is null or empty.
                        UnitNum = suToSave.GetValue<string>("PackageSUNum", null);
                        UnitNum = string.IsNullOrEmpty(UnitNum) ? suToSave.GetValue<string>("PalletSUNum", null) : UnitNum;
                    }
                    // This fallback applies to any object type. For example, a CT_SCM_SUDH header
                    // with an empty UnitNum still tries PackageSUNum and then PalletSUNum.
                    if (string.IsNullOrEmpty(UnitNum))
                    {
                        UnitNum = suToSave.GetValue<string>("PackageSUNum", null);
                        UnitNum = string.IsNullOrEmpty(UnitNum) ? suToSave.GetValue<string>("PalletSUNum", null) : UnitNum;
                    }
                    // Items with no unit number are skipped silently rather than treated as
                    // errors.
                    if (string.IsNullOrEmpty(UnitNum)) continue;

                    var currentSUs = _serviceProvider.GetService<CtApiProcessManager>().WMSAPIProvider.StorageUnits;
                    var su = currentSUs.GetSUByNumber(UnitNum);

                    // This check is made before su is read on the next line.
                    DeclareExceptionIfSUNotExist(su, UnitNum);

                    // The unit's AbsID is the default document entry; only docType "67" replaces
                    // it.
                    int suDocEntry = su.GetValue<int>("AbsID");
                    int wmsTransacionType = -2;

                    // For docType "67", the entry comes from the item, and -1 is used when it is
                    // absent, which leads to the error below. For other doc types, the AbsID is
                    // kept and the transaction type stays -2.
                    switch (docType)
                    {
                        case "67":
                            suDocEntry = suToSave.GetValue<int?>("InternalWhsReconDocEntry", null) ?? -1;
                            wmsTransacionType = (int)BinLocationTransactions.wm_InternalReconciliation;
                            break;
                    }
                    if (suDocEntry == -1)
                    {
                        UpdateResult updateResult = new UpdateResult();
                        updateResult.Status = UpdateResult.ActionResult.Error;
                        updateResult.MLV1 = new MLV(new SimpleException($"The Storage Unit wasn't added to document."), MLV.MLVType.Errored);
                        throw new HttpException(updateResult.ExceptionString);
                    }

                    DataSet xmlDataSet = new DataSet("ImportMessage");
                    DataTable xmlTable = new DataTable("HeaderPackageSUComponent");
                    xmlDataSet.Tables.Add(xmlTable);
                    // WmsTransactionType and DocEntry are given column defaults, so the new row
                    // carries them without being set explicitly.
                    var col = new DataColumn("WmsTransactionType", typeof(int));
                    col.DefaultValue = wmsTransacionType;
                    xmlTable.Columns.Add(col);
                    col = new DataColumn("DocEntry", typeof(int));
                    col.DefaultValue = suDocEntry;
                    xmlTable.Columns.Add(col);
                    xmlTable.Columns.Add(new DataColumn("InternalWarehouseReconciliationKey", typeof(int)));
                    xmlTable.Columns.Add(new DataColumn("UnitNumber", typeof(string)));

                    DataRow xmlRow = xmlTable.NewRow();
                    // This reads the same field as the docType "67" case, but without a default
                    // value.
                    xmlRow["InternalWarehouseReconciliationKey"] = suToSave.GetValue<int>("InternalWhsReconDocEntry");
                    xmlRow["UnitNumber"] = UnitNum;
                    xmlTable.Rows.Add(xmlRow);

                    CylaLiaWMSEngine.Triggers.InventoryGenEntry_WMSTrigger t = new CylaLiaWMSEngine.Triggers.InventoryGenEntry_WMSTrigger();
                    PropertyBag parameters = new PropertyBag();
                    parameters["Action"] = 1;
                    parameters["WmsTransactionType"] = 38;
                    parameters["userObjectInformation"] = null;
                    parameters["UserObjectKeys"] = null;
                    // Both the DataSet and the parameters are passed by ref, so the trigger may
                    // replace them.
                    t.InternalWarehouseReconciliation(ref xmlDataSet, ref parameters);
                }
            }
            else if (action == ActionType.bo_ADD)
            {
                // The comparison ignores case; non-header items are ignored on the add path.
                var suFilter =
                    storageUnits.Where(
                            x =>
                                string.Equals(x.BusinessObjectName, "CT_SCM_SUDH",
                                    StringComparison.InvariantCultureIgnoreCase))
                        .ToList();
                if (suFilter.Count == 0)
                    throw new HttpException("Provide Data To Add!");

                var configurationService = _serviceProvider.GetService<IConfigurationService>();

                foreach (BusinessItem su in suFilter)
                {
                    LicensePlate lp = new LicensePlate(su, configurationService);

                    // Each add runs in its own scope on the user connection, and the scope is
                    // disposed before the next item starts.
                    using (NoPostDateScope scope = new NoPostDateScope(UserConnection))
                    {
                        su.Header["ActionType"] = ActionType.bo_ADD;
                        UpdateResult r;
                        // Add is serialized across requests through the shared lockObject.
                        lock (lockObject)
                        {
                            r = su.Add(lp);
                        }
                        // Units added before a failing one stay added.
                        if (r.Status != UpdateResult.ActionResult.Success)
                            throw new HttpException(r.ExceptionString);
                    }
                }
            }
        }
    }
}
