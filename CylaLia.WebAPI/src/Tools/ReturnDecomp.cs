/*
 * Groups three public BusinessItem fields in one object, and the constructor gives each a new
 * instance so none starts null.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
   public class ReturnDecomp
    {
        public BusinessItem susDecomposed;
        public BusinessItem susDetached;
        public BusinessItem su;
        public ReturnDecomp()
        {
            susDecomposed = new BusinessItem();
            susDetached = new BusinessItem();
            su = new BusinessItem();
        }

    }
}
