using CylaLia.WebAPI.Model.BusinessItem;
using Force.DeepCloner;

namespace CylaLia.WebAPI.Model
{
    /// The code of a container line, and the typed reads/writes of container values.
    public static class SubBusinessItemContainerProps
    {
        public static readonly ContainerProperty<string> Code = new ContainerProperty<string>("Code");

        public static T GetPropertyValue<T>(this SubBusinessItemContainer container, ContainerProperty<T> property) => container.GetValue<T>(property.Name);

        /// Sets the value and returns the container, so that calls chain.
        public static SubBusinessItemContainer SetValue<T>(this SubBusinessItemContainer container, ContainerProperty<T> property, T value)
        {
            container.SetValue(property.Name, value);
            return container;
        }

        /// A deep copy of the container with its sub lines.
        public static SubBusinessItemContainer CloneTree(this SubBusinessItemContainer container) => container.DeepClone();
    }
}
