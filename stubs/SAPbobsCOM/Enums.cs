// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: its enumerations (DI API values).
namespace SAPbobsCOM
{
    /// <summary>
    /// Only these object types are defined in this stub; the DI API's BoObjectTypes has many more
    /// members.
    /// </summary>
    public enum BoObjectTypes
    {
        oBusinessPartners = 2, oItems = 4, oUsers = 12, oInvoices = 13, oCreditNotes = 14, oDeliveryNotes = 15, oReturns = 16,
        oOrders = 17, oPurchaseInvoices = 18, oPurchaseCreditNotes = 19, oPurchaseDeliveryNotes = 20, oPurchaseReturns = 21,
        oPurchaseOrders = 22, oQuotations = 23, oInventoryGenEntry = 59, oInventoryGenExit = 60, oWarehouses = 64,
        oStockTransfer = 67, oDrafts = 112, oPickLists = 156, oProductionOrders = 202, oAttachments2 = 221,
        BoRecordset = 300, BoBridge = 305, oStockTransferDraft = 1179, oReturnRequest = 234000031,
        oGoodsReturnRequest = 234000032, oInventoryTransferRequest = 1250000001
    }

    public enum BoWfTransOpt { wf_RollBack = 0, wf_Commit = 1 }

    public enum BoDataServerTypes
    {
        dst_MSSQL = 1, dst_DB_2 = 2, dst_SYBASE = 3, dst_MSSQL2005 = 4, dst_MAXDB = 5, dst_MSSQL2008 = 6, dst_MSSQL2012 = 7,
        dst_MSSQL2014 = 8, dst_HANADB = 9, dst_MSSQL2016 = 10, dst_MSSQL2017 = 11, dst_MSSQL2019 = 15
    }

    public enum AuthenticateUserResultsEnum
    {
        aturNotConnectedToCompany = -8033, aturUsernamePasswordMatch = 0, aturLogOnUserNotAdmin = -8031, aturBadUserOrPassword = -8023,
        aturUserHasBeenLocked = -8024, aturPasswordExpired = -8025, aturDBErrors = -8032, aturWrongDomainName = -8034
    }

    public enum BoYesNoEnum { tNO = 0, tYES = 1 }
    public enum MultipleCounterRoleEnum { mcrRole1 = 1, mcrRole2 = 2, mcrRole3 = 3 }

    public enum BoFieldTypes { db_Alpha = 0, db_Memo = 1, db_Numeric = 2, db_Date = 3, db_Float = 4 }

    public enum BoStatus { bost_Open = 0, bost_Close = 1, bost_Paid = 2, bost_Delivered = 3 }

    public enum BoManageMethod { bomm_OnEveryTransaction = 0, bomm_OnReleaseOnly = 1 }

    public enum BoItemSerialType { bost_AvailableItems = 0, bost_Autmatic = 1 }

    public enum BoItemTreeTypes { iNotATree = 0, iAssemblyTree = 1, iSalesTree = 2, iParentItemTree = 2, iProductionTree = 3, iTemplateTree = 4, iIngredient = 5 }

    public enum BoDocSpecialLineType { dslt_Text = 0, dslt_Subtotal = 1 }

    public enum BoDocumentTypes { dDocument_Items = 0, dDocument_Service = 1 }

    public enum BinActionTypeEnum { batToWarehouse = 1, batFromWarehouse = 2 }

    /// <summary>
    /// Only some of the DI API's interface languages are listed here; the real BoSuppLangs has
    /// more, such as Japanese.
    /// </summary>
    public enum BoSuppLangs
    {
        ln_Null = 0, ln_Hebrew = 1, ln_Spanish_Ar = 2, ln_English = 3, ln_Polish = 5, ln_English_Sg = 6, ln_Spanish_Pa = 7,
        ln_English_Gb = 8, ln_German = 9, ln_Serbian = 10, ln_Danish = 11, ln_Norwegian = 12, ln_Italian = 13, ln_Hungarian = 14,
        ln_Chinese = 15, ln_Dutch = 16, ln_Finnish = 17, ln_Greek = 18, ln_Portuguese = 19, ln_Swedish = 20, ln_French = 22,
        ln_Spanish = 23, ln_Russian = 24, ln_Spanish_La = 25, ln_Czech_Cz = 26, ln_Slovak_Sk = 27
    }

    /// <summary>
    /// Only three services exist in this stub; the DI API's ServiceTypes offers many more.
    /// </summary>
    public enum ServiceTypes { InventoryCountingsService, SerialNumberDetailsService, BatchNumberDetailsService }

    public enum InventoryCountingsServiceDataInterfaces { icsInventoryCounting, icsInventoryCountingParams }

    public enum GeneralServiceDataInterfaces { gsGeneralData, gsGeneralDataParams }
}
