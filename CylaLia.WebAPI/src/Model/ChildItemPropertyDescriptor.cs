/*
 * Exposes one named ChildItem value as a writable, string-typed component property, so binding
 * code can read, write and reset it by name through the ChildItem indexer.
 */
using System;
using System.ComponentModel;
namespace CylaLia.WebAPI.Model
{
    public class ChildItemPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// Passes no attributes; the name doubles as the lookup key.
        /// </summary>
        public ChildItemPropertyDescriptor(string name) : base(name, null)
        {

        }
        public override object GetValue(object component)
        {
            return ((ChildItem)component)[this.Name];
        }

        /// <summary>
        /// Casts value to string, so a non-string value throws.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            ((ChildItem)component)[this.Name] = (string)value;
        }

        /// <summary>
        /// Stores null, which Properties reads back as an empty string.
        /// </summary>
        public override void ResetValue(object component)
        {
            ((ChildItem)component)[this.Name] = null;
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override bool ShouldSerializeValue(object component)
        {
            return ((ChildItem)component)[this.Name] != null;
        }

        public override Type PropertyType { get { return typeof(string); } }


        public override bool IsReadOnly { get { return false; } }

        public override Type ComponentType { get { return typeof(ChildItem); } }

    }
}
