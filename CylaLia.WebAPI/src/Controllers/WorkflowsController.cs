/*
 * Builds the screen definition for one warehouse flow and returns it as JSON. The client sends a
 * flow id and, optionally, a sub-menu name. From these, Get picks a flow XML file and a form XML
 * file and collects default header values in a dictionary. Before any choice is made, requests are
 * turned away on the database version, the printer settings or initialization errors. After the
 * branches, Get runs the warehouse check, reads the form, writes the defaults into it, loads the
 * flow unless the container branch built it, and binds the two. It then applies series, packing,
 * signature, cache and translation steps in that order. SetDefaultWhsOrBinCode writes warehouse
 * defaults into the same dictionary for the goods receipt branches.
 */
#region using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Workflows;
using CylaLia.Base.UDF;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using PropertyInfo = CylaLia.WebAPI.Model.BO.PropertyInfo;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using CylaLia.WMS.API.AppEngine;
using CylaLia.WMS.API.BOCache;

using Newtonsoft.Json;

#endregion

namespace CylaLia.WebAPI.Controllers
{
  /// <summary>
  /// The work of this controller lies in the parameterized Get. That method uses Connection,
  /// Request, Translator, CustomConfiguration and Session, which this class uses without declaring
  /// them.
  /// </summary>
  [TimeActionFilter]
  public class WorkflowsController : BaseController
  {
    /// <summary>
    /// The serializers are static because building one is costly and XmlSerializer.Deserialize can
    /// be shared between threads.
    /// </summary>
    private static XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));
    /// <summary>
    /// Get reads the BO*.xml form files through this serializer and the flow files through
    /// serWorkflow. Each call opens its own XmlReader, so only the serializer objects are shared
    /// between requests.
    /// </summary>
    private static XmlSerializer serBusinessobject = new XmlSerializer(typeof(BusinessObject));

    /// <summary>
    /// Returns one empty flow.
    /// </summary>
    public IEnumerable<Model.UI.Workflows.Workflow> Get()
    {
      // The flow is created with its default constructor and has nothing bound to it. Callers get
      // a one-element sequence, not an empty one.
      Model.UI.Workflows.Workflow workflow = new Model.UI.Workflows.Workflow();
      return new Model.UI.Workflows.Workflow[] { workflow };
    }

    /// <summary>
    /// Builds one flow for the client. The id chooses the screen. When subMenuName is given it
    /// names the group that id belongs to, and an id equal to subMenuName returns that group's menu
    /// screen. printerName feeds the printer check and the pick receipt defaults, whsCode feeds the
    /// warehouse defaults, and containerName feeds the container flow.
    /// </summary>
    [HttpGet]
    public HttpResponseMessage Get(string id, string itemCode = "", double quantity = 0, string cardCode = "", string whsCode = "", string printerName = "", string containerName = "", string subMenuName = "")
    {
      // Starts as 200 OK. The early exits in this method change the status to 500 on this same
      // object, while the later error exits build a new response through ResponseTools.
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
      // Keys are header property names of the form, and the values become those properties'
      // DefaultValue once the form is read. A later write to a key replaces an earlier one.
      // Several branches rely on this, for example for HideOpenSUList, ShowDraftButton and
      // EnableReceiptOnDataLvl.
      Dictionary<string, object> defaultBValues = new Dictionary<string, object>();
      // Held in a local and passed to most helpers. Some calls use Request.GetWMSConnection(true)
      // or the Connection property instead.
      CylaLia.Connection.WMSConnection connection = Connection;

      // The query pairs are read once here and passed only to the warehouse check. That check can
      // therefore see query parameters beyond the named arguments of this method.
      IEnumerable<KeyValuePair<string, string>> queryNameValuePairs = Request.GetQueryNameValuePairs();

      // Stays null unless the container branch builds the flow from a template. A null value later
      // makes Get read the flow from workflowPath.
      Workflow workflow = null;

      string resFolder = FileTools.GetApplicationDirectory();
      // The branches fill in both paths. Neither file is opened until every branch and the
      // warehouse check have run.
      string workflowPath = "";
      string busObjectPath = "";

      bool changeWhsQuery = false;
      // setSerie, lowerLevelWhsQuery and showItemsWarehouse are collected by the branches and
      // acted on after the id branches. setSerie applies the series settings once the flow is
      // bound. showItemsWarehouse runs the warehouse check. lowerLevelWhsQuery lets that check
      // pass and swaps the pick order buttons.
      bool setSerie = false;
      bool lowerLevelWhsQuery = false;
      bool showItemsWarehouse = false;
      bool setUDF = false;

      // The database version is checked first. No setting or file is read if it does not match.
      if (!Request.GetWMSConnection(true).IfCurrentDbWMSVer())
      {
        response.StatusCode = HttpStatusCode.InternalServerError;

        response.Content = new StringContent(Translator.Translate("WMS database is not installed. Please make sure all prerequisities are met."));
        return response;
      }

      #region PrinterForAllUsers

      // A printer is required only when label checking is on, the printer does not come from user
      // settings, and the choice is mandatory. An empty name or "0" counts as no printer.
      if (CustomConfiguration.ReadBoolValue("CommonCheckWebAdressCTLabel"))
      {
        if (!(CustomConfiguration.ReadBoolValue("CommonPrinterNameForUserSettingsInSAP")))
        {
          if (CustomConfiguration.ReadBoolValue("CommonRequiredChoiceOfThePrinter"))
          {
            // printerName defaults to an empty string. A client that leaves it out is therefore
            // rejected here whenever all three settings hold.
            if (string.IsNullOrEmpty(printerName) || printerName.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
              response.StatusCode = HttpStatusCode.InternalServerError;
              response.Content = new StringContent(Translator.Translate("Printer is required. Please select printer in options"));
              return response;
            }
          }
        }
      }
      #endregion PrinterForAllUsers

      // Initialization errors are returned before any flow is chosen.
      if (!string.IsNullOrEmpty(CylaLia.Connection.Validation.Manager.InitErrorMessage))
        return Tools.ResponseTools.GetErrorResponse(Translator.Translate(CylaLia.Connection.Validation.Manager.InitErrorMessage));
      // Checked after the validation manager's message. This message is returned untranslated,
      // unlike the one above.
      if (!string.IsNullOrEmpty(Connection.InitErrorMessage))
        return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Connection.InitErrorMessage);

      // The id is lower-cased once here, and every later comparison against it ignores case, so
      // both mixed-case and lower-case ids from the client select the same branch.
      id = id.ToLower(CultureInfo.InvariantCulture);

      #region WorkflowsFiles
      // With a sub-menu name, the outer choice is made on subMenuName and the inner one on id.
      // Without one, id alone chooses among the stand-alone flows in the else branch further down.
      if(!string.IsNullOrEmpty(subMenuName))
      {
        // In this group, an id equal to the sub-menu name returns the menu screen. Every other id,
        // listed or not, falls into the goods receipt PO flow with the defaults below.
        if(subMenuName.Equals("GoodsReceiptPOSubMenu",StringComparison.InvariantCultureIgnoreCase))
        {
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/GoodsReceiptPOSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");            
          }
          else 
          {
            // True when the setting selects only existing items. Add-item is then disabled for the
            // base-document flows.
            bool v= ( CylaLia.Tools.Documents.Enums.PopUpActionOptionsEnum.SelectAExistedItemsOrShowPopUpToASelectNewItem 
              == CustomConfiguration.ReadEnumValue<CylaLia.Tools.Documents.Enums.PopUpActionOptionsEnum>("GRPOShowPopUpAddingNewItemWhenUseBaseDocument"));

            // b is read for every goods receipt PO id but is used only by ids other than
            // DraftGRPO.
            bool b= CustomConfiguration.ReadBoolValue("GRPOShowTaxDate");
            // Drafts show no tax date. All other GRPO flows show the tax date, set to the current
            // time.
            if (id.Equals("DraftGRPO", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowDrafts"] = true;
            }
            else {
              defaultBValues["ShowTaxDate"] = b;
              defaultBValues["TaxDate"] = DateTime.Now;
            }
            // Example: with the popup setting at SelectAExistedItemsOrShowPopUpToASelectNewItem, v
            // is true. PurchaseOrderGRPO then gets ShowTaxDate from the setting, TaxDate set to
            // the current time, ShowPurchseOrder true and EnableAddItem false.
            if (id.Equals("PurchaseOrderGRPO", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowPurchseOrder"] = true;
              defaultBValues["EnableAddItem"] = !v;
            }
            // Same rule as the purchase order id, but the reserve invoice list is shown instead.
            if (id.Equals("APReserveInvoiceGRPO", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowAPReserveInvoice"] = true;
              defaultBValues["EnableAddItem"] = !v;
            }

            if (id.Equals("NewGRPO", StringComparison.InvariantCultureIgnoreCase))
            {
              // Its result is overwritten by the reset to false further down, so GRPO never runs
              // the warehouse check.
              showItemsWarehouse = !CustomConfiguration.ReadBoolValue("GRPOEnableAddingItemDifferentWarehouse");
              setUDF = true;
              defaultBValues["ShowSupplier"] = true;
              defaultBValues["ShowWarehouses"] = false;
              // Copies the hide setting for storage units into the form as read.
              defaultBValues["HideSU"] = CustomConfiguration.ReadBoolValue("GRPOHideSU");
            }

            // Draft saving adds a draft button, and the plain save button stays visible only when
            // the setting allows saving without a draft.
            if (CustomConfiguration.ReadBoolValue("TmpGoodsReceiptPO"))
            {

              defaultBValues["ShowBtnSaveDraft"] = true;
              defaultBValues["ShowBtnSave"] = CustomConfiguration.ReadBoolValue("AllowNoGoodsReceiptDraft");
              


            }


            // Marks the flow for SetSeriesDocumentSetting, which runs after the form is bound.
            setSerie = true;

            // The transaction type is stored as its integer value, so the form's header property
            // receives an int and not the enum.
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttGoodsReceipt;
            defaultBValues["SemaphorEnabled"] = CustomConfiguration.ReadBoolValue("ManagerSemaphorEnable");


            // The user's default series is looked up by document object type. The type is passed
            // as the enum's integer value turned into a string.
            defaultBValues["Series"] =
              DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otGoodsReceiptPO).ToString());

            // Whether the UDF button shows comes from the UDF configuration for this transaction
            // type, not from a setting key.
            defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttGoodsReceipt);

            defaultBValues["ShowProjects"] = CustomConfiguration.ReadBoolValue("ShowGRPOProjectSelection");
            defaultBValues["ShowBtnAttachment"] = CustomConfiguration.ReadBoolValue("GRPOEnableAddAttachment");
            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");


            // AreaInfo keeps this placeholder even when SetDefaultWhsOrBinCode finds a warehouse,
            // because that helper writes only WhsCode, ShowWarehouses and DefaultBinCode.
            defaultBValues["AreaInfo"] = this.Translator.Translate("Warehouse not selected");
            // GRPO takes its warehouse from SetDefaultWhsOrBinCode instead of the client warehouse
            // check.
            showItemsWarehouse = false;
            // Runs after NewGRPO has already set ShowWarehouses to false. The helper can write
            // false again but never true, so it can only hide the selector.
            this.SetDefaultWhsOrBinCode(connection, defaultBValues, whsCode);


            // Every goods receipt PO id shares these two files. The ids differ only in the
            // defaults set above.
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "GoodsReceiptPO.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOGoodsReceiptPO.xml");
          }
        }else if (subMenuName.Equals("ReturnSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // This group serves only menu screens: its own and the delivery and PO return menus, all
          // with the shared sub-menu form.
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/Return/ReturnSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else if (id.Equals("ReturnDeliverySubMenu", StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/Return/ReturnDeliverySubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else if (id.Equals("ReturnPOSubMenu", StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/Return/ReturnPOSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
        }
        else if (subMenuName.Equals("ReturnDeliverySubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // These defaults are set before the id is examined, so every return-from-delivery screen
          // gets them.
          setSerie = true;
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttReturnDelivery;
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otReturnDelivery).ToString());
          defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttReturn);
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
          defaultBValues["ShowBtnAttachment"] = CustomConfiguration.ReadBoolValue("ReturnPOEnableAddAttachment");

          // Each return id sets its own flow file. An id not listed here leaves workflowPath
          // empty.
          if (id.Equals("NewReturnFromDelivery", StringComparison.InvariantCultureIgnoreCase))
          {
            // The warehouse selector is the inverse of the setting. For example, when adding items
            // from another warehouse is enabled, ShowWarehouses is false.
            defaultBValues["ShowWarehouses"] = !CustomConfiguration.ReadBoolValue("ReturnEnableAddingItemDifferentWarehouse");
            defaultBValues["ShowCustomer"] = true;

            // A setting swaps the plain Return.xml for the customer-warehouse variant. The form
            // file is the same either way.
            if (CustomConfiguration.ReadBoolValue("ReturnNewReturnCustomerWarehouse"))
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Return/ReturnCustomerWarehouse.xml");
            else
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Return.xml");
            
          }

          else if (id.Equals("ReturnFromDelivery", StringComparison.InvariantCultureIgnoreCase))
          {
            // The base-document ids share Return.xml. They differ in which list they show and in
            // which setting limits items to the base document.
            defaultBValues["ShowListBaseDoc"] = true;
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnItemOnlyFromBaseDocument");
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Return.xml");
          }
          else if (id.Equals("ReturnDeliveryFromRequest", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowListBaseDocRequest"] = true;
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnItemOnlyFromBaseDocument");
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Return.xml");
          }
          else if (id.Equals("DraftReturn", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowDrafts"] = true;
            // Drafts use their own setting key to decide whether items are limited to the base
            // document.
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnItemOnlyFromBaseDocumentOnDrafts");
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Return.xml");
          }
          
          // The draft buttons are decided after the id checks, so they apply to every id that
          // reaches this group.
          if (CustomConfiguration.ReadBoolValue("ReturnEnableSaveToDraft"))
          {
            defaultBValues["ShowBtnSaveDraft"] = true;
            defaultBValues["ShowBtnSave"] = CustomConfiguration.ReadBoolValue("ReturnEnableSaveDocWhenDraft"); 
          }
          // The form file is set for every id in the group, which is not so for workflowPath.
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOReturn.xml");
        }else if (subMenuName.Equals("ReturnPOSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // The return-to-supplier group follows the same pattern as returns from delivery. The
          // common defaults come first and the id-specific ones after.
          setSerie = true;
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttReturnPO;
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otReturnPO).ToString());
          defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttReturnPO);
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
          defaultBValues["ShowBtnAttachment"] = CustomConfiguration.ReadBoolValue("ReturnPOEnableAddAttachment");
          defaultBValues["HideOpenSUList"] = true;
          // HideOpenSUList is true by default. Base-document flows turn it back to false.
          if (id.Equals("NewReturnFromPO", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowWarehouses"] = !CustomConfiguration.ReadBoolValue("ReturnPOEnableAddingItemDifferentWarehouse");
            defaultBValues["ShowCustomer"] = true;
            // When the setting is on, the supplier-warehouse variant replaces ReturnPO.xml. The
            // form stays BOReturn.xml.
            if (CustomConfiguration.ReadBoolValue("ReturnPONewReturnSupplierWarehouse"))
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO/ReturnPOSupplierWarehouse.xml");
            else
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO.xml");
          }
          else if (id.Equals("ReturnFromPO", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowListBaseDoc"] = true;
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnPOItemOnlyFromBaseDocument");
            // Clearing HideOpenSUList here overrides the true written before the id checks, so
            // these two writes must stay in this order.
            defaultBValues["HideOpenSUList"] = false;
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO.xml");
          }
          else if (id.Equals("ReturnFromRequest", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowListBaseDocRequest"] = true;
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnPOItemOnlyFromBaseDocument");
            defaultBValues["HideOpenSUList"] = false;
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO.xml");
          }
          else if (id.Equals("DraftReturnPO", StringComparison.InvariantCultureIgnoreCase))
          {
            // Draft returns keep HideOpenSUList true and read their own key for the base-document
            // limit.
            defaultBValues["ShowDrafts"] = true;
            defaultBValues["ReturnItemOnlyFromBaseDocument"] = CustomConfiguration.ReadBoolValue("ReturnPOItemOnlyFromBaseDocumentOnDrafts");
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO.xml");
          }
          // Same draft button rule as for returns from delivery, with its own pair of setting
          // keys.
          if (CustomConfiguration.ReadBoolValue("ReturnPOEnableSaveToDraft"))
          {
            defaultBValues["ShowBtnSaveDraft"] = true;
            defaultBValues["ShowBtnSave"] = CustomConfiguration.ReadBoolValue("ReturnPOEnableSaveDocWhenDraft");
          }
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOReturn.xml");
        }else if (subMenuName.Equals("InventoryTransferSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // The menu screen gets HideSU from the same setting that the transfer screens use.
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/InventoryTransferSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
            defaultBValues["HideSU"] = CustomConfiguration.ReadBoolValue("StockTransferHideSU");
          }
          else {
            // Every transfer id runs the warehouse check later. Whether it passes depends on the
            // client warehouse settings, because lowerLevelWhsQuery stays false here.
            showItemsWarehouse = true;
            setUDF= true;

            // NewInventoryTransfer, like any id not listed here, gets no id-specific defaults and
            // uses only the common ones set below.
            if (id.Equals("NewInventoryTransfer", StringComparison.InvariantCultureIgnoreCase))
            {
            }
            else if (id.Equals("FromTransferRequest", StringComparison.InvariantCultureIgnoreCase))
            {
              // Transfers from a request, a draft or a pick list hide the warehouse selector. They
              // differ in which source list is shown.
              defaultBValues["ShowRequest"] = true;
              defaultBValues["ShowWarehouses"] = false;
            }
            else if (id.Equals("FromTransferRequestDraft", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowWarehouses"] = false;
              defaultBValues["ShowDrafts"] = true;
            }
            else if (id.Equals("InventoryTransferFromPickList", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowWarehouses"] = false;
              defaultBValues["ShowPickLists"] = true;
            }

            // Printing buttons are shown from the common printing setting, whichever the transfer
            // id.
            defaultBValues["ShowPrintButtonBatch"] = CustomConfiguration.ReadBoolValue("CommonShowPrintngButtons");

            setSerie = true;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttInventoryTransfer;
            defaultBValues["SemaphorEnabled"] = CustomConfiguration.ReadBoolValue("ManagerSemaphorEnable");
            // The series lookup uses the transfer object type, turned into a string in the same
            // way as the other branches.
            defaultBValues["Series"] =
              DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otInventoryTransfer).ToString());
            // HideSU is set for the transfer screens here, as it is for the menu screen above.
            defaultBValues["HideSU"] = CustomConfiguration.ReadBoolValue("StockTransferHideSU");
            // Transfers from a request use the reserve-invoice UDF configuration. All other
            // transfers use the stock configuration.
            if(id.Equals("FromTransferRequest",StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttReserveInvoice);
            else
              defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttStock);
            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
            // Project selection for transfers has its own setting key, separate from goods receipt
            // PO and delivery.
            defaultBValues["ShowProjects"] = CustomConfiguration.ReadBoolValue("StockTransferShowProjectSelection");
            

              // All transfer ids share one flow and form. They differ only in the defaults set
              // above.
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransfer.xml");
            // Transfer ids also get a fresh CacheId after the form is bound. See the cache step
            // near the end of Get.
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOInventoryTransfer.xml");
          }
        }else if (subMenuName.Equals("DeliverySubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // In this group the menu screen uses the shared sub-menu form. Every other id gets a
          // delivery flow.
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/DeliverySubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else {
            // Delivery.xml and BODelivery.xml are set first. PickListDelivery and NewDelivery may
            // replace the flow path further down, but the form file stays the same.
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Delivery.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BODelivery.xml");
            // The warehouse check runs unless scanning items from another warehouse is enabled.
            showItemsWarehouse = !CustomConfiguration.ReadBoolValue("DeliveryEnableScannigItemDifferentWarehouse");

            setUDF = true;
            // HideSU for deliveries has its own setting key.
            defaultBValues["HideSU"] = CustomConfiguration.ReadBoolValue("DeliveryHideSU");
            if (id.Equals("DraftDelivery", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowDrafts"] = true;
            }
            // Sales order deliveries may also have their scanner action changed after the flow is
            // loaded, depending on the multi-select setting.
            if (id.Equals("SalesOrderDelivery", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowSalesOrder"] = true;
            }

            // The pick list delivery picks its flow file from the workflow type setting. Unknown
            // values fall back to the default file.
            if (id.Equals("PickListDelivery", StringComparison.InvariantCultureIgnoreCase))
            {
              // ReadEnumValue returns the configured type, and the switch maps each listed value
              // to a flow file.
              DeliveryWorkflowType type = CustomConfiguration.ReadEnumValue<DeliveryWorkflowType>("DeliveryWorkflowType");

              switch (type)
              {
                case DeliveryWorkflowType.DefaultWorkflow:
                  workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "delivery.xml");
                  break;
                case DeliveryWorkflowType.CustomerDate:
                  workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Delivery/deliveryCustomerDate.xml");
                  break;
                case DeliveryWorkflowType.DateCustomer:
                  workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Delivery/deliverydatecustomer.xml");
                  break;
                default:
                  workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "delivery.xml");
                  break;
              }

              // The pick list is shown whichever flow file the switch picked.
              defaultBValues["ShowPickList"] = true;
            }

            if (id.Equals("ARReserveInvoiceDelivery", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultBValues["ShowARReserveInvoice"] = true;
            }

            // A new delivery may replace the flow with the customer-warehouse variant. Otherwise
            // it keeps Delivery.xml.
            if (id.Equals("NewDelivery", StringComparison.InvariantCultureIgnoreCase))
            {
              // ShowWarehouses is the inverse of the same scanning setting as showItemsWarehouse
              // above, so the selector and the warehouse check turn on and off together.
              defaultBValues["ShowWarehouses"] = !CustomConfiguration.ReadBoolValue("DeliveryEnableScannigItemDifferentWarehouse");
              defaultBValues["ShowCustomer"] = true;
              // With the setting off, workflowPath keeps the Delivery.xml set at the start of this
              // branch.
              if (CustomConfiguration.ReadBoolValue("DeliveryNewDeliveryCustomerWarehouse"))
                workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Delivery/DeliveryCustomerWarehouse.xml");
            }

            // Pick list deliveries never get the draft buttons.
            if (!(id.Equals("PickListDelivery", StringComparison.InvariantCultureIgnoreCase))  && CustomConfiguration.ReadBoolValue("TmpDelivery"))
            {
              // The plain save button stays visible only when the setting allows a delivery
              // without a draft.
              defaultBValues["ShowBtnSaveDraft"] = true;
              defaultBValues["ShowBtnSave"] = CustomConfiguration.ReadBoolValue("AllowNoDeliveryDraft");
            }

            // These common delivery defaults are written after the id checks, so no id above can
            // override them.
            setSerie = true;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttDelivery;
            defaultBValues["Series"] =
              DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otDelivery).ToString());
            // The UDF button for deliveries is read from the delivery UDF configuration.
            defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttDelivery);
            defaultBValues["ShowProjects"] = CustomConfiguration.ReadBoolValue("ShowDeliveryProjectSelection");
            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
            defaultBValues["ShowBtnAttachment"] = CustomConfiguration.ReadBoolValue("DeliveryEnableAddAttachment");
          }
        } else if (subMenuName.Equals("PFPickOrderSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // A new query object is made for each request, and it is used only to read the auto
          // issue option.
          PFPickOrderQueries pf_queries = new PFPickOrderQueries();
          // Read before the branch because the sub-menu screen and the order screens both depend
          // on it.
          bool optionAutoIssue = pf_queries.GetPFPickOrderAutoIssueOption(connection.Token);
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/PFPickOrderSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
            // On the menu screen CompleteProductionIssue is the inverse of the auto issue option.
            // For example, with auto issue on it is false.
            defaultBValues["CompleteProductionIssue"] = !optionAutoIssue;
          }
          else
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PFPickOrder.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPFPickOrder.xml");
            // Set to false first so the casts below always find a value. The id check may then
            // switch it on.
            defaultBValues["CompleteProductionIssue"] = false;

            // Each id switches on at most one flag here. Any other id keeps the common pick order
            // defaults.
            if (id.Equals("PickOrderCompleteProductionIssue", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["CompleteProductionIssue"] = true;
            if (id.Equals("PickOrderFromPickOrder", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowPickList"] = true;
            if (id.Equals("PickOrderFromManufactureOrder", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowMOR"] = true;
            // The goods issue setting is stored before the button rules below read it back through
            // a cast.
            defaultBValues["DoNotCreateGoodsIssue"] = CustomConfiguration.ReadBoolValue("PFPickOrderDoNotCreateGoodsIssue");

            defaultBValues["ShowSaveButton"] = true;
            // Both buttons start visible, and the checks below can only hide them.
            defaultBValues["ShowDraftButton"] = true;
            // The draft button is hidden when production issue completion is on or auto issue is
            // on. Either condition alone is enough.
            if ((bool)defaultBValues["CompleteProductionIssue"])
              defaultBValues["ShowDraftButton"] = false;
            if (optionAutoIssue)
              defaultBValues["ShowDraftButton"] = false;
            // When goods issue is not created and completion is off, the save button is hidden,
            // and lowerLevelWhsQuery later swaps the draft and save buttons for the pick-order
            // ids.
            if (((bool)defaultBValues["DoNotCreateGoodsIssue"]) && (!((bool)defaultBValues["CompleteProductionIssue"])))
            {
              // Example: DoNotCreateGoodsIssue is on and the id is PickOrderFromPickOrder, so
              // CompleteProductionIssue is false. ShowSaveButton becomes false and
              // lowerLevelWhsQuery true, and after loading, ReplaceDraftAndSaveButtons runs on the
              // flow. Pick orders never set showItemsWarehouse, so here the flag only affects that
              // swap.
              defaultBValues["ShowSaveButton"] = false;

              lowerLevelWhsQuery = true;
            }


            setSerie = true;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttPFPickOrder;
            defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttPFPikcOrder);
            // The series lookups here pass fixed object type strings rather than enum values.
            // JESeries is a second series looked up in the same way.
            defaultBValues["Series"] =
              Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "60");
            defaultBValues["JESeries"] =
             Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "30");

            // A setting can block the creation of new pick orders from the screen.
            defaultBValues["BlockCreatePickOrder"] = CustomConfiguration.ReadBoolValue("PFBlockCreationNewPickOrders");

            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");

            // The timer is on for any setting value except the exact string "0".
            defaultBValues["EnableTimer"] = !(CustomConfiguration.ReadValue("PFPickOrderPopUpTimerCheckPoint").Equals("0"));

          }
        }
        else if (subMenuName.Equals("PFPickReceiptSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/PFPickReceiptSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else
          {
            // Every pick receipt id shares these two files. Only the list flags set at the end of
            // this branch differ.
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PFPickReceipt.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPFPickReceipt.xml");

            setSerie = true;

            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttPFPickReceipt;
            // Same pattern as pick orders: a document series and a JESeries, each looked up from a
            // fixed type string.
            defaultBValues["Series"] =
              Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "59");
            defaultBValues["JESeries"] =
             Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "30");
            // A null or empty printerName becomes an empty string, so this key always holds a
            // string.
            defaultBValues["PrinterName"] = (string.IsNullOrEmpty(printerName) ? "" : printerName);
            defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttPFPickReceipt);
            // A setting can block the creation of new pick receipts from the screen.
            defaultBValues["BlockCreatePickReceipt"] = CustomConfiguration.ReadBoolValue("PFBlockCreationNewPickReceipts");


            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");

            var updatePickListTmp = CustomConfiguration.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked");
            // The setting value goes both to the form and to this local flag, which the data-level
            // receipt decision below uses.
            var updatePickList = updatePickListTmp;
            defaultBValues["UpdatePickListLastWorkflow"] = updatePickListTmp;

            // Same rule as the pick order timer: only "0" turns it off.
            defaultBValues["EnableTimer"] = !(CustomConfiguration.ReadValue("PFPickReceiptPopUpTimerCheckPoint").Equals("0"));
            // The storage unit options are skipped when this setting is on.
            defaultBValues["SkipSUOptions"] = CustomConfiguration.ReadBoolValue("PFPickReceiptSkipSUOptions");

            defaultBValues["EnableSelectEmployee"] = CustomConfiguration.ReadBoolValue("PFEnableReceiptEnableSelectEmployee");
            // Read after both flags are set, because the casts need both keys to be present
            // already.
            defaultBValues["ShowToolTip"] = ((bool)defaultBValues["EnableSelectEmployee"]) || ((bool)defaultBValues["ShowBaseDocInfo"]);

            defaultBValues["FilterText"] = "";

            // Receipt is skipped only when auto receipt is off and the setting asks for it.
            bool autoIssueEnabled = CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(Connection);
            // Example: auto receipt off and the setting on gives true. With auto receipt on, the
            // result is always false, whatever the setting.
            bool adddGoodsReceipt = !(autoIssueEnabled) && (CustomConfiguration.ReadBoolValue("PFPickReceiptDoNotCreateGoodsReceipt"));
            defaultBValues["DoNotCreateGoodsReceipt"] = adddGoodsReceipt;

            PFPickReceiptScanningReturnWorkflowEnum aferEnum =  CustomConfiguration.ReadEnumValue<PFPickReceiptScanningReturnWorkflowEnum>("PFPickReceipAfterScanningReturn");
            // Only the ToRemarks value of the enum sets this flag. Every other value leaves it
            // false.
            defaultBValues["ReturnToRemarksAfterReceipt"] = (aferEnum == PFPickReceiptScanningReturnWorkflowEnum.ToRemarks);
            defaultBValues["DoNotSaveAfterScan"] = CustomConfiguration.ReadBoolValue("PFPickReceiptDoNotSaveAfterScan");
            
            // Non-short-circuit OR: both operands are evaluated, and their result is the same as
            // with ||. The receipt-on-data-level setting is used unless auto receipt is on and the
            // pick list is updated each time.
            if (!(autoIssueEnabled) | (updatePickList))

              defaultBValues["EnableReceiptOnDataLvl"] = CustomConfiguration.ReadBoolValue("PFEnableReceiptFromProductionOnDataLvl");
            else if (!(updatePickList))
            {
              // Reached when auto receipt is on and updatePickList is false. Data-level receipt is
              // then forced on and the accept button is shown, whatever the setting says.
              defaultBValues["EnableReceiptOnDataLvl"] = true;
              defaultBValues["ShowButtonAccept"] = true;
            }
            // Skipping the goods receipt while not updating the pick list forces receipt on data
            // level and the accept button, overriding the setting read above.
            if ((adddGoodsReceipt) && (!(updatePickList)))
            {
              // Example: auto receipt off, the do-not-create setting on and updatePickList false.
              // The first if reads the setting into EnableReceiptOnDataLvl, then this block sets
              // it to true and shows the accept button.
              defaultBValues["EnableReceiptOnDataLvl"] = true;
              defaultBValues["ShowButtonAccept"] = true;
            }

            // These three ids each show one list. Any other id in this group gets none of them.
            if (id.Equals("PickReceiptFromPickReceipt", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowPickReceipt"] = true;
            
            if (id.Equals("PickReceiptFromAllPickReceipt", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowAllPickOrder"] = true;
            
            if (id.Equals("PickReceiptFromManufactureOrder", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowMOR"] = true;
          }
        }
        else if (subMenuName.Equals("TransferRequestSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/TransferRequestSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else
          {
            // Only NewTransferRequest and TransferRequestFromMor give a flow here, each with its
            // own flow and form file.
            if (id.Equals("NewTransferRequest", StringComparison.InvariantCultureIgnoreCase))
            {

              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransferRequest.xml");
              busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOInventoryTransferRequest.xml");
              setSerie = true;

              defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttTransferRequest;

              // The request series is looked up by a fixed object type string, the same one for
              // both request ids.
              defaultBValues["Series"] =
                Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "1250000001");

              // The new request uses the reserve-invoice UDF configuration, as transfers from a
              // request do above.
              defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttReserveInvoice);

            }
            else if (id.Equals("TransferRequestFromMor", StringComparison.InvariantCultureIgnoreCase))
            {
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "InventoryTransferRequestFromMOR.xml");
              busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOInventoryTransferRequestFromMOR.xml");
              setSerie = true;

              defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttTransferRequestFromMOR;

              defaultBValues["Series"] =
                Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), "1250000001");

              // The request from a manufacturing order has its own UDF configuration and also
              // shows the base document info.
              defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttInventoryTransferRequestFromMOR);
              defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
            }

          }
        }else if (subMenuName.Equals("GoodsReceiptSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/GoodsReceiptSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else
          {
            // NewGoodsReceipt reads the same setting twice: once for the warehouse check and once
            // for the selector.
            if (id.Equals("NewGoodsReceipt", StringComparison.InvariantCultureIgnoreCase))
            {
              showItemsWarehouse = !CustomConfiguration.ReadBoolValue("GoodsReceiptEnableAddingItemDifferentWarehouse");
              setUDF = true;
              defaultBValues["ShowWarehouses"] = !CustomConfiguration.ReadBoolValue("GoodsReceiptEnableAddingItemDifferentWarehouse");
            }
            else if (id.Equals("GoodsReceiptFromDraft", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["ShowDrafts"] = true;

            // Same draft button rule as the other groups, with goods receipt setting keys.
            if (CustomConfiguration.ReadBoolValue("GoodsReceiptEnableSaveToDraft"))
            {
              defaultBValues["ShowBtnSaveDraft"] = true;
              defaultBValues["ShowBtnSave"] = CustomConfiguration.ReadBoolValue("GoodsReceiptEnableSaveDocWhenDraftsOn");
            }


            setSerie = true;
            // Goods receipt uses its own transaction value, distinct from the goods receipt PO one
            // set above.
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttGoodsReceiptEx;
            defaultBValues["Series"] = DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otGoodsReceipt).ToString());
            defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttGoodsReceiptEx);
            defaultBValues["ShowProjects"] = CustomConfiguration.ReadBoolValue("GoodsReceiptShowProjectSelection");

            // Runs after the id checks, so a whsCode that resolves to a warehouse sets
            // ShowWarehouses false even for NewGoodsReceipt.
            SetDefaultWhsOrBinCode(connection, defaultBValues, whsCode);

            // Every goods receipt id shares these two files.
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "GoodsReceipt.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOGoodsReceipt.xml");
          }
        }
        else if (subMenuName.Equals("SUSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // This group serves only its menu screen.
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/SUSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
        } else if (subMenuName.Equals("SerializationInputDocSubMenu", StringComparison.InvariantCultureIgnoreCase))
        {
          // Serialization needs both the setting and a service layer connection. Either failure
          // returns an error before any file is chosen.
          if (!CustomConfiguration.ReadBoolValue("SerializationEnabled"))
            return Tools.ResponseTools.GetErrorResponse(Translator.Translate("Serialization is disabled"));

          if (!ServiceLayerConnection.IsServiceLayerConnected(Connection, Session))
            return Tools.ResponseTools.GetErrorResponse(Translator.Translate("Cannot connect to CylaLia AppEngine"));
          

          // The menu screen and the new-document screen set no defaults. The document screens
          // below set the transaction and the storage unit print options.
          if (subMenuName.Equals(id, StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/Serialization/SerializationInputDocSubMenu.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSubMenu.xml");
          }
          else if (id.Equals("NewSerializationInputDocSubMenu", StringComparison.InvariantCultureIgnoreCase))
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SubMenu/Serialization/SerializationInputDocSubMenuNewDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("ExistSerializationInputDoc", StringComparison.InvariantCultureIgnoreCase))
          {
            // An existing input document reuses the input document flow, with a document picker
            // shown.
            defaultBValues["ShowSelectDocument"] = true;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationInputDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputDocument/SerializationInputDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("SerializationVerificationDoc", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationVerificationDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputVerification/InputVerification.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("SerializationReceiptDoc", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationReceiptDocument;

            // The receipt document takes its series from the goods receipt PO object type.
            defaultBValues["Series"] =
              Base.Tools.DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otGoodsReceiptPO).ToString());

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/ReceiptDocument/ReceiptDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationReceiptDocument.xml");
          }
        }
        else if (subMenuName.Equals("SerializationInputDocSubMenuNewDocument", StringComparison.InvariantCultureIgnoreCase))
        {
          // Goods receipt PO and goods receipt input documents share the flow. Only the GR variant
          // sets a base document type.
          if (id.Equals("NewSerializationInputDocGRPO", StringComparison.InvariantCultureIgnoreCase)
            || id.Equals("NewSerializationInputDocGR", StringComparison.InvariantCultureIgnoreCase))
          {
            // Both ids get the same defaults. Only the GR id adds the base document type.
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationInputDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            if (id.Equals("NewSerializationInputDocGR", StringComparison.InvariantCultureIgnoreCase))
              defaultBValues["BaseDocumentType"] = (int)WMSObjectTypeEnum.otGoodsReceipt;

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputDocument/SerializationInputDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("NewSerializationInputDocFromPO", StringComparison.InvariantCultureIgnoreCase))
          {
            defaultBValues["ShowPurchseOrder"] = true;
            defaultBValues["BaseDocumentType"] = (int)WMSObjectTypeEnum.otPurchaseInvoice;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationInputDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputDocument/SerializationInputDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("NewSerializationInputDocReturn", StringComparison.InvariantCultureIgnoreCase))
          {
            // The return variant sets no base document type and no list, only the common
            // serialization keys.
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationInputDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputDocument/SerializationInputDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
          else if (id.Equals("NewSerializationInputDocFromDelivery", StringComparison.InvariantCultureIgnoreCase))
          {
            // A delivery base shows the delivery list and sets the delivery object type as the
            // base document type.
            defaultBValues["ShowDelivery"] = true;
            defaultBValues["BaseDocumentType"] = (int)WMSObjectTypeEnum.otDelivery;
            defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSerializationInputDocument;
            defaultBValues["ShowPrintButtonSSCC"] = CustomConfiguration.ReadBoolValue("SerializationShowPrintStorageUnitButton");
            defaultBValues["FillUpSSCCManualy"] = CustomConfiguration.ReadBoolValue("SerializationPossibilityFillUpSSCCCodeManually");

            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Serialization/InputDocument/SerializationInputDocument.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSerializationInputDocument.xml");
          }
        }


      }
        
      else
      {
        // Stand-alone flows. These ids match only when subMenuName is empty; the same id sent with
        // a sub-menu name is handled by the sub-menu branches.
        if (id.Equals("GoodsIssue", StringComparison.InvariantCultureIgnoreCase))
        {
          // Goods issue runs the warehouse check with lowerLevelWhsQuery false. It therefore fails
          // without a default warehouse unless the check's second result is true.
          showItemsWarehouse = true;
          setSerie = true;
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttGoodsIssue;
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otGoodsIssue).ToString());
          defaultBValues["ShowProjects"] = CustomConfiguration.ReadBoolValue("ShowGoodsIssueProjectSelection");
          defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttGoodsIssue);
          defaultBValues["HideSU"] = CustomConfiguration.ReadBoolValue("GoodsIssueHideSU");

          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "GoodsIssue.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOGoodsIssue.xml");
        }
        else if (id.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
        {
          // PickAndPack sets both flags, so the warehouse check runs but cannot fail.
          showItemsWarehouse = true;
          lowerLevelWhsQuery = true;
          // A first choice only: the switch below sets workflowPath again for every enum value.
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PickAndPack.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPickList.xml");

          // The pick and pack flow file depends on the workflow type setting. The customer/date
          // variants turn off the header UDF button.
          DeliveryWorkflowType type = CustomConfiguration.ReadEnumValue<DeliveryWorkflowType>("PickAndPackWorkflowType");
          // Read before the switch so that the two customer/date cases can turn it off afterwards.
          defaultBValues["ShowUDFHeader"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttPickList);
          switch (type)
          {
            case DeliveryWorkflowType.DefaultWorkflow:
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PickAndPack.xml");
              break;
            case DeliveryWorkflowType.CustomerDate:
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PickandPack/pickCustomerDate.xml");
              defaultBValues["ShowUDFHeader"] = false;
              break;
            case DeliveryWorkflowType.DateCustomer:
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "pickandpack/pickdatecustomer.xml");
              defaultBValues["ShowUDFHeader"] = false;
              break;
            default:
              workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "PickAndPack.xml");
              break;
          }

          // Pick and pack takes its series from the delivery object type. setSerie is not set
          // here, so SetSeriesDocumentSetting does not run for it.
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttPickAndPack;
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otDelivery).ToString());
          defaultBValues["SaveAllContent"] = true;
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
        }
        else if (id.Equals("SapProductionIssue", StringComparison.InvariantCultureIgnoreCase))
        {
          // No warehouse check here. Warehouse selection is controlled only by the ShowWarehouses
          // default below.
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SAPProductionIssue.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSAPProductionIssue.xml");
          setSerie = true;

          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSapProductionIssue;
          defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttSapProductionIssue);
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(true), ((int)WMSObjectTypeEnum.otGoodsIssue).ToString());

          // Temporary data storage for the production issue reads a setting key named for
          // production receipts.
          defaultBValues["EnableTmpDataStore"] = CustomConfiguration.ReadBoolValue("ProductionReceiptEnableTmpDataStore");
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
          defaultBValues["ShowWarehouses"] = !CustomConfiguration.ReadBoolValue("SAPProductionIssueSkipWarehouseSelection");

        }
        else if (id.Equals("SapProductionReceipt", StringComparison.InvariantCultureIgnoreCase))
        {
          // The production receipt runs the warehouse check without lowerLevelWhsQuery.
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SAPProductionReceipt.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSAPProductionReceipt.xml");
          showItemsWarehouse = true;
          setSerie = true;
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttSapProductionReceipt;
          defaultBValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttSapProdductionReceipt);
          // This lookup passes the Connection property rather than Request.GetWMSConnection(true).
          defaultBValues["Series"] =
            DocumentSeriesTool.DefaultSeriesForUer(Connection, ((int)WMSObjectTypeEnum.otGoodsReceipt).ToString());
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
        }
        else if (id.Equals("WarehouseInfo", StringComparison.InvariantCultureIgnoreCase))
        {
          // The info screens set no series and no transaction type. WarehouseInfo only passes two
          // feature flags to its form.
          defaultBValues["PopUpTimerEnabled"] = CustomConfiguration.ReadBoolValue("PFPopUpTimerEnabled");
          defaultBValues["SerializationEnabled"] = CustomConfiguration.ReadBoolValue("SerializationEnabled");
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "WarehouseInfo.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");
        }
        else if (id.Equals("SUInfo", StringComparison.InvariantCultureIgnoreCase))
        {
          // SUInfo sets no defaults, so the form keeps the values from its file.
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SUInfo.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUInfo.xml");
        }
        else if (id.Equals("SUQuickTransfer", StringComparison.InvariantCultureIgnoreCase))
        {
          // SUQuickTransfer sets setSerie without a Series default, so series handling rests on
          // SetSeriesDocumentSetting alone. Both warehouse flags are set, so the check cannot
          // fail.
          showItemsWarehouse = true;
          lowerLevelWhsQuery = true;
          setSerie = true;
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "suquicktransfer/suList.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOInventoryTransfer.xml");
        }
        else if (id.Equals("BatchesSerialsInfo", StringComparison.InvariantCultureIgnoreCase))
        {
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "BatchSerialInfo.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOBatchSerialInfo.xml");
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttBatchSerialInfo;
          // The UDF button shows when either the UDF configuration or the batch status setting
          // asks for it. With both false it is hidden.
          defaultBValues["ShowUDF"] = (UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttBatchSerialInfoWMS)
            || CustomConfiguration.ReadBoolValue("BatchesEnableChangeStatusBatchInBatchInfo"));
          
        }
        else if (id.Equals("StockCounting", StringComparison.InvariantCultureIgnoreCase) || id.Equals("StockCountingwms", StringComparison.InvariantCultureIgnoreCase))
        {
          // The WMS counting flow warns when the AppEngine job is disabled, but still loads.
          if (!CustomConfiguration.ReadBoolValue("StockCountingUseOldStockCounting"))
          {
            // Both ids share this branch. The setting chooses between the WMS flow files and the
            // old ones.
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "StockCountingWMS.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
            // The job check names a plugin and a job. Its result only chooses the warning text,
            // and the flow loads either way.
            bool connAppEngine = AEPluginManager.IsJobEnabled(connection.Token, "CylaLia.WMS.AppEngine.Plugin",
                                                                       "WMSUpdateSUAfterInventoryPosting");
            if (!connAppEngine)
              defaultBValues["WarningMsg"] =("WMS AppEngine plugin not enabled");

            else
              defaultBValues["WarningMsg"] = string.Empty;
            // The WMS counting form has separate UDF buttons for the header and for each document
            // row.
            defaultBValues["ShowUDFHeader"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttStockCounting);
            defaultBValues["ShowUDFLine"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.ttStockCountingDocRow);
            defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
          }else
          {
            workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "StockCounting.xml");
            busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
          }
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
        }
        else if (id.Equals("DispatchControl", StringComparison.InvariantCultureIgnoreCase))
        {
          // Each of the three settings turns on one kind of verification.
          bool allBP = CustomConfiguration.ReadBoolValue("DispatchControlVerificationAllBusinessPartners");
          bool cust = CustomConfiguration.ReadBoolValue("DispatchControlCustomerVerifyPartNumbers");
          bool pacageNumber = CustomConfiguration.ReadBoolValue("DispatchControlBPVerifyPackageNumber");

          // Dispatch control needs at least one of the three verification settings. With none of
          // them set, an error is returned.
          if (!allBP && !cust && !pacageNumber)
            return Tools.ResponseTools.GetErrorResponse("To enable Dispatch Control please check proper settings in Custom Configuration");


          // The dispatch flow gets VDA and package number fields after the form is bound. See the
          // packing region below.
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BODispatchControl.xml");
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "DispatchControl.xml");
          defaultBValues["TransactionWMS"] = (int)WMSTransactionTypeEnum.ttDispatchControl;
          defaultBValues["ShowBaseDocInfo"] = CustomConfiguration.ReadBoolValue("ManagerEnableBaseDocHeaderInfoSQL");
          
        }
        else if (id.Equals("SUDisassembly", StringComparison.InvariantCultureIgnoreCase))
        {
          workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "SUDisassembly.xml");
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUdisassembly.xml");
        }
        else if (id.Equals("container", StringComparison.InvariantCultureIgnoreCase))
        {
          // The container flow is built from the user's template and the requested container, so
          // no flow file path is set.
          string templateName = Base.Managers.WorkflowTemplateManager.Manager.GetTemplateNameForUser(Connection);
          // The flow returned here is what lets Get skip the file read further down. Only the form
          // still comes from a file.
          workflow = Base.Managers.WorkflowTemplateManager.Manager.GetContainer(connection, templateName, containerName);
          busObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOContainer.xml");
        }
        else
        {
          // An unknown id without a sub menu throws instead of returning an error response.
          throw new Exception(Translator.Translate("Workflow not found"));
        }
      }
      #endregion

      // The warehouse check runs only for flows that show items per warehouse. It fails when the
      // client settings give no default warehouse and the second flag is false, unless the flow
      // queries lower-level warehouses.
      if (showItemsWarehouse)
      {
        // Item1 is tested as the default warehouse code and Item2 as a flag that also lets the
        // check pass. The method receives defaultBValues before they are applied, so any keys it
        // adds reach the form.
        Tuple<string, bool> t = Tools.ControllerTools.CheckClientWhsSettings(Connection, id, defaultBValues, queryNameValuePairs);
        // A flow with lowerLevelWhsQuery set never fails here, even with no default warehouse.
        if (!(lowerLevelWhsQuery) && (!(t.Item2) && string.IsNullOrEmpty(t.Item1)))
        {
          // Example: GoodsIssue with an empty Item1 and a false Item2 returns this error. Any
          // non-empty Item1, or a true Item2, lets it through.
          return Tools.ResponseTools.GetErrorResponse(Translator.Translate("Default warehouse code must be set if using option for hiding warehouse selection"));
        }
      }

      // A missing or unreadable form file makes XmlReader.Create or Deserialize throw. No error
      // response is built for that case.
      BusinessObject bOneObject = null;
      using (XmlReader reader = XmlReader.Create(busObjectPath))
      {
        // Each request deserializes a new form object, so writing defaults into it never touches
        // another request's form.
        bOneObject = serBusinessobject.Deserialize(reader) as BusinessObject;
      }

      // Defaults are applied after the form is read from its file. A key with no matching header
      // property, compared without regard to case, is skipped, so one set of keys can serve forms
      // that lack some of the fields.
      if (defaultBValues.Count > 0)
      {
        // Keys are visited in dictionary order. Each key maps to at most one property, so the
        // order does not change the result.
        foreach (KeyValuePair<string, object> item in defaultBValues)
        {
          // Only the first matching header property per key is updated.
          PropertyInfo prop = bOneObject.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
          if (prop != null)
            prop.DefaultValue = item.Value;
        }
      }
      // For the container id the flow comes from the user's template rather than from a file, so
      // the file read here runs only when no flow was set earlier.
      if (workflow == null)
      {
        // Reached for every id except container. The flow file chosen by the branches is read
        // here.
        using (XmlReader reader = XmlReader.Create(workflowPath))
        {
          // A direct cast is used, so the root element must deserialize as a Workflow.
          workflow = (Workflow)serWorkflow.Deserialize(reader);
        }
      }

      // The flow is bound to the form only after the defaults are written, so the bound item sees
      // the filled-in values.
      BusinessItem businessItemObject = new BusinessItem(bOneObject);
      // The bound item wraps the form, and the later steps reach it through
      // workflow.DataBinding.Object.
      workflow.DataBinding.Object = businessItemObject;


      // Series settings are applied after binding because they act on the loaded flow. setSerie is
      // set only by branches that also pick a document type, or by SUQuickTransfer.
      if (setSerie)
      {
        // The setting decides whether the series is set on the flow's first screen. The call
        // receives the whole flow.
        WorkflowTools.Manager.SetSeriesDocumentSetting(connection, workflow, CustomConfiguration.ReadBoolValue("CommonSetDocumentSeriesOnFirstScreen"));
      }



      #region WMSPacking
      // VDA fields are set only when the first-item check is enabled, and only on the step named
      // FirstItemVDA.
      if (id.Equals("DispatchControl", StringComparison.InvariantCultureIgnoreCase))
      {
        if (CustomConfiguration.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU"))
          VDATool.SetVDAFields(CustomConfiguration, workflow.Steps.FirstOrDefault(prp => prp.Name.Equals("FirstItemVDA", StringComparison.InvariantCultureIgnoreCase)), workflow.DataBinding.Object, id);

        // Package number fields are set on every dispatch control request, whatever the first-item
        // setting.
        VDATool.SetPackageNumberFields(connection, CustomConfiguration, workflow);
      }
      // Multi-select by scanning changes the scanner action of the sales order flow.
      if (id.Equals("SalesOrderDelivery", StringComparison.InvariantCultureIgnoreCase) && CustomConfiguration.ReadBoolValue("ScanningGeneralMultiSelectOrderByScanning"))
      {
        // Only the sales order delivery id is changed, and only when the multi-select scanning
        // setting is on.
        WorkflowTools.Manager.ChangeSalesOrderScannerAction(workflow);
      }

      // Only the pick order branch sets lowerLevelWhsQuery for these two ids, and only when goods
      // issue is not created and completion is off.
      if (lowerLevelWhsQuery && (id.Equals("PickOrderFromPickOrder",StringComparison.InvariantCultureIgnoreCase)
        || id.Equals("PickOrderFromManufactureOrder",StringComparison.InvariantCultureIgnoreCase)))
      {
        WorkflowTools.Manager.ReplaceDraftAndSaveButtons(workflow);
      }
      #endregion WMSPacking

      #region WMSSignature
      // Runs for every flow and loads the signature settings onto the bound item.
      SignatureDocumentManager.Manager.LoadDocumentManagerSettings(connection, workflow.DataBinding.Object);
      #endregion WMSSignature

      #region CacheId
      {
        // Transfer flows get a fresh cache id on every request. The bound item is stored in the
        // cache service under that id, so each opened screen has its own cached entry.
        if (id.Equals("NewInventoryTransfer", StringComparison.InvariantCultureIgnoreCase)
          || id.Equals("FromTransferRequest", StringComparison.InvariantCultureIgnoreCase)
          || id.Equals("FromTransferRequestDraft", StringComparison.InvariantCultureIgnoreCase))
        {
          // A new Guid string is made on each request, so two screens opened for the same id never
          // share a cache entry.
          string guidstr = Guid.NewGuid().ToString();
          // The cache service is resolved from the OpenNETCF IoC container at call time, not kept
          // in a field.
          IBOCacheService bOCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
          ((BusinessItemBase)workflow.DataBinding.Object).Header["CacheId"] = guidstr;
          // CacheId is written to the header before UpdateBO, so the cached entry carries its own
          // id.
          bOCacheService.UpdateBO(workflow.DataBinding.Object);
        }
      }
      #endregion CacheID

      // Translation runs last, so texts added or changed by the steps above are translated as
      // well.
      WorkflowTranslator.TranslateWorkflow(workflow, this.Translator);

      // The flow is returned as JSON even though it is read from XML.
      response.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
      // The response keeps the 200 status set at the start. Only the content is replaced.
      return response;
    }
    /// <summary>
    /// Fills in the warehouse from a bin, barcode or warehouse code. If the code resolves to a
    /// warehouse, warehouse selection is hidden.
    /// </summary>
    private void SetDefaultWhsOrBinCode(CylaLia.Connection.WMSConnection conn, Dictionary<string, object> defaultBValues, string whsCode)
    {
      // whs stays empty unless the lookup runs, which happens only for a non-empty whsCode.
      string whs = "";
      // The assignment inside the condition runs only for a non-empty code. An empty resolved code
      // leaves defaults unchanged.
      if (!string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(whs = conn.WhsCodeFromBinOrBarOrWhsCode(whsCode)))
      {
        // The resolved warehouse replaces any WhsCode already in the dictionary.
        defaultBValues["WhsCode"] = whs;
        // Only false is ever written, so this helper can hide the warehouse selector but never
        // show it.
        defaultBValues["ShowWarehouses"] = false;
        // The bin code is kept only when the input itself is a bin, so a plain warehouse code
        // never becomes a default bin.
        if (conn.IsBin(whsCode))
          defaultBValues["DefaultBinCode"] = whsCode;
      }

    }
  }
}
