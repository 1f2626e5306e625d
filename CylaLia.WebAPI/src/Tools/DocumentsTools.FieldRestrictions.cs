/*
 * Applies incoming property values to pick-and-pack document items and hides fields that location
 * restrictions forbid editing. SetValues is the entry point. It merges the new values and, for
 * pick lists, builds a project-code value. It strips restricted header and line fields through the
 * two Remove helpers, then hands base-document or license-plate items to a populator chosen by the
 * document type, restoring saved container lines afterwards. ValidatePopulateFields marks
 * container lines with IsValid by comparing their ItemCode with a restriction built from dropdown
 * and query properties that sit five sequence positions apart. The remaining public methods
 * filter, merge and order base-document lines and license-plate items by open quantity, project
 * code and pick state.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Three item shapes take different paths. A BaseDocumentItem is merged, restricted and
        /// possibly populated from its order. A LicensePlatesItem has its container lines saved,
        /// cleared and rebuilt around a populator. Any other item just receives the values through
        /// SetPropertiesValues.
        /// </summary>
        public void SetValues(SimpleBusinessItem item, List<BusinessProperty> newValues, Dictionary<string, SimpleBusinessItem> Refrences1StLevelCustomer, Dictionary<string, List<SimpleBusinessItem>> References2NdLevelShipTo)
        {
            Dictionary<string, Func<SubBusinessItemContainer, bool>> doc_Item_ValidationFunction = new Dictionary<string, Func<SubBusinessItemContainer, bool>>()
            {
                {
                    "PickQuantity",
                    p => NumberParser.ParseToDouble(p["Quantity"].ToString()) != 0
                 }
            };

            // Picks out the BaseDocEntry property, whose value decides further down whether the
            // item is populated from an order.
            Func<BusinessProperty, bool> isOrderFunc = pr => pr.Name.Equals("BaseDocEntry");
            Dictionary<string, Func<SubBusinessItemContainer, double>> base_document_item_Value__key_func = new Dictionary<string, Func<SubBusinessItemContainer, double>>()
            {
                { "Ordered", ln => ln.GetValue<double>("Quantity")},
            };
          
            Func<BusinessProperty, bool> isOpenQtyFunc = pr => pr.Name.Equals("Ordered", StringComparison.InvariantCultureIgnoreCase);
            Dictionary<string, Predicate<BusinessProperty>> filtersPropertiesFuncs = new Dictionary<string, Predicate<BusinessProperty>>()
                                                                                        {
                                                                                            {"Quantity",k=>k.Name.EqualsICIC("Quantity")}

                                                                                        };

            // This filter is passed to every populator below and accepts a container only when its
            // Quantity, defaulting to 0.0, is above zero.
            Dictionary<string, Func<SubBusinessItemContainer, bool>> filterItemsQuantityFuncs = new Dictionary<string, Func<SubBusinessItemContainer, bool>>()
                                                                                                {
                                                                                                    { "Quantity",k=> k.GetValue("Quantity",0.0)>0}
                                                                                                };
            // Matches PrjCode regardless of case and is used to find the incoming project-code
            // property.
            Predicate<BusinessProperty> prjCodeFunc = prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase);
            Func<BusinessProperty, bool> useDraftsFunc = pr => pr.Name.Equals("UseDrafts", StringComparison.InvariantCultureIgnoreCase);
            Predicate<BusinessProperty> unitPriceFunc = prp => prp.Name.Equals("UnitPrice");
            Predicate<BusinessProperty> uoMFunc = prp => prp.Name.Equals("UoM");
            // Return documents never take a project code from newValues, so prjCodeProp starts as
            // null for them.
            var prjCodeProp =
                _documentType == CylaLia.WMS.API.Constants.DocumentType.e_Return ? null : newValues.Find(prjCodeFunc);
            ContextData context = new ContextData(Refrences1StLevelCustomer, References2NdLevelShipTo);
            // For pick lists the project code always exists and ends with the bin-code container
            // alias. A value of "P1;" becomes "P1;" plus the alias, and a missing property becomes
            // ";" plus the alias.
            if (_documentType == CylaLia.WMS.API.Constants.DocumentType.ePickList)
            {
                prjCodeProp = prjCodeProp ?? new BusinessProperty() { Name = "PrjCode", Value = "" };
                prjCodeProp.Value = $"{(prjCodeProp.Value ?? "").TrimEnd(';')};{ContainerType.GetAlias(ContainerType.BinCode)}";
                // The property is taken out of newValues and added back, so it is applied with the
                // rest of the new values.
                newValues.RemoveAll(prjCodeProp);
                newValues.Add(prjCodeProp);
            }
            if (item is BaseDocumentItem)
            {
                // Selecting true and taking FirstOrDefault yields true when any BaseDocEntry value
                // equals "true" in any case, and false otherwise, so the nullable never holds null
                // here.
                bool? fromOrder = (from newValue in newValues
                                   where isOrderFunc(newValue) && string.Equals(newValue.Value, "true", StringComparison.InvariantCultureIgnoreCase)
                                   select true).FirstOrDefault();

                // Matching properties are removed before the new values are appended, so the
                // item's own copies do not remain alongside them.
                item.BusinessProperties.RemoveAll(newValues);
                item.BusinessProperties.AddRange(newValues);
                if (!isInbound)
                {
                    var blocked_fields = new[] { "ItemCode", "Bin", "WhsCode", "U_PTFVenCode" };
                    // All blocked fields are passed together as a comma-separated exclusion list,
                    // so a single restricted-field pass leaves every one of them in place.
                    RemovedRestrainedHeadersFields(item, prjCodeProp, string.Join(",", blocked_fields));
                    // The line-level pass runs only when there is a project code to match dropdown
                    // entries against.
                    if (prjCodeProp != null)
                        RemoveRestrainedLinesFields((LicensePlatesBaseDocItem)item, new[] { prjCodeProp.Name });
                }
                if (fromOrder.HasValue && fromOrder.Value)
                {
                    #region Order->OPICK

                    // The populator may return a different object, so item is reassigned and every
                    // later step works on the populated result.
                    item = new BaseDocPopulator()
                        .FinishPopulate((BaseDocumentItem)item, this, Refrences1StLevelCustomer, References2NdLevelShipTo, filterItemsQuantityFuncs);
                    // Marks the populated item as being in picking mode.
                    item.SetValue(true, "PickingMode");
                    if (prjCodeProp != null)
                    {


                        // Outbound documents repeat the PrjCode dropdown pass on the lines of the
                        // populated item.
                        if (_documentType == CylaLia.WMS.API.Constants.DocumentType.e_Outbound)
                        {
                            RemoveRestrainedLinesFields((LicensePlatesBaseDocItem)item, new[] { prjCodeProp.Name });
                        }

                        if (this._documentType == CylaLia.WMS.API.Constants.DocumentType.ePickList)
                        {
                            // The item is wrapped as a one-element sequence, so the loop below
                            // handles just this item as a license-plate base document item.
                            var lpBaseDocItems = item.ToEnumerable().Cast<LicensePlatesBaseDocItem>();
                            lpBaseDocItems.ForEach(k =>
                            {
                                // Each plate collection is loaded, attached to the item's business
                                // object as parent and filled with data before it is stored back
                                // as the container lines.
                                var lpala = k.LicensePlates.LoadSBI();
                                lpala.BusinessObject.ParentBusinessObjectInfo=item.BusinessObjectInfo;
                                ((IDocumentData)lpala.BusinessObject).DataSource.LoadData(((IDocumentData)lpala.BusinessObject), lpala,true);
                                k.SetValue(lpala, CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName);

                                // Inside this branch the document type is a pick list, so ln_b is
                                // the loaded plate's container lines and con is a container-line
                                // service object filled from them.
                                var ln_b = this._documentType == CylaLia.WMS.API.Constants.DocumentType.ePickList ? lpala.GetValue<SubBusinessItemContainer>(CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName) : k;
                                var con = this._documentType == CylaLia.WMS.API.Constants.DocumentType.ePickList ? MonoState.SAPCompany.GetBusinessObject(SboBoObjectTypes.oGeneralService_ContainerLine) : MonoState.SAPCompany.GetBusinessObject(SboBoObjectTypes.oGeneralService_LicensePlateLine);
                                (con as ILineData).ParentBusinessObjectInfo = ln_b.BusinessObjectInfo;
                                (con as ILineData).DataSource.LoadData(con as ILineData, ln_b,true);

                             });
                            // Writes the item's container-lines value back under the same property
                            // name.
                            item.SetValue(item.GetValue<SubBusinessItemContainer>(CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName),CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName);
                        }
                    }
                    #endregion Order->OPICK
                }
                else if (_documentType == CylaLia.WMS.API.Constants.DocumentType.e_Consumption)
                {
                    #region ->Consumption
                    // Collects the license plates with nothing to consume, using the new lines and
                    // the lines whose line state is Modified.
                    var blankItems = (item as LicensePlatesBaseDocItem)?.LicensePlates.Where(k =>
                    {
                        var lines = k.GetValue<SubBusinessItemContainer>(CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName);
                        var qtyLine = lines.GetLines().Where(f => f.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) == (int)CylaLia.Core2.Data.MonoStateEnum.New || f.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineStatePropertyName) == (int)CylaLia.Core2.Data.MonoStateEnum.Modified)
                            .ToArray();
                        // Quantities of those lines are summed, with a missing Quantity counting
                        // as 0.0.
                        var total = qtyLine.Sum(n => n.GetValue<double>("Quantity", 0.0));
                        // The first counted line is filtered against the base document header. Any
                        // rows that match supply the open quantity the plate may use.
                        var filter = context.EnumerateFilteredRow(null, (item as LicensePlatesBaseDocItem).BaseDocumentHeader, qtyLine.FirstOrDefault(), false);
                        if(filter.Any())
                        {
                            var sum = filter
                                .Select(n => n.GetValue<double>("OpenQty", 0.0))
                                    .Sum();
                            // A plate asking for more than the matching open quantity is kept.
                            // With a total of 5 against open quantities of 3 and 1, the sum is 4
                            // and the plate stays.
                            if (total > sum) return false;
                        }
                     
                     
                        // Otherwise only a plate whose counted lines sum to zero is treated as
                        // blank.
                        return total == 0;
                    }).ToList();
                    // blankItems is null when item is not a LicensePlatesBaseDocItem, and then
                    // nothing is deactivated.
                    if (blankItems != null && blankItems.Any())
                    {
                        blankItems.ForEach(k =>
                        {
                            // Blank plates are deactivated rather than removed, then the item's
                            // data is refreshed.
                            k.Activate(false);
                        });
                        (item as LicensePlatesBaseDocItem)?.RefreshData();
                    }
                    #endregion ->Consumption
                }
            }
            else if (item is LicensePlatesItem)
            {
                // The current container lines are kept, and a deep copy of the item holds the
                // lines as they were before clearing.
                var itemMoveTo = item as LicensePlatesItem;
                var itemLinesMoveTolines = itemMoveTo.ContainerLines;
                var itemLinesMoveFrom = ((LicensePlatesItem)((LicensePlatesItem)item)?.DeepCopy());
                var itemLinesMoveFromlines = itemLinesMoveFrom.ContainerLines.GetLines();
                // The target lines are emptied and their original values dropped, so they are
                // rebuilt from the saved copy further down.
                itemLinesMoveTolines.RemoveLines();
                itemLinesMoveTolines.ClearLineOriginalValues();
                item.BusinessProperties.RemoveAll(newValues);
                item.BusinessProperties.AddRange(newValues);
                switch (_documentType)
                {
                    case CylaLia.WMS.API.Constants.DocumentType.e_Inbound:
                        // A missing BaseDocType reads as 0.
                        var baseDocType = item.GetValue<int>("BaseDocType", 0);
                        // Inbound items are populated from a purchase-order base unless they are
                        // based on an ASN or a production finish.
                        if (baseDocType != CylaLia.WMS.API.Constants.WMSDocumentTypes.ASN
                            && baseDocType != CylaLia.WMS.API.Constants.WMSDocumentTypes.Production_Finish)
                        {
                            item = new POPopulator()
                                .FinishPopulate((LicensePlatesItem)item, this, Refrences1StLevelCustomer, References2NdLevelShipTo, filterItemsQuantityFuncs);
                        }
                        break;

                    case CylaLia.WMS.API.Constants.DocumentType.ePickList:
                        // Pick lists are populated only when the base document type is in one of
                        // these two groups. For any other type the item keeps its merged values.
                        int[] baseDocumentTypesInternal = new[]
						{
							CylaLia.WMS.API.Constants.WMSDocumentTypes.InternalShipment,
							CylaLia.WMS.API.Constants.WMSDocumentTypes.Kit_Issue,
							CylaLia.WMS.API.Constants.WMSDocumentTypes.GR_PO,
							CylaLia.WMS.API.Constants.WMSDocumentTypes.Async
						};
                        int[] baseDocumentTypesOutbound = new[]
						{
							CylaLia.WMS.API.Constants.WMSDocumentTypes.AR_Invoice,
							CylaLia.WMS.API.Constants.WMSDocumentTypes.OutboundDelivery,
							CylaLia.WMS.API.Constants.WMSDocumentTypes.Kit_Receipt,
						};
                        var conditionInternalRelated =
                             baseDocumentTypesInternal.Contains(item.GetValue<int>("BaseDocType", 0));
                        var conditionOutboundRelated =
                             baseDocumentTypesOutbound.Contains(item.GetValue<int>("BaseDocType", 0));
                        if (conditionInternalRelated
                            || conditionOutboundRelated)
                        {
                            item = new PickListPopulator()
                                .FinishPopulate((LicensePlatesItem)item, this, Refrences1StLevelCustomer, References2NdLevelShipTo, filterItemsQuantityFuncs);
                        }
                      
                        // Header restrictions are applied to the pick list with only the Whs field
                        // exempt, and the document type is set to OPICK.
                        RemovedRestrainedHeadersFields(item,prjCodeProp,"Whs");
                        item.SetValue("OPICK", "DocType");
                        break;
                }
                // Inbound items skip the line restore. Every other type rebuilds the target lines
                // from the saved pre-clear copy.
                if (item is LicensePlatesItem && _documentType != CylaLia.WMS.API.Constants.DocumentType.e_Inbound)
                {
                    LicensePlatesItem itemValueAfter = item as LicensePlatesItem;
                    // A deep copy of the populated item is walked so that deactivating its lines
                    // leaves the item itself untouched.
                    var itemValueAfterCopy = ((LicensePlatesItem)((LicensePlatesItem)item)?.DeepCopy());
                    var itemValueAfterLinesCopy = itemValueAfterCopy.ContainerLines.GetLines();
                    foreach (var itemValueAfterLines in itemValueAfterLinesCopy)
                    {
                        bool taken = false;
                        // Each populated line takes the first saved line with the same ItemCode,
                        // and the loop stops after that first match.
                        for (int itemLine = 0; itemLine < itemLinesMoveFromlines.Length; itemLine++)
                        {
                            if (taken) break;
                            if (itemLinesMoveFromlines[itemLine].GetValue("ItemCode").Equals(itemValueAfterLines.GetValue("ItemCode")))
                            {
                                // The double negation reduces to a check that the copy's line is
                                // currently active.
                                if (!Convert.ToBoolean(itemValueAfterLines.Active) != true)
                                {
                                    itemValueAfterLines.Activate(true);
                                }
                                if (!taken)
                                {
                                    // The saved line, with its earlier values, goes back into the
                                    // target lines, and the matching copy line is switched off.
                                    itemLinesMoveTolines.AddItem(itemLinesMoveFromlines[itemLine]);
                                    itemValueAfterLines.Activate(false);
                                }
                                taken = true;
                                break;
                            }
                        }
                    }
                    // Lines of the current item whose Status string converts to true are also
                    // appended. Convert.ToBoolean accepts "True" or "False" in any case, treats
                    // null as false and throws on any other text.
                    itemValueAfter.ContainerLines.ExecuteOnEveryLineItem((f) => { if (itemLinesMoveTolines != null && Convert.ToBoolean(f.GetValue<string>("Status"))) itemLinesMoveTolines.AddItem(f); });
                }
            }
            else
            {
                // Items that are neither base-document nor license-plate items get the values set
                // directly, with no restriction or populate step.
                item.SetPropertiesValues(newValues);
            }
        }
        /// <summary>
        /// Works on the ClassicToAPI container when the item has one, and on the item itself
        /// otherwise. Only displayed lines whose docKey is "Header" in any case, or exactly
        /// "Content", are examined, and each one examined is deactivated afterwards whether or not
        /// fields were removed.
        /// </summary>
        private void RemovedRestrainedHeadersFields(IDocumentData item, BusinessProperty prjCodeProp,string excludedProperty="")
               {

            var itemHC = item.GetValue<SubBusinessItemContainer>("ClassicToAPI", null)??item;
            itemHC.GetLines().
                Where(ln => ln.GetValue("docKey", "").Equals("Header",StringComparison.InvariantCultureIgnoreCase) || ln.GetValue("docKey", "").Equals("Content")).ForEach(ln =>
                {
                    if (Convert.ToBoolean(ln.GetValue("display")) == true)
                    {
                        var removePaths = new List<string>();
                        // excludedProperty is split on commas. With the default empty string the
                        // split yields one empty name, so only fields without a name are exempt.
                        ln.GetLines().Where(f=>excludedProperty.Split(',').Contains(f.GetValue("name", ""))==false)
                        .ForEach(k =>
                        {
                            // The ternary returns false when the item's base document type is
                            // an AR invoice, so no field is collected in that case.
                            if(item.GetValue<int>("BaseDocType", 0)!=CylaLia.WMS.API.Constants.WMSDocumentTypes.AR_Invoice?CylaLia.WMS.API.BusinessObjects.ItemLocationRestriction.CanEditItemTransactional(k,(prjCodeProp!=null)?prjCodeProp.Value:null):false)
                            {
                                // Each field to hide is recorded as its parents path, a colon,
                                // then "name=" and the field name. The later split on ':' divides
                                // it back into the path to walk and the property text to match.
                                removePaths.Add($"{k.GetParentsPath()}:name={k.GetValue<string>("name")}");
                            }
                        });
                        if (removePaths.Count > 0)
                        {
                            // The clone of the container is emptied, receives the surviving lines
                            // through GetLines, and replaces ClassicToAPI on the item.
                            var clone=itemHC.DeepCopy() as SubBusinessItemContainer;
                            clone.Clear();
                            removePaths.ForEach(k => 
                            {
                              var path=  k.Split(':');
                                // Along the recorded path, a node is switched off if it holds the
                                // property named by the second part, or if it has a "name" or
                                // "defaultValue" entry whose value equals that text.
                                itemHC.TraversePath(path[0], p => { if (p.ContainsProperty(path[1])) p.Activate(false); });
                                itemHC.TraversePath(path[0], p => { if ((p.GetValue("name", "").Equals("name") && p.GetValue("value", "").Equals(path[1])) || (p.GetValue("name", "").Equals("defaultValue") && p.GetValue("value", "").Equals(path[1]))) p.Activate(false); });
                                if(item.ContainsProperty(k)) item.SetValue(null,k);
                            });
                            // Deactivated properties and those flagged Deleted through
                            // BusinessPropertyState are physically removed before the lines are
                            // copied into the clone.
                            itemHC.BusinessProperties.RemoveAll(k=>!k.Activated || k.GetValue<int>("BusinessPropertyState",0)==(int)CylaLia.Core2.Data.MonoStateEnum.Deleted);
                            itemHC.GetLines(clone);
                            item.SetValue(clone,"ClassicToAPI");
                        }
                   
                        
                       ln.Activate(false);
                    }
                });
        }
     
        /// <summary>
        /// Removes dropdown entries whose value is PrjCode. For each match at position i, the
        /// callback looks back from i for the nearest Sequence and TableName properties. If the
        /// next sequence in that table holds more than one dropdown named in prjCodeProps, the
        /// first property there and the matched entry are activated again.
        /// </summary>
        private void RemoveRestrainedLinesFields(Model.BusinessItem.LicensePlatesBaseDocItem item, string[] prjCodeProps)
        {
            item.BusinessProperties.RemoveAllWhere(p => p.Name.Equals("ForDropDown", StringComparison.InvariantCultureIgnoreCase) && p.Value.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase), i =>
            {
                // Take(i + 1) followed by Reverse scans backwards from the matched entry. When no
                // Sequence lies before it, the first Sequence in the list is used.
                var pos = item.BusinessProperties.Take(i + 1).Reverse().FirstOrDefault(k => k.Name.Equals("Sequence")) as Model.BusinessItem.BusinessProperty;
                pos = pos ?? item.BusinessProperties.FirstOrDefault(k => k.Name.Equals("Sequence"));
                if (pos != null && pos.Activated)
                {
                    int srt = 0;
                    // A non-numeric Sequence value skips the reactivation. A Sequence of "4" makes
                    // the check look at properties with Sequence 5.
                    if (int.TryParse(pos.Value, out srt))
                    {
                        var tblNm = item.BusinessProperties.Take(i + 1).Reverse().FirstOrDefault(k => k.Name.Equals("TableName")) as Model.BusinessItem.BusinessProperty;
                        var tbl = item.BusinessProperties.Skip(i + 1).FirstOrDefault(k => k.Name.Equals("TableName")) as Model.BusinessItem.BusinessProperty;
                        // When a TableName follows the match, the one preceding it wins if it
                        // exists and is active.
                        if (tbl != null) tbl = tblNm != null && tblNm.Activated ? tblNm : tbl;
                        if(item.BusinessProperties.Where(j=> j.GetValue("Sequence",int.MinValue) == (srt + 1) &&  j.GetValue("TableName","").Equals(tbl.GetValue("TableName"))).Count(k => prjCodeProps.Contains(k.GetValue("ForDropDown", null))) > 1)
                        {
                            (item.BusinessProperties.FirstOrDefault(k => k.GetValue("Sequence", -1) == srt + 1 && k.GetValue("TableName", "").Equals(tbl.GetValue("TableName"))) as Model.BusinessItem.BusinessProperty).Activated = p.Activated = true;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// For each license plate, the plate-level item code is worked out only when the
        /// document-level constraints give no item code. Each line under the plate's container
        /// lines that has an ItemCode is then marked IsValid when its code equals that result.
        /// </summary>
        public void ValidatePopulateFields(List<LicensePlatesBaseDocItem> BaseDocumentItems, List<BusinessProperty> fromDoc1Constraints, Dictionary<string, SimpleBusinessItem> Refrences1StLevelCustomer, Dictionary<string, List<SimpleBusinessItem>> References2NdLevelShipTo)
        {
            BaseDocumentItems.ForEach(baseDocumentItem =>
            {
                baseDocumentItem.LicensePlates.ForEach(licensePlate =>
                {
                    var licensePlateItemCode = GetItemCodeFromRestrictions(fromDoc1Constraints, Refrences1StLevelCustomer, References2NdLevelShipTo);

                    if (String.IsNullOrEmpty(licensePlateItemCode))
                    {
                        var licensePlateDropDownItemCode = GetItemCodeFromLicensePlateConstraints(licensePlate, fromDoc1Constraints, Refrences1StLevelCustomer, References2NdLevelShipTo);
                        if (!String.IsNullOrEmpty(licensePlateDropDownItemCode))
                        {
                            var lines = licensePlate.GetValue<SubBusinessItemContainer>(CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName);

                            // TraversePath is called from the root "/", and lines with an empty
                            // ItemCode are left without an IsValid flag.
                            lines?.TraversePath("/", (k) =>
                            {
                                var itemCode = k.GetValue("ItemCode", "");
                                if (!String.IsNullOrEmpty(itemCode))
                                {
                                    var isValid = licensePlateDropDownItemCode.Equals(itemCode);
                                    k.SetValue(isValid, "IsValid");
                                }
                            });
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Finds the first ForDropDown entry valued ItemCodeMulti and returns the value of the
        /// property whose Sequence is five lower. A dropdown at Sequence 12 reads its value from
        /// Sequence 7.
        /// </summary>
        private string GetItemCodeFromRestrictions(List<BusinessProperty> restrictions, Dictionary<string, SimpleBusinessItem> refrences1StLevelCustomer, Dictionary<string, List<SimpleBusinessItem>> references2NdLevelShipTo)
        {
            var ItemRestriction = restrictions.Where(restrn => restrn.Name.Equals("ForDropDown") && restrn.Value.Equals("ItemCodeMulti", StringComparison.InvariantCultureIgnoreCase)).Select(hkey => restrictions.FirstOrDefault(rs => (rs.Sequence + 5).Equals(hkey.Sequence))).FirstOrDefault();
            var ItemRestrictionValue = ItemRestriction?.Value;
            // The value is passed by ref, so ExtractValueAndValidDB can replace it, but only when
            // both reference dictionaries are supplied. Otherwise the raw value, or null, is
            // returned.
            if (refrences1StLevelCustomer != null && references2NdLevelShipTo != null)
                DocumentsHandler.ExtractValueAndValidDB(ref ItemRestrictionValue, refrences1StLevelCustomer, references2NdLevelShipTo);
            return ItemRestrictionValue;
        }

        /// <summary>
        /// Returns an empty string when the plate has no Query or ItemCodeMulti properties.
        /// Otherwise the query-built filter is combined first with the document-level restriction
        /// and then with the plate's own restriction.
        /// </summary>
        private string GetItemCodeFromLicensePlateConstraints(SubBusinessItemContainer licensePlateContainer, List<BusinessProperty> fromDoc1Constraints, Dictionary<string, SimpleBusinessItem> refrences1StLevelCustomer, Dictionary<string, List<SimpleBusinessItem>> references2NdLevelShipTo)
        {
            var licensePlateItemCodeRestrictions = GetLicensePlateItemCodeRestrictions(licensePlateContainer.BusinessProperties);
            if (licensePlateItemCodeRestrictions.Length > 0)
            {
                var licensePlateDropDownItemCode = GetItemCodesFromDropDowns2ndLevelQuery(licensePlateItemCodeRestrictions);
                var innerItemCodeRestriction = GetItemCodeFromRestrictions(licensePlateContainer.BusinessProperties, refrences1StLevelCustomer, references2NdLevelShipTo);
                var itemCodeRestriction = GetItemCodeFromRestrictions(fromDoc1Constraints, refrences1StLevelCustomer, references2NdLevelShipTo);

                return AddToActualyRestricted(innerItemCodeRestriction, AddToActualyRestricted(itemCodeRestriction, licensePlateDropDownItemCode));
            }
            else return string.Empty;
        }

        /// <summary>
        /// Keeps properties named Query together with ItemCodeMulti dropdown entries, with names
        /// matched case-sensitively.
        /// </summary>
        private static BusinessProperty[] GetLicensePlateItemCodeRestrictions(List<BusinessProperty> restrictionsList)
        {
            return restrictionsList.Where(r => r.Name.Equals("Query") || (r.Name.Equals("ForDropDown") && r.Value.Equals("ItemCodeMulti", StringComparison.InvariantCultureIgnoreCase))).ToArray();
        }

        /// <summary>
        /// Builds a filter text for item codes from the first dropdown that has a matching query.
        /// Here the query sits five sequence positions after the dropdown, so a dropdown at 12
        /// pairs with the query at 17.
        /// </summary>
        private string GetItemCodesFromDropDowns2ndLevelQuery(BusinessProperty[] restrictions)
        {
            var queries = restrictions.Where(query => query.Name.Equals("Query"));
            var drop_downs = restrictions.Where(restrn => restrn.Name.Equals("ForDropDown") && restrn.Value.Equals("ItemCodeMulti", StringComparison.InvariantCultureIgnoreCase));
            var query_drop_down = drop_downs.Select(hkey => queries.FirstOrDefault(rs => (rs.Sequence - 5).Equals(hkey.Sequence))).FirstOrDefault(q => q != null);
            // The first character of TableName is dropped and "{1}" stays as literal text.
            // TableName "xT" with query value "Code" gives "[T].[Code] = '{1}'".
            var filters = (query_drop_down != null) ? string.Format("[{0}].[{1}] = '{2}'", query_drop_down.GetValue("TableName", "").Substring(1) ?? "", query_drop_down.Value, "{1}") : "";

            Model.SearchCriteria.SearchCriteria levelQuery = new Model.SearchCriteria.SearchCriteria();
            // QueryName is stripped of "[query/" and "]" before being deserialized as search
            // criteria. Without a paired query, null is passed, and unless it deserializes the
            // result is null.
            if (CriteriaTools.TryDeSerializeSearchCriteria(query_drop_down?.GetValue("QueryName", "").Replace("[query/", "").Replace("]", ""), out levelQuery))
            {
                var items = levelQuery.Conditions.Where(prop => prop.Alias.Contains("ItemCode"));
                // Conditions whose alias contains ItemCode become quoted comparisons joined with "
                // or " and are added to the filter.
                if (items.Any()) filters = AddToActualyRestricted(filters, items.Select(k => $"'{k.Alias}' {k.Operation} '{k.Value}'").Aggregate((prev, next) => prev + " or " + next));

                // The result has the shape "[alias].* FROM [table] WHERE filter", with every
                // single quote turned into a double quote.
                string itemCodeFilter = (!string.IsNullOrEmpty(filters)) ? $"[{levelQuery.SelectAlias}].* FROM [{levelQuery.SelectTableName}] WHERE {filters}".Replace("'", "\"") : null;
                if (!string.IsNullOrEmpty(itemCodeFilter)) return itemCodeFilter;
            }
            return null;
        }

        /// <summary>
        /// Returns the collection passed in, unchanged.
        /// </summary>
        public IEnumerable<IDocumentData> getConstraintCollection(IEnumerable<IDocumentData> ConstraintsCollection, Dictionary<string, SimpleBusinessItem> Refrences1StLevelCustomer, Dictionary<string, List<SimpleBusinessItem>> References2NdLevelShipTo)
        {
            return ConstraintsCollection;
        }
        public IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> NotOpen(IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> set)
        {
            // Lines with zero or negative open quantity are dropped.
            return set.Where(k => k.OpenQty > 0.0);
        }
        public IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> CheckOnPrjCodePropertyName(IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> set)
        {
            // Lines are merged by the PrjCode property through DataAggregator, and the merged
            // totals are returned.
            var dataAggregator = new DataAggregator<GeneralBaseDocLineData>(set, "PrjCode",
                (first, oth) =>
                {
                    if (oth.PrjCode != null)
                    {
                        // Entries grouped under one project code add up their open quantities.
                        // Project codes from other lines are appended with ';' and skipped if
                        // already listed. A null PrjCode on the other entry adds only its open
                        // quantity.
                        if (first.LineNum != oth.LineNum)
                            if (!first.PrjCode.ParseToListString().Contains(oth.PrjCode)) first.PrjCode += ($";{oth.PrjCode}");
                    }
                    first.OpenQty += oth.OpenQty;
                    return first;
                });

            return dataAggregator.Totals;
        }

        public IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> CheckOnPrjCodePropertyNameFilter(IEnumerable<CylaLia.WMS.API.BusinessObjects.BaseDocuments.GeneralBaseDocLineData> set)
        {
            // Keeps lines with open quantity and orders them by project code, item code, draft
            // use, UoM ratio descending, unit price, UoM and delivery sequence.
            return set.Where(k => k.OpenQty > 0.0)
                .OrderBy(k => k.PrjCode)
                .ThenBy(k => k.ItemCode)
                .ThenBy(k => k.UseDrafts)
                .ThenByDescending(k => k.InventoryUoMMultiplier = (k.InventoryUoMMultiplier <= 0 ? 1m : k.InventoryUoMMultiplier) / ((k.UoMMultiplier == 0 || k.UoMMultiplier < 0 ? 1m : k.UoMMultiplier)))
                .ThenBy(k => k.UnitPrice)
                .ThenBy(k => k.UoM)
                .ThenBy(k => k.DeliverySequence);
        }

        public IEnumerable<LicensePlatesBaseDocItem> ModifyLicensePlateBasedOnBaseDocumentLinesItem(BaseDocumentItem item, IEnumerable<LicensePlatesBaseDocItem> licensePlatesBaseDocItems)
        {
            foreach (var licensePlatesBaseDocItem in licensePlatesBaseDocItems)
            {
                // Only the first plate that is not deleted is adjusted. On its container lines, a
                // QuantityToPick below QuantityPicked is raised to match, so 2 to pick with 5
                // picked becomes 5.
                if (((IList<CylaLia.Core2.Data.IDataObject>)licensePlatesBaseDocItem.LicensePlates).Any(k => (k.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) != (int)CylaLia.Core2.Data.MonoStateEnum.Deleted)))
                {
                    ((LicensePlates)((IList<CylaLia.Core2.Data.IDataObject>)licensePlatesBaseDocItem.LicensePlates).FirstOrDefault(k => k.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) != (int)CylaLia.Core2.Data.MonoStateEnum.Deleted))
                        .GetValue<SubBusinessItemContainer>(CylaLia.Core2.Data.DocumentData.ContainerLinesPropertyName)
                        .GetLines()
                        .Where(l => l.GetValue<int>("QuantityToPick") < l.GetValue<int>("QuantityPicked"))
                        .ExecuteOnEveryLineItem(l => l.SetValue(l.GetValue<int>("QuantityPicked"), "QuantityToPick"));
                }
            }
            // If any item has plates, items without plates are dropped. Deleted items survive only
            // while their first non-deleted plate still has container lines. The closure still
            // sees the original sequence because ToList runs before the reassignment.
            licensePlatesBaseDocItems = licensePlatesBaseDocItems.Where(k => !(licensePlatesBaseDocItems.Any(l => ((IList)l.LicensePlates).Count > 0) && ((IList)k.LicensePlates).Count == 0))
                .Where(k => k.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) != (int)CylaLia.Core2.Data.MonoStateEnum.Deleted || ((LicensePlates)((IList<CylaLia.Core2.Data.IDataObject>)k.LicensePlates).FirstOrDefault(l => l.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) != (int)CylaLia.Core2.Data.MonoStateEnum.Deleted))?.ContainerLines?.GetLines()?.Count() > 0)
                 .OrderBy(k => ((LicensePlates)((IList<CylaLia.Core2.Data.IDataObject>)k.LicensePlates).FirstOrDefault(l => l.GetValue<bool>("Status") == false && l.GetValue<int>(CylaLia.Core2.Data.DocumentData.LineMonoStatePropertyName) != (int)CylaLia.Core2.Data.MonoStateEnum.Deleted)).NumberOfItems==0)
                 .ThenBy(k => ((LicensePlates)((IList<CylaLia.Core2.Data.IDataObject>)k.LicensePlates).FirstOrDefault(l => l.GetValue<bool>("Status") == false)).DistributionRule).ToList();

            // Items without plates are excluded from the returned sequence.
            return licensePlatesBaseDocItems.Where(k => ((IList)k.LicensePlates).Count > 0);
        }
    }
}
