/*
 * Sets up Web API routing and formatters: attribute routes first, then JSON and XML formatter
 * settings, then a long list of convention routes. Web API tries convention routes in the order
 * they are added and takes the first whose template, defaults and constraints fit. The specific
 * templates therefore sit ahead of the generic Methods and DefaultActionApi routes, and moving an
 * entry can send a request to a different action. Routes that give no action default leave the
 * action to be chosen by HTTP verb.
 */
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using System.Web.Http.Routing;
using CylaLia.WebAPI.Model.DynamicObject;

namespace CylaLia
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();
            // Only the shared JsonFormatter gets this resolver; actions that build their own
            // JsonMediaTypeFormatter, such as the warehouse bin lists, serialize with default
            // settings.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DynamicObjectContractResolver();
            // Indented XML is produced only when content negotiation picks the XML formatter.
            config.Formatters.XmlFormatter.Indent = true;

            // A four-segment request such as api/DocumentAttachments/X/5 is taken here before the
            // generic Methods route further down can claim it.
            config.Routes.MapHttpRoute(
                name: "DocumentAttachments",
                routeTemplate: "api/DocumentAttachments/{Source}/{Entry}",
                defaults: new
                {
                    controller = "DocumentAttachments",
                    action = "GetDocumentAttachments"
                });
            config.Routes.MapHttpRoute(
                name: "DefaultPriceList",
                routeTemplate: "api/DefaultPriceList/GetDefaultPriceList/{id}",
                defaults: new
                {
                    controller = "DefaultPriceList",
                    action = "GetDefaultPriceList"
                });
            config.Routes.MapHttpRoute(
                name: "Barcode",
                routeTemplate: "api/Barcode/GetBarcode",
                defaults: new
                {
                    controller = "Barcode",
                    action = "GetBarcode"
                });
            // Whatever single segment follows api/ServiceLayer/ binds to Options, and the action
            // is always Default.
            config.Routes.MapHttpRoute(
                name: "ServiceLayer",
                routeTemplate: "api/ServiceLayer/{Options}",
                defaults: new
                {
                    controller = "ServiceLayer",
                    action = "Default"
                });
            config.Routes.MapHttpRoute(
                name: "DocumentStatus",
                routeTemplate: "api/DocumentStatus/{entry}",
                defaults: new
                {
                    controller = "DocumentStatus",
                    action = "GetDocumentStatus"
                });
            // Because this is registered before Methods, api/Base/CheckPath/5 binds 5 to entry
            // here rather than to arg.
            config.Routes.MapHttpRoute(
                name: "CheckPath",
                routeTemplate: "api/Base/CheckPath/{entry}",
                defaults: new
                {
                    controller = "Base",
                    action = "CheckPath"
                });
            config.Routes.MapHttpRoute(
                name: "Company",
                routeTemplate: "api/CompanyInformation/GetCompanyInformation",
                defaults: new
                {
                    controller = "CompanyInformation",
                    action = "GetCompanyInformation"
                });
            // Both entry and isView are required, since the template gives them no default, so
            // api/Users/5 alone does not match this route.
            config.Routes.MapHttpRoute(
                name: "UserInformation",
                routeTemplate: "api/Users/{entry}/{isView}",
                defaults: new
                {
                    controller = "Users",
                    action = "GetUserInformation"
                });
            config.Routes.MapHttpRoute(
                            name: "CheckExistingSerialNumbers",
                            routeTemplate: "api/SerialNumbers/CheckExistingSerialNumbers",
                            defaults: new
                            {
                                controller = "SerialNumbers",
                                action = "CheckExistingSerialNumbers"
                            });
            // Neither this route nor the Fabrics, ProductionOrders and BillOfMaterials routes set
            // an action, so the controller's method is chosen by HTTP verb.
            config.Routes.MapHttpRoute(
                name: "Constants",
                routeTemplate: "api/constants",
                defaults: new
                {
                    controller = "Constants"
                });
            config.Routes.MapHttpRoute(
                 name: "Farbic",
                routeTemplate: "api/Fabrics/{entry}",
                defaults: new
                {
                    controller = "Fabrics"
                });
            // Three segments follow the controller name. The scrap and extra-transaction routes
            // below also start with api/ProductionOrders/ but differ in segment count or in a
            // literal segment, so they do not collide with this one.
            config.Routes.MapHttpRoute(
               name: "ProductionOrderControl",
                routeTemplate: "api/ProductionOrders/{entry}/{body}/{isView}",
                defaults: new
                {
                    controller = "ProductionOrders"
                });
            config.Routes.MapHttpRoute(
                name: "ProductionOrderOperation",
                 routeTemplate: "api/ProductionOrderOperation/{options}",
                 defaults: new
                 {
                     controller = "ProductionOrderOperation",
                     action = "GetProductionOrderOperation"
                 });
            // The constraint rejects an options value equal to Validation. Web API anchors the
            // pattern and matches it ignoring case, so api/ProductionOrderPackages/validation also
            // skips this route and reaches PackageValidation further down.
            config.Routes.MapHttpRoute(
                name: "ProductionOrderPackages",
                 routeTemplate: "api/ProductionOrderPackages/{options}",
                 defaults: new
                 {
                     controller = "ProductionOrderPackages",
                     action = "GetProductionOrderPackages"
                 },
                 constraints: new { options = @"^(?!Validation$).*$" });
            config.Routes.MapHttpRoute(
              name: "DocumentLog",
               routeTemplate: "api/DocumentLog/{Source}/{Entry}",
               defaults: new
               {
                   controller = "DocumentLog",
                   action = "GetDocumentLog"
               });
            config.Routes.MapHttpRoute(
                name: "ProductionOrderMaterialsList",
                 routeTemplate: "api/ProductionOrderMaterialsList/{options}",
                 defaults: new
                 {
                     controller = "ProductionOrderMaterialsList",
                     action = "GetProductionOrderMaterialsList"
                 });
            config.Routes.MapHttpRoute(
                name: "PackageManagerConfirm",
                routeTemplate: "api/PackageManager/Confirm",
                defaults: new
                {
                    controller = "PackageManager",
                    action = "Confirm",
                }
               );
            config.Routes.MapHttpRoute(
                name: "PackageManagerValidateSegmentData",
                routeTemplate: "api/PackageManager/ValidateSegmentData",
                defaults: new
                {
                    controller = "PackageManager",
                    action = "ValidateSegmentData",
                }
               );
            config.Routes.MapHttpRoute(
                name: "ProductionOrderBatchCheck",
                 routeTemplate: "api/ProductionOrderBatchCheck/{bachNumber}/{itemCode}",
                 defaults: new
                 {
                     controller = "ProductionOrderBatchCheck",
                     action = "GetProductionOrderBatchCheck"
                 });
            config.Routes.MapHttpRoute(
              name: "ProductionOrderScrap",
               routeTemplate: "api/ProductionOrders/{orderEntry}/ProductionOrderScrap/{warehouseCode}/{itemCode}",
               defaults: new
               {
                   controller = "ProductionOrders",
                   action = "GetProductionOrderScrap"
               });
            // The literal segment keeps this apart from ProductionOrderScrap, which has the same
            // number of segments.
            config.Routes.MapHttpRoute(
                name: "ProductionOrderExtraTransaction",
                routeTemplate: "api/ProductionOrders/{entry}/ProductionOrderExtraTransactionConfirm/{batch}/{warehouse}",
                defaults: new
                {
                    controller = "ProductionOrders",
                    action = "ConfirmTransaction"
                }
               );
            config.Routes.MapHttpRoute(
                name: "ProductionOrderExtraTransactionDataToConfirm",
                routeTemplate: "api/ProductionOrders/{entry}/ProductionOrderExtraTransactionDataToConfirm",
                defaults: new
                {
                    controller = "ProductionOrders",
                    action = "ConfirmProductionOrderExtraTransaction"
                }
               );
            // This route is reached only because the ProductionOrderPackages route above refuses
            // Validation as its options value.
            config.Routes.MapHttpRoute(
                name: "PackageValidation",
                routeTemplate: "api/ProductionOrderPackages/Validation",
                defaults: new
                {
                    controller = "ProductionOrderPackages",
                    action = "Validation"
                }
               );
            // Paging values come from path segments here, not the query string:
            // api/ItemForPO/GetItemsList/7/0/20 gives orderEntry 7, page 0 and pageSize 20.
            config.Routes.MapHttpRoute(
                name: "ItemForPO",
                routeTemplate: "api/ItemForPO/GetItemsList/{orderEntry}/{page}/{pageSize}",
                defaults: new
                {
                    controller = "ItemForPO",
                    action = "GetItemsList"
                });
            // All five segments after Post are required, so page, pageSize, filters, options and
            // ordering must each appear in the path.
            config.Routes.MapHttpRoute(
                name: "ItemForPOPost",
                routeTemplate: "api/ItemForPO/Post/{page}/{pageSize}/{filters}/{options}/{ordering}",
                defaults: new
                {
                    controller = "ItemForPO",
                    action = "Post"
                });
            config.Routes.MapHttpRoute(
                name: "BillOfMaterials",
                routeTemplate: "api/BillOfMaterials/{itemCode}",
                defaults: new
                {
                    controller = "BillOfMaterials"
                });
            // With no defaults every part is required, and arg must be all digits. For example,
            // api/Orders/Get/42 binds arg to 42, while api/Orders/Get/A1 fails the constraint and
            // falls through to DefaultActionApi with id A1.
            config.Routes.MapHttpRoute(
                name: "Methods",
                routeTemplate: "api/{controller}/{action}/{arg}",
                defaults: null,
                constraints: new { arg = @"^\d+$" }
                );
            // This is placed before DefaultActionApi, so api/warehouses/W01/locations comes here
            // instead of being read as action W01 with id locations.
            config.Routes.MapHttpRoute(
                name: "WarehouseLocationModelCRUD",
                routeTemplate: "api/warehouses/{code}/locations",
                defaults: new
                {
                    controller = "Warehouses",
                    action = "WarehouseLocationModelCRUD"
                }
               );
            // This is the general controller/action route, and id may be left out, as in
            // api/Customers/List.
            config.Routes.MapHttpRoute(
                name: "DefaultActionApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
                );
            // It shares its template with WarehouseLocationModelCRUD, which is registered earlier
            // and so takes matching requests first.
            config.Routes.MapHttpRoute(
                name: "LocationsCode",
                routeTemplate: "api/warehouses/{code}/locations",
                defaults: new
                {
                    controller = "Warehouses",
                    action = "GetLocationList"
                }
               );
            // The route name equals the Name in the Route attribute on the plain bin-list action
            // and the name both bin-list actions pass to the pagination header.
            config.Routes.MapHttpRoute(
                name: "BinLocationListForWarehouseSC",
                routeTemplate: "api/warehouses/GetBinLocationListForWarehouseSC",
                defaults: new
                {
                    controller = "Warehouses",
                    action = "GetBinLocationListForWarehouseSC"
                });
            // This mirrors the Route attribute on the WithNone action, with the same template and
            // name.
            config.Routes.MapHttpRoute(
                name: "BinLocationListForWarehouseSCWithNone",
                routeTemplate: "api/warehouses/GetBinLocationListForWarehouseSCWithNone",
                defaults: new
                {
                    controller = "Warehouses",
                    action = "GetBinLocationListForWarehouseSCWithNone"
                });
        }
    }
}
