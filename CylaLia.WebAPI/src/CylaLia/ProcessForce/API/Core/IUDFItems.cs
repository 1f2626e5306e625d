namespace CylaLia.ProcessForce.API.Core
{
    /// The user-defined fields of a manufacturing add-on object, by name ("U_...").
    public interface IUDFItems
    {
        bool Contains(string name);
        CylaLia.BaseLayer.DI.Field Item(string name);
    }
}
