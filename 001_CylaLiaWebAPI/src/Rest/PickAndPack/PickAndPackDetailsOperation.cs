namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// What is read of a pack.
    public enum PickAndPackDetailsOperation
    {
        loadByPack, loadPackRelationInfo
    }
}
