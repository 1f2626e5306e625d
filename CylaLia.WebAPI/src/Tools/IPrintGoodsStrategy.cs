using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// A way of printing the labels of received goods (one received line) on a printer.
    public interface IPrintGoodsStrategy
    {
        void PrintGoodsLabels(BusinessItemGroup success, string printerName);
    }
}
