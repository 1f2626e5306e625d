/*
 * A list of named values looked up by name, ignoring case with the invariant culture; the first
 * match wins when names repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CylaLia.WebAPI.Model
{
    public class Properties : List<PropertyInfo>
    {
        public string this[string key]
        {
            get
            {
                PropertyInfo prop = this.FirstOrDefault(p => p.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase));

                // A missing name or a null value reads as an empty string.
                return prop != null && prop.Value != null ? prop.Value.ToString() : "";
                
            }
            set
            {
                PropertyInfo prop = this.FirstOrDefault(p => p.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase));
                // Setting an unknown name does nothing, and no entry is added.
                if (prop != null) prop.Value = value;
            }
        }
        public new PropertyInfo this[int key]
        {
            get
            {
                return base[key];
            }
            set
            {
            }
        }
       
    }
}
