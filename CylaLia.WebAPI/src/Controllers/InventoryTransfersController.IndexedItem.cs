namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController
    {
        /// An item paired with its position, as the line filters take it.
        private sealed class IndexedItem<TItem, TIndex>
        {
            public IndexedItem(TItem item, TIndex index)
            {
                Item = item;
                Index = index;
            }

            public TItem Item { get; }

            public TIndex Index { get; }
        }
    }
}
