/*
 * Copies batch and serial attributes from a list of named business properties onto a picked-item
 * record of a pick receipt, and then fills any matching user-defined fields on that record. Each
 * known attribute is looked up first under its Bn-prefixed name and then under its plain name. A
 * value is written only when CheckValueCorrect accepts it for the property's declared data type.
 * Status-like values are parsed as integers and cast to enums, while the others are assigned as
 * they are. Everything runs inside one try block, so the first exception stops the remaining
 * copies and is only logged, and fields set before it keep their new values.
 */
namespace CylaLia.WebAPI.Model.Helper
{
    using CylaLia.ProcessForce.API.Documents;
    using CylaLia.ProcessForce.API.Documents._Other_;
    using CylaLia.ProcessForce.API.Documents.PickReceipt;
    using CylaLia.WebAPI.Model.BusinessItem;
    using System;
    using System.Linq;

    public partial class HelperUDF
    {
        /// <summary>
        /// Changes pickItem in place and returns nothing, so callers cannot tell from the result
        /// whether any field was set or whether an exception was logged and swallowed.
        /// </summary>
        public void SaveUDFForBatchOrSerialWithPF(IPickReceiptPickedItems pickItem, BusinessProperties udf)
        {
            // Any exception is caught below and logged. This includes a NullReferenceException
            // from a property whose Name is null, because every lookup calls Name.Equals directly.
            try
            {
                // An empty list skips all lookups, including the generic loop at the end, and
                // leaves pickItem unchanged.
                if (udf.Count > 0)
                {
                    // Name matching uses string.Equals, so it is ordinal and case-sensitive.
                    // "bnMnfSerial" matches neither this branch nor the plain-name branch.
                    if (udf.Exists(prp => prp.Name.Equals("BnMnfSerial")))
                    {
                        // Exists was checked with the same predicate just above, so FirstOrDefault
                        // finds an element here. If several properties share the name, only the
                        // first in list order is used.
                        BusinessProperty MnfSerial = udf.FirstOrDefault(prp => prp.Name.Equals("BnMnfSerial"));
                        // An invalid value is skipped without any error, so the field keeps
                        // whatever it held before. For example, a "BnMnfSerial" that fails the
                        // check does not fall back to a valid "MnfSerial", because the else branch
                        // is not taken once the prefixed name exists.
                        if (CheckValueCorrect(MnfSerial.Value, MnfSerial.DataType))
                            pickItem.U_BnMnfSerial = MnfSerial.Value;

                    }
                    else if (udf.Exists(prp => prp.Name.Equals("MnfSerial")))
                    {
                        // Reached only when no "BnMnfSerial" exists. For example, the input [{Name
                        // "MnfSerial", Value "X1"}] still sets U_BnMnfSerial to "X1".
                        BusinessProperty MnfSerial = udf.FirstOrDefault(prp => prp.Name.Equals("MnfSerial"));
                        if (CheckValueCorrect(MnfSerial.Value, MnfSerial.DataType))
                            pickItem.U_BnMnfSerial = MnfSerial.Value;

                    }

                    // Same prefixed-then-plain pattern as the serial above. A "BnLotNumber" entry
                    // takes priority over "LotNumber" whenever both are present, even if its value
                    // fails the check.
                    if (udf.Exists(prp => prp.Name.Equals("BnLotNumber")))
                    {
                        BusinessProperty MnfSerial = udf.FirstOrDefault(prp => prp.Name.Equals("BnLotNumber"));
                        if (CheckValueCorrect(MnfSerial.Value, MnfSerial.DataType))
                            pickItem.U_BnLotNumber = MnfSerial.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("LotNumber")))
                    {
                        BusinessProperty MnfSerial = udf.FirstOrDefault(prp => prp.Name.Equals("LotNumber"));
                        if (CheckValueCorrect(MnfSerial.Value, MnfSerial.DataType))
                            pickItem.U_BnLotNumber = MnfSerial.Value;
                    }

                    // The expiry date is assigned as the raw Value. Any format or type checking
                    // depends only on CheckValueCorrect with the property's DataType.
                    if (udf.Exists(prp => prp.Name.Equals("BnExpDate")))
                    {
                        BusinessProperty BnExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnExpDate"));
                        if (CheckValueCorrect(BnExpDate.Value, BnExpDate.DataType))
                            pickItem.U_BnExpDate = BnExpDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("ExpDate")))
                    {
                        BusinessProperty BnExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("ExpDate"));
                        if (CheckValueCorrect(BnExpDate.Value, BnExpDate.DataType))
                            pickItem.U_BnExpDate = BnExpDate.Value;
                    }

                    // Same precedence as the other pairs: "BnMnfDate" wins over "MnfDate", and the
                    // target is always U_BnMnfDate.
                    if (udf.Exists(prp => prp.Name.Equals("BnMnfDate")))
                    {
                        BusinessProperty BnMnfDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnMnfDate"));
                        if (CheckValueCorrect(BnMnfDate.Value, BnMnfDate.DataType))
                            pickItem.U_BnMnfDate = BnMnfDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("MnfDate")))
                    {
                        BusinessProperty BnMnfDate = udf.FirstOrDefault(prp => prp.Name.Equals("MnfDate"));
                        if (CheckValueCorrect(BnMnfDate.Value, BnMnfDate.DataType))
                            pickItem.U_BnMnfDate = BnMnfDate.Value;
                    }
                    if (udf.Exists(prp => prp.Name.Equals("BnExpDate")))
                    {
                        BusinessProperty BnExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnExpDate"));
                        if (CheckValueCorrect(BnExpDate.Value, BnExpDate.DataType))
                            pickItem.U_BnExpDate = BnExpDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("ExpDate")))
                    {
                        BusinessProperty BnExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("ExpDate"));
                        if (CheckValueCorrect(BnExpDate.Value, BnExpDate.DataType))
                            pickItem.U_BnExpDate = BnExpDate.Value;
                    }
                    // Sets U_BnInDate from "BnInDate", or from "InDate" when no prefixed entry
                    // exists.
                    if (udf.Exists(prp => prp.Name.Equals("BnInDate")))
                    {
                        BusinessProperty BnInDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnInDate"));
                        if (CheckValueCorrect(BnInDate.Value, BnInDate.DataType))
                            pickItem.U_BnInDate = BnInDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("InDate")))
                    {
                        BusinessProperty BnInDate = udf.FirstOrDefault(prp => prp.Name.Equals("InDate"));
                        if (CheckValueCorrect(BnInDate.Value, BnInDate.DataType))
                            pickItem.U_BnInDate = BnInDate.Value;
                    }
                    // Notes follow the same rule. Only the first matching entry counts, and a
                    // rejected value leaves U_BnNotes untouched.
                    if (udf.Exists(prp => prp.Name.Equals("BnNotes")))
                    {
                        BusinessProperty BnNotes = udf.FirstOrDefault(prp => prp.Name.Equals("BnNotes"));
                        if (CheckValueCorrect(BnNotes.Value, BnNotes.DataType))
                            pickItem.U_BnNotes = BnNotes.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("Notes")))
                    {
                        BusinessProperty BnNotes = udf.FirstOrDefault(prp => prp.Name.Equals("Notes"));
                        if (CheckValueCorrect(BnNotes.Value, BnNotes.DataType))
                            pickItem.U_BnNotes = BnNotes.Value;
                    }
                    // Sets U_BnConsDate from "BnConsDate" or, failing that, from "ConsDate".
                    if (udf.Exists(prp => prp.Name.Equals("BnConsDate")))
                    {
                        BusinessProperty BnConsDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnConsDate"));
                        if (CheckValueCorrect(BnConsDate.Value, BnConsDate.DataType))
                            pickItem.U_BnConsDate = BnConsDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("ConsDate")))
                    {
                        BusinessProperty BnConsDate = udf.FirstOrDefault(prp => prp.Name.Equals("ConsDate"));
                        if (CheckValueCorrect(BnConsDate.Value, BnConsDate.DataType))
                            pickItem.U_BnConsDate = BnConsDate.Value;
                    }
                    // Sets U_BnWConsDate from "BnWConsDate" or "WConsDate", with the prefixed name
                    // checked first.
                    if (udf.Exists(prp => prp.Name.Equals("BnWConsDate")))
                    {
                        BusinessProperty BnWConsDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnWConsDate"));
                        if (CheckValueCorrect(BnWConsDate.Value, BnWConsDate.DataType))
                            pickItem.U_BnWConsDate = BnWConsDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("WConsDate")))
                    {
                        BusinessProperty BnWConsDate = udf.FirstOrDefault(prp => prp.Name.Equals("WConsDate"));
                        if (CheckValueCorrect(BnWConsDate.Value, BnWConsDate.DataType))
                            pickItem.U_BnWConsDate = BnWConsDate.Value;
                    }
                    // Sets U_BnWExpDate from "BnWExpDate" or "WExpDate", with the prefixed name
                    // checked first.
                    if (udf.Exists(prp => prp.Name.Equals("BnWExpDate")))
                    {
                        BusinessProperty BnWExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnWExpDate"));
                        if (CheckValueCorrect(BnWExpDate.Value, BnWExpDate.DataType))
                            pickItem.U_BnWExpDate = BnWExpDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("WExpDate")))
                    {
                        BusinessProperty BnWExpDate = udf.FirstOrDefault(prp => prp.Name.Equals("WExpDate"));
                        if (CheckValueCorrect(BnWExpDate.Value, BnWExpDate.DataType))
                            pickItem.U_BnWExpDate = BnWExpDate.Value;
                    }
                    // Sets U_BnInspDate from "BnInspDate" or "InspDate", with the prefixed name
                    // checked first.
                    if (udf.Exists(prp => prp.Name.Equals("BnInspDate")))
                    {
                        BusinessProperty BnInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnInspDate"));
                        if (CheckValueCorrect(BnInspDate.Value, BnInspDate.DataType))
                            pickItem.U_BnInspDate = BnInspDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("InspDate")))
                    {
                        BusinessProperty BnInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("InspDate"));
                        if (CheckValueCorrect(BnInspDate.Value, BnInspDate.DataType))
                            pickItem.U_BnInspDate = BnInspDate.Value;
                    }
                    // Sets U_BnLInspDate from "BnLInspDate" or "LInspDate", with the prefixed name
                    // checked first.
                    if (udf.Exists(prp => prp.Name.Equals("BnLInspDate")))
                    {
                        BusinessProperty BnLInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnLInspDate"));
                        if (CheckValueCorrect(BnLInspDate.Value, BnLInspDate.DataType))
                            pickItem.U_BnLInspDate = BnLInspDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("LInspDate")))
                    {
                        BusinessProperty BnLInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("LInspDate"));
                        if (CheckValueCorrect(BnLInspDate.Value, BnLInspDate.DataType))
                            pickItem.U_BnLInspDate = BnLInspDate.Value;
                    }
                    // Sets U_BnNInspDate from "BnNInspDate" or "NInspDate", with the prefixed name
                    // checked first.
                    if (udf.Exists(prp => prp.Name.Equals("BnNInspDate")))
                    {
                        BusinessProperty BnNInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("BnNInspDate"));
                        if (CheckValueCorrect(BnNInspDate.Value, BnNInspDate.DataType))
                            pickItem.U_BnNInspDate = BnNInspDate.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("NInspDate")))
                    {
                        BusinessProperty BnNInspDate = udf.FirstOrDefault(prp => prp.Name.Equals("NInspDate"));
                        if (CheckValueCorrect(BnNInspDate.Value, BnNInspDate.DataType))
                            pickItem.U_BnNInspDate = BnNInspDate.Value;
                    }
                    // Unlike the date and text fields, the status is converted from the value's
                    // string form to an integer before it is stored as an enum.
                    if (udf.Exists(prp => prp.Name.Equals("BnStatus")))
                    {
                        BusinessProperty BnStatus = udf.FirstOrDefault(prp => prp.Name.Equals("BnStatus"));
                        if (CheckValueCorrect(BnStatus.Value, BnStatus.DataType))
                        {
                            int test;
                            // The result of TryParse is ignored. For the value "2", test becomes
                            // 2. For "abc" or "2.5", TryParse fails, sets test to 0, and the enum
                            // member with value 0 is stored.
                            int.TryParse(BnStatus.Value.ToString(), out test);
                            // The cast does not check that the number is a defined BatchStatus
                            // member, so for example 7 is stored as the raw enum value 7.
                            pickItem.U_BnStatus = (AdditionalBatchDetails.BatchStatus)test;
                        }

                    }
                    else if (udf.Exists(prp => prp.Name.Equals("Status")))
                    {
                        // The plain "Status" name is used only when no "BnStatus" exists, and it
                        // goes through the same parse and cast.
                        BusinessProperty BnStatus = udf.FirstOrDefault(prp => prp.Name.Equals("Status"));
                        if (CheckValueCorrect(BnStatus.Value, BnStatus.DataType))
                        {
                            int test;
                            int.TryParse(BnStatus.Value.ToString(), out test);
                            pickItem.U_BnStatus = (AdditionalBatchDetails.BatchStatus)test;
                        }

                    }
                    // Same parsing as the batch status, but the target is the QCStatus enum.
                    if (udf.Exists(prp => prp.Name.Equals("BnQCStatus")))
                    {
                        BusinessProperty BnQCStatus = udf.FirstOrDefault(prp => prp.Name.Equals("BnQCStatus"));
                        if (CheckValueCorrect(BnQCStatus.Value, BnQCStatus.DataType))
                        {
                            int test;
                            int.TryParse(BnQCStatus.Value.ToString(), out test);
                            // Text that does not parse gives 0 here as well, so the QC status
                            // becomes the enum member with value 0 rather than staying unchanged.
                            pickItem.U_BnQCStatus = (AdditionalBatchDetails.QCStatus)test;
                        }

                    }
                    else if (udf.Exists(prp => prp.Name.Equals("QCStatus")))
                    {
                        // Plain-name fallback for the QC status, used only when no "BnQCStatus" is
                        // present.
                        BusinessProperty QCStatus = udf.FirstOrDefault(prp => prp.Name.Equals("QCStatus"));
                        if (CheckValueCorrect(QCStatus.Value, QCStatus.DataType))
                        {
                            int test;
                            int.TryParse(QCStatus.Value.ToString(), out test);
                            pickItem.U_BnQCStatus = (AdditionalBatchDetails.QCStatus)test;
                        }

                    }
                    // SupNumber has no Bn-prefixed variant and is looked up by this single name
                    // only.
                    if (udf.Exists(prp => prp.Name.Equals("SupNumber")))
                    {
                        BusinessProperty SupNumber = udf.FirstOrDefault(prp => prp.Name.Equals("SupNumber"));
                        if (CheckValueCorrect(SupNumber.Value, SupNumber.DataType))
                            pickItem.U_SupNumber = SupNumber.Value;
                    }
                    // Location likewise has no prefixed variant. Its value goes to U_Location
                    // after the same validity check.
                    if (udf.Exists(prp => prp.Name.Equals("Location")))
                    {
                        BusinessProperty Location = udf.FirstOrDefault(prp => prp.Name.Equals("Location"));
                        if (CheckValueCorrect(Location.Value, Location.DataType))
                            pickItem.U_Location = Location.Value;
                    }
                    else if (udf.Exists(prp => prp.Name.Equals("QCStatus")))
                    {
                        BusinessProperty QCStatus = udf.FirstOrDefault(prp => prp.Name.Equals("QCStatus"));
                        if (CheckValueCorrect(QCStatus.Value, QCStatus.DataType))
                        {
                            int test;
                            int.TryParse(QCStatus.Value.ToString(), out test);
                            pickItem.U_BnQCStatus = (AdditionalBatchDetails.QCStatus)test;
                        }

                    }
                    if (udf.Exists(prp => prp.Name.Equals("SupNumber")))
                    {
                        BusinessProperty SupNumber = udf.FirstOrDefault(prp => prp.Name.Equals("SupNumber"));
                        if (CheckValueCorrect(SupNumber.Value, SupNumber.DataType))
                            pickItem.U_SupNumber = SupNumber.Value;
                    }
                    if (udf.Exists(prp => prp.Name.Equals("Location")))
                    {
                        BusinessProperty Location = udf.FirstOrDefault(prp => prp.Name.Equals("Location"));
                        if (CheckValueCorrect(Location.Value, Location.DataType))
                            pickItem.U_Location = Location.Value;
                    }
                    // Remarks is looked up by a single name and copied to U_Remarks when it passes
                    // the check.
                    if (udf.Exists(prp => prp.Name.Equals("Remarks")))
                    {
                        BusinessProperty Remarks = udf.FirstOrDefault(prp => prp.Name.Equals("Remarks"));
                        if (CheckValueCorrect(Remarks.Value, Remarks.DataType))
                            pickItem.U_Remarks = Remarks.Value;
                    }

                    // BestBefDate is looked up by a single name and copied to U_BestBefDate when
                    // it passes the check.
                    if (udf.Exists(prp => prp.Name.Equals("BestBefDate")))
                    {
                        BusinessProperty BestBefDate = udf.FirstOrDefault(prp => prp.Name.Equals("BestBefDate"));
                        if (CheckValueCorrect(BestBefDate.Value, BestBefDate.DataType))
                            pickItem.U_BestBefDate = BestBefDate.Value;
                    }

                    // This generic pass runs after all named assignments and covers every property
                    // in list order, including those already handled above. A property whose
                    // prefixed name matches an existing field can therefore overwrite the value
                    // set earlier, and with duplicate names the last entry wins here.
                    foreach (var item in udf)
                    {
                        // The field key is "U_" followed by the property name. For example, a
                        // property named "Grade" updates the field "U_Grade" only if that field
                        // already exists in UDFItems; no new field is created.
                        if (pickItem.UDFItems.Contains("U_" + item.Name))
                        {
                            // Only this pass skips null values before validation. A null value
                            // therefore never overwrites an existing user-defined field through
                            // this loop.
                            if (item.Value != null)
                                if (CheckValueCorrect(item.Value, item.DataType))
                                    pickItem.UDFItems.Item("U_" + item.Name).Value = item.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller continues normally with
                // a pickItem that may be only partly updated.
                _logger.Error(ex, ex.Message);
            }
        }
    }
}
