/*
 * Copies a business item's header properties into the user-defined fields of an existing
 * storage-unit record through the company's "CT_WMS_OSTU" general service. The record is loaded by
 * its code, each qualifying property is applied to it by SUManager, and the record is saved with a
 * single update. Every failure is rethrown wrapped with the "UDF in SuInfo error" prefix,
 * including a missing storage unit or a nonzero error code after the update.
 */
using CylaLia.BaseLayer.DI;
using System;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using System.Linq;
using CylaLia.Base.SU;
using System.Data.SqlClient;
using CylaLia.WebAPI.Model.BusinessItem;

using CylaLia.Base.UDF;
using CylaLia.Core;
using CylaLia.Core.DI;
namespace CylaLia.WebAPI.Model.Helper
{
    public class HelperUDFStorageUnit
    {
        public static void SaveInDataBaseUDFStorageUnitInfo(WMSConnection conn, BusinessItem.BusinessItem value, string parentCode)
        {
            var companyServices = conn.Company.GetCompanyService();
            GeneralService service = companyServices.GetGeneralService("CT_WMS_OSTU");
            GeneralData generalData = null;
            try
            {
                if (CylaLia.Base.Extensions.SU.SUExtensions.SUExistsCode(conn, parentCode))
                {
                    var generalParams = (GeneralDataParams)service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
                    generalParams.SetProperty("Code", parentCode);
                    generalData = service.GetByParams(generalParams);

                    // A property is written only if its column exists in the table, it is not a
                    // working parameter, its value is not null and it is not in IgnoredUDFColumns.
                    foreach (var prop in (List<BusinessProperty>)value.Header)
                    {

                        if (CylaLia.Base.Extensions.UDFExtensions.UDFExistInTable(conn, "@CT_WMS_OSTU", prop.Name))
                        {
                            if (UDFConfigReader.ListWorkingParameters.Contains(prop.Name)) continue;
                            if (prop.Value == null)
                            {
                                continue;
                            }
                            if (CylaLia.Base.SU.SUManager.IgnoredUDFColumns.Contains(prop.Name))
                            {
                                continue;
                            }
                            SUManager.SetUDFForSuHeader(prop, generalData);
                        }
                    }
                    // Nothing is saved until every property has been set, so one failing update
                    // leaves the record unchanged.
                    service.Update(generalData);
                    if (conn.Company.GetLastErrorCode() > 0) throw new System.Exception($"UDF in SuInfo error with SAP code: {conn.Company.GetLastErrorCode()} and message: {conn.Company.GetLastErrorDescription()}");
                }
                else throw new System.InvalidOperationException($"Storage unit {parentCode} does not exist");
            }
            catch (Exception ex)
            {
                throw new Exception($"UDF in SuInfo error {ex.Message}", ex);
            }
            finally
            {
                // The company service is released here whether the lookup, the update or the error
                // check throws.
                companyServices.Dispose();
            }

        }
    }
}
