/*
 * Holds a document's type code, header fields and child rows.
 */
using System.Collections.Generic;
namespace CylaLia.WebAPI.Model
{
    public class Document
    {
        public PropertyInfo[] Header;
        public int DocumentType { get; set; }
       
        public List<Child> Childs = new List<Child>();
    }
}
