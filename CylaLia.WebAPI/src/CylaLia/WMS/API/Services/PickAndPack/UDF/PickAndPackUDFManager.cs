using System;
using System.Collections.Generic;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.PickAndPack.UDF
{
    /// The user-defined fields of a pick list's header.
    public static class PickAndPackUDFManager
    {
        /// Writes the values (names without "U_") onto the pick list's header (OPKL) through the DI API.
        public static void SaveHeaderUDF(WMSConnection conn, IEnumerable<BusinessProperty> udfs, int pickAbsEntry)
        {
            PickLists pickList = conn.Company.GetBusinessObject(BoObjectTypes.oPickLists);
            if (!pickList.GetByKey(pickAbsEntry))
                throw new Exception(conn.Company.GetLastErrorDescription());
            foreach (var udf in udfs)
                pickList.UserFields.Fields.Item(udf.Name.StartsWith("U_") ? udf.Name : "U_" + udf.Name).Value = udf.Value;
            if (pickList.Update() != 0)
                throw new Exception(conn.Company.GetLastErrorDescription());
        }
    }
}
