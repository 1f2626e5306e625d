using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// The goods label printing flow: the strategies that print received goods' labels, by name ("" for the base one).
    public interface IPrintGoodsFlow
    {
        /// The strategy registered under name, else the base one; false (and null) when there is none.
        bool GetBaseOrDefaultFlowStrategy(string name, out IPrintGoodsStrategy strategy);

        /// Prints the line's labels with the base strategy.
        void PrintGoodsLabels(BusinessItemGroup success, string printerName);
    }
}
