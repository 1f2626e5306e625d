namespace CylaLia.ProcessForce.API.Core
{
    /// The manufacturing add-on's actions the WMS asks its company for (IProcessForceCompany.CreatePFAction).
    public enum ActionType
    {
        CreatePickReceiptForProductionReceipt,
        CreatePickOrderForProductionIssue,
        CreateGoodsIssueBasedOnProductionIssue
    }
}
