namespace CylaLia.ProcessForce.API.Core
{
    /// A document of the manufacturing add-on (a user-defined object with a DocEntry key).
    public interface IUDOBean
    {
        int DocEntry { get; }
        IUDFItems UDFItems { get; }
        bool GetByKey(object docEntry);
        int Update();
    }
}
