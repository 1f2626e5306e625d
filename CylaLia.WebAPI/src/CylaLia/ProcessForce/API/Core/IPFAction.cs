namespace CylaLia.ProcessForce.API.Core
{
    /// An action of the manufacturing add-on that adds a new document; newDocEntry its DocEntry.
    public interface IPFAction
    {
        bool DoAction(out object newDocEntry);
    }
}
