/*
 * Works on top of BarcodeDecoderRepository. Saving gives a new decoder a "D" code and a new
 * assignment an "A" code from NewCode, and an assignment is saved only when its decoder exists.
 * Calculate runs the scan through the stored decoder's rules in order, then parses the result with
 * a decoder built from that header's type, prefix, suffix and group separator. GetCurrentDecoder
 * picks the most specific assignment whose user, transaction and form fit, and loads its decoder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Barcoder;

namespace CylaLia.WMS.API.Services.Barcoder
{
    /// Edits the company's barcode decoders and their assignments, and runs a test scan through a decoder.
    public class BarcoderService
    {
        private readonly BarcodeDecoderRepository repository;
        /// <summary>
        /// The terminal's decoder, used by Calculate only when the code names no stored decoder; it
        /// may be null.
        /// </summary>
        private readonly BarcodeDecoder decoder;

        public BarcoderService(BarcodeDecoderRepository repository, BarcodeDecoder decoder = null)
        {
            this.repository = repository;
            this.decoder = decoder;
        }

        public List<BarcodeDecoderHeader> GetAll() => repository.GetDecoders();

        /// <summary>
        /// An empty code gives null rather than the first of all decoders, which GetDecoders would
        /// return for an empty code.
        /// </summary>
        public BarcodeDecoderHeader GetDecoderHeader(string code) => string.IsNullOrEmpty(code) ? null : repository.GetDecoders(code).FirstOrDefault();

        /// Saves the decoder, a new one under a new code, which it returns.
        public string Save(BarcodeDecoderHeader header)
        {
            if (string.IsNullOrEmpty(header.Code)) header.Code = repository.NewCode("@CT_WMS_OBDC", "D");
            repository.SaveDecoder(header);
            return header.Code;
        }

        public void Delete(BarcodeDecoderHeader header) => repository.DeleteDecoder(header.Code);

        /// The scan after the decoder's rules, decoded by the decoder (the terminal's own when the code names none).
        public BarcodeCalculationResult Calculate(string code, string barcode, BusinessItem item = null)
        {
            var header = GetDecoderHeader(code);
            var data = barcode ?? "";
            // Without a stored decoder there are no rules and the scan passes through unchanged.
            // Otherwise each rule works on the previous rule's output, and a null scan starts as
            // "".
            foreach (var rule in header?.Rules ?? new List<IBarcodeProcessingRule>())
            {
                // SQL rules get the token and the business item set on the header's own instance
                // before they run.
                if (rule is BarcodeSQLRule sql) { sql.Token = repository.Token; sql.Item = item; }
                data = rule.Process(data);
            }
            // Fallback order: the stored header's settings, else the terminal decoder, else the
            // type-0 decoder with no prefix, suffix or separator.
            var used = header == null ? decoder ?? BarcodeFactory.CreateDecoder(0, "", "", "") : BarcodeFactory.CreateDecoder(header.Type, header.Prefix, header.Suffix, header.GroupSeparator);
            var result = new BarcodeCalculationResult { Barcode = barcode, ProcessedBarcode = data, Recognized = used.Parse(data) };
            // Must come after Parse. The new dictionary copies the keys, so the result does not
            // share the decoder's dictionary.
            result.Values = new Dictionary<string, string>(used.RecognizedIdentificationKeys);
            return result;
        }

        public string SaveAssignment(BarcodeDecoderAssignment assignment)
        {
            // An empty or unknown decoder code throws before any assignment code is generated.
            if (GetDecoderHeader(assignment.DecoderCode) == null) throw new ArgumentException("Decoder " + assignment.DecoderCode + " not found");
            if (string.IsNullOrEmpty(assignment.Code)) assignment.Code = repository.NewCode("@CT_WMS_BDC1", "A");
            repository.SaveAssignment(assignment);
            return assignment.Code;
        }

        /// The assignments of a transaction and form (an empty filter takes all).
        public List<BarcodeDecoderAssignment> GetAssignments(string transactionFilter, string formIdFilter) =>
            repository.GetAssignments().Where(a => Matches(a.Transaction, transactionFilter) && Matches(a.FormId, formIdFilter)).ToList();

        public BarcodeDecoderAssignment GetAssignmentByCode(string code) => repository.GetAssignments(code).FirstOrDefault();

        public void DeletAssignment(BarcodeDecoderAssignment assignment) => repository.DeleteAssignment(assignment.Code);

        /// The most specific assignment of the user for the transaction and form (an assignment's empty field fits all).
        public CurrentDecoderPlaceholder GetCurrentDecoder(BusinessItem item, string transaction, string formId)
        {
            // The score weighs user 4, transaction 2 and form 1. Example: an assignment with only
            // a user scores 4 and one with a transaction and form scores 3, so the user one wins.
            // The sort is stable, so ties keep the repository's Code order.
            var assignment = repository.GetAssignments()
                .Where(a => Fits(a.UserCode, repository.UserName) && Fits(a.Transaction, transaction) && Fits(a.FormId, formId))
                .OrderByDescending(a => (string.IsNullOrEmpty(a.UserCode) ? 0 : 4) + (string.IsNullOrEmpty(a.Transaction) ? 0 : 2) + (string.IsNullOrEmpty(a.FormId) ? 0 : 1))
                .FirstOrDefault();
            // No fitting assignment gives both null; an assignment whose decoder was deleted gives
            // a null Decoder.
            return new CurrentDecoderPlaceholder { Assignment = assignment, Decoder = assignment == null ? null : GetDecoderHeader(assignment.DecoderCode) };
        }

        /// <summary>
        /// An empty filter accepts every value; comparison ignores case.
        /// </summary>
        private static bool Matches(string value, string filter) => string.IsNullOrEmpty(filter) || string.Equals(value, filter, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// An empty stored value fits anything wanted; comparison ignores case.
        /// </summary>
        private static bool Fits(string value, string wanted) => string.IsNullOrEmpty(value) || string.Equals(value, wanted, StringComparison.InvariantCultureIgnoreCase);
    }
}
