namespace CylaLia.WebAPI.Model
{
    /// A named, typed value of a container line (read with GetPropertyValue, set with SetValue).
    public class ContainerProperty<T>
    {
        public ContainerProperty(string name) { Name = name; }

        public string Name { get; }
    }
}
