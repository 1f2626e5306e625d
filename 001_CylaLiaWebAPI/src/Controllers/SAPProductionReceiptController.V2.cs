using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using CylaLia.Base.Extensions.Items;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController
    {
        /// The company's barcode decoders, sent with a line to the client.
        private List<BarcodeDecoderHeader> Decoders => new CylaLia.WMS.API.Services.Barcoder.BarcodeDecoderRepository(conn.Token, conn.IsHana).GetDecoders();

        /// Receives nothing: the sub-lines of the receipt's lines (of that warehouse, all when empty) get quantity 0.
        private IHttpActionResult DontReceiveAnyDims(int docEntry, string whsCode)
        {
            var receipt = new BusinessItem(conn).GetByKey(docEntry);
            receipt.Lines.Where(l => string.IsNullOrEmpty(whsCode) || l.GetValue<string>("WhsCode") == whsCode).ToList()
                .ForEach(l => l.SubLines.ForEach(s => s.SetValue("Quantity", 0)));
            receipt.Save(conn);
            return Ok(receipt.Lines.Select(l => receipt.GetLine(conn, l.GetValue<int>("LineId"))).ToList());
        }
    }
}
