using System;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;

namespace CylaLia.Base.PopUpOptions
{
    /// The questions a receipt asks before it goes on, as the company's pop-up options set them.
    public class PopUpAction
    {
        public static PopUpAction Manager { get; } = new PopUpAction();

        /// With GRPOShowPopUpDateFromBaseDocWithDateToday set, a question when the base document's due date is not today.
        public PopUpOptionsMessage CompareDocDateWithDodayDate(WMSConnection conn, TransactionWMS transaction, DateTime docDueDate) =>
            Ask(conn, "GRPOShowPopUpDateFromBaseDocWithDateToday", false, docDueDate.Date != DateTime.Today, "The document's due date {0:d} is not today. Continue?", docDueDate);

        /// With GRPOShowPopUpAddingNewItemWhenUseBaseDocument set, a question before an item that is not on the base document is added.
        public PopUpOptionsMessage AddingNewItemWhenUsingBaseDocument(WMSConnection conn, TransactionWMS transaction, bool ignoreQuestion) =>
            Ask(conn, "GRPOShowPopUpAddingNewItemWhenUseBaseDocument", ignoreQuestion, true, "The item is not on the base document. Add it?");

        /// With GRPOValidationUpQtyItemWhenUseBaseDocument set, a question when the quantity goes over the base document's (upQty).
        public PopUpOptionsMessage ValidationUpQtyFromBaseDocument(WMSConnection conn, TransactionWMS transaction, bool ignoreQuestion, object upQty, object quantity) =>
            Ask(conn, "GRPOValidationUpQtyItemWhenUseBaseDocument", ignoreQuestion, Convert.ToDouble(quantity) > Convert.ToDouble(upQty),
                "The quantity {0} is more than on the base document ({1}). Continue?", quantity, upQty);

        /// With GRPOValidationExpiryDateItem set, a question for the item: the text its SQL (GRPOValidationExpiryDateItemSqlQuery) gives, or without one, when its ExpDate has passed.
        public PopUpOptionsMessage ValidationExpiryDateItem(WMSConnection conn, TransactionWMS transaction, BusinessItemBase item, bool ignoreQuestion)
        {
            var sql = conn.Config().ReadValue("GRPOValidationExpiryDateItemSqlQuery");
            if (sql.Trim().Length > 0)
            {
                var text = Convert.ToString(conn.ExecuteScalar<object>(SQLTools.Manager.GetSQLQuery(conn, sql, item)));
                return Ask(conn, "GRPOValidationExpiryDateItem", ignoreQuestion, !string.IsNullOrEmpty(text), text);
            }
            var expDate = item.GetValue<DateTime>("ExpDate");
            return Ask(conn, "GRPOValidationExpiryDateItem", ignoreQuestion, expDate != default(DateTime) && expDate.Date < DateTime.Today, "The expiry date {0:d} has passed. Continue?", expDate);
        }

        /// The question (a yes answer comes back as ignoreQuestion) when the option is on, not yet answered and the condition holds; else OK.
        private static PopUpOptionsMessage Ask(WMSConnection conn, string option, bool ignoreQuestion, bool condition, string message, params object[] values)
        {
            if (ignoreQuestion || !condition || conn.Config().ReadEnumValue<PopUpActionOptionsEnum>(option) == PopUpActionOptionsEnum.DoNotShow)
                return new PopUpOptionsMessage();
            var translator = conn.Translator();
            return new PopUpOptionsMessage
            {
                StatusOK = false,
                MessageReturn = ResponseTools.GetConfirmationResponse(string.Format(translator.Translate(message), values), translator.Translate("Yes"), translator.Translate("No"), "ignoreQuestion")
            };
        }
    }
}
