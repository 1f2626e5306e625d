using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.SU
{
    public partial class SUTools
    {
        /// Puts the storage-unit FIFO rule and the units already on the document into the item's header, the parameters of the SU scan validation query.
        public static void AddSuScanValidationQueryParamaters(BusinessItem value, SUFIFOTypeEnum fifoType, string suCodes = "")
        {
            value["SUFIFOType"] = (int)fifoType;
            value["SUCodesOnDocument"] = suCodes ?? "";
        }

        /// Checks the unit against the document by the configured rule; throws with the message shown to the user.
        public void ValidateSuForDelivery(LicensePlate su, BusinessItem document, DeliverySUValidation validation)
        {
            if (validation == DeliverySUValidation.None) return;
            var docLines = document.Childs.Count == 0 ? new List<SubBusinessItemContainer>() : document.Childs[0].Properties;
            foreach (var g in ItemLines(su).GroupBy(l => l.GetValue<string>("ItemCode"), StringComparer.InvariantCultureIgnoreCase))
            {
                var lines = docLines.Where(d => d.GetValue<string>("ItemCode").EqualsICIC(g.Key)).ToList();
                if (lines.Count == 0)
                    throw new Exception(Translate("SU contains item which is not on the document: ") + g.Key);
                if (validation == DeliverySUValidation.NotMoreThanDocument && g.Sum(l => l.GetValue<double>("Quantity")) > lines.Sum(d => d.GetValue<double>("OpenQty", d.GetValue<double>("Quantity"))))
                    throw new Exception(Translate("SU quantity is greater than document quantity for item: ") + g.Key);
            }
        }

        /// Checks that the unit may go on the document (a receipt, a draft): it holds only items of the document's lines.
        public void CheckSUForDocument(BusinessItem document, LicensePlate su) => ValidateSuForDelivery(su, document, DeliverySUValidation.OnlyDocumentItems);

        private string Translate(string text) => Connection == null ? text : Connection.Translator().Translate(text);
    }
}
