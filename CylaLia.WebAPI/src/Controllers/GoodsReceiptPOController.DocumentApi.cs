using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController
    {
        /// The waits the document API's print answers with while the terminal is to wait ($waitInfo, $waitInfoInActionHandler,
        /// $waitInfoComplete, with the number of answers still to wait), shared by the requests.
        private static readonly Dictionary<string, object> delayDictionary = new Dictionary<string, object>();

        /// Closes the receipt's draft (the document in progress, UseDrafts with DraftDocEntry) when it is still open.
        private void CloseDraftIfExists(BusinessItem businessItem)
        {
            if (!businessItem.GetValue<bool>("UseDrafts", false) || !int.TryParse(businessItem.GetValue<string>("DraftDocEntry", ""), out int draftEntry)) return;
            var draft = (Documents)Connection.Company.GetBusinessObject(BoObjectTypes.oDrafts);
            if (draft.GetByKey(draftEntry) && draft.DocumentStatus == BoStatus.bost_Open && draft.Close() != 0)
                _log.Error($"Draft {draftEntry} not closed: {Connection.Company.GetLastErrorDescription()}");
        }
    }
}
