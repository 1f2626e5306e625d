// Stand-in for the serialization add-on's data contract (not to be had): its "object not found" error.
namespace SerializationPlugin.Models.Exceptions
{
    public class ObjectNotFoundException : System.Exception
    {
        public ObjectNotFoundException(string objectDescription) : base("Object not found: " + objectDescription) { }
    }
}
