using System;
using System.ComponentModel;
using System.Reflection;

namespace CylaLia.ServiceManager.Core
{
    /// <summary>A Description read from the static resource property named resourceKey on resourceType.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizableDescriptionAttribute : DescriptionAttribute
    {
        private readonly string resourceKey;
        private readonly Type resourceType;

        public LocalizableDescriptionAttribute(string resourceKey, Type resourceType)
        {
            this.resourceKey = resourceKey;
            this.resourceType = resourceType;
        }

        public override string Description
        {
            get
            {
                // The property is looked up on every read, so the text follows the resource's
                // current value, for example after a culture change.
                var property = resourceType.GetProperty(resourceKey, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing property, or a value that is not a string, falls back to the key
                // itself.
                return property?.GetValue(null, null) as string ?? resourceKey;
            }
        }
    }
}
