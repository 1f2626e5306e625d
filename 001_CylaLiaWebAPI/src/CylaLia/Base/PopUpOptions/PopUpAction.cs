using System;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Tools;

namespace CylaLia.Base.PopUpOptions
{
    /// The questions a receipt asks before it goes on, as the company's pop-up options set them.
    public class PopUpAction
    {
        public static PopUpAction Manager { get; } = new PopUpAction();

        /// With GRPOShowPopUpDateFromBaseDocWithDateToday set, a question when the base document's due date is not today.
        public PopUpOptionsMessage CompareDocDateWithDodayDate(WMSConnection conn, TransactionWMS transaction, DateTime docDueDate)
        {
            if (conn.Config().ReadEnumValue<PopUpActionOptionsEnum>("GRPOShowPopUpDateFromBaseDocWithDateToday") == PopUpActionOptionsEnum.DoNotShow || docDueDate.Date == DateTime.Today)
                return new PopUpOptionsMessage();
            var translator = conn.Translator();
            return new PopUpOptionsMessage
            {
                StatusOK = false,
                MessageReturn = ResponseTools.GetConfirmationResponse(string.Format(translator.Translate("The document's due date {0:d} is not today. Continue?"), docDueDate),
                    translator.Translate("Yes"), translator.Translate("No"), "ignoreQuestion")
            };
        }
    }
}
