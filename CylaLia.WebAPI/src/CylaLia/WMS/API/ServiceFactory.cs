/*
 * Creates a service by name on a connection. The service is returned as IDisposable, so the caller
 * casts it to the expected service and owns its disposal.
 */
using System;
using CylaLia.Connection;

namespace CylaLia.WMS.API
{
    public static class ServiceFactory
    {
        /// The service of that name (BaseInfo / DocumentsServices ServiceNameConsts) on the company's connection.
        public static IDisposable GetService(this WMSConnection company, string serviceName)
        {
            switch (serviceName)
            {
                case BaseInfo.ServiceNameConsts.BasicInfoWarehouseService: return new BaseInfo.WarehouseService(company);
                case DocumentsServices.ServiceNameConsts.InventoryInServiceName: return new DocumentsServices.InventoryInService(company);
                // Any other name throws ArgumentException rather than returning null.
                default: throw new ArgumentException("Unknown service " + serviceName, nameof(serviceName));
            }
        }
    }
}
