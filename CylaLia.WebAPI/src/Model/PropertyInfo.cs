/*
 * One named value with its declared type; Value is dynamic.
 */
using System;
namespace CylaLia.WebAPI.Model
{
   
    public class PropertyInfo
    {
        public string Name { get; set; }
        public Type DataType { get; set; }
        public dynamic Value { get; set; }
    }
}
