/*
 * Turns loosely typed business-item containers into typed pick, batch and serial/lot storage
 * objects. The two private converters read a PickItem's pack lines, filter them by item type and
 * by which named properties are present, and project what remains into pick lines with per-bin
 * lists or into batch lines. GrupuSerialLotsStorageData first reduces serial and lot rows to
 * distinct number entities, then builds one storage record per input row and links it to an entity
 * by DistNumber. ConvertLogicParamData wraps a property sequence in a LogicParamsData, and no
 * state is shared between the methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using CylaLia.WMS.API.BusinessObjects.UDO;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Produces one PickItemLine per LineId, in ascending LineId order, from "PU" and "SU" pack
        /// lines that have a BinAbs property with a value of zero or less and a positive Quantity.
        /// </summary>
        private List<PickItemLine> ConvertPickItemLines(PickItem pickItem)
        {
            var lines = pickItem.PackLines as Structures;

            // Declaring the range variable as SubBusinessItemContainer makes the query cast every
            // pack line to that type. The Exists test comes before GetValue, so lines with no
            // BinAbs property are dropped rather than read.
            return (from SubBusinessItemContainer line in lines
                    where line.ItemType == "PU" || line.ItemType == "SU"
                    where line.Properties.Exists(z => z.Name.EqualsICIC("BinAbs")) && line.GetValue<int>("BinAbs") <= 0
                    where line["Quantity"] > 0
                    group line by line.GetValue<int>("LineId")
                        into grp orderby grp.Key
                        select new DataAggregator<SubBusinessItemContainer>(grp.First(), grp.ToArray())
                        into pickList
                        select new PickItemLine()
                        {
                            // Because the key is the group's first line, this LineId always equals
                            // the group key.
                            LineId = pickList.Key.GetValue<int>("LineId"),
                            PickList = pickList.Select(b => new PickItemLinePickList()
                            {
                                SBO_BinAbsEntry = b.GetValue<int>("BinAbsEntry"),
                                Quantity = b.GetValue<double>("Quantity")
                            }).ToList()
                        }).ToList();

        }

        /// <summary>
        /// Keeps "PA" pack lines that have an AbsEntry property, a positive Quantity and at least
        /// one of seven serial/lot attribute properties, and maps each to a batch line.
        /// </summary>
        private List<PickItemLineBatch> ConvertBatchLines(PickItem pickItem)
        {
            var lines = pickItem.PackLines as Structures;

            // The inner query counts attribute names, matched case-insensitively, so a line
            // carrying only DistNumber and AbsEntry but none of the seven attributes is excluded.
            return (from SubBusinessItemContainer line in lines where line.ItemType == "PA" where line.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) where line.GetValue<double>("Quantity") > 0 where (from n in line.Properties where n.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase) || n.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase) select true).Count() != 0 select line).Select(pi => new PickItemLineBatch()
                    {
                        // DistNumber and BaseLineNumber are read without being checked by the
                        // filter above.
                        BatchNumber = pi.GetValue<string>("DistNumber"),
                        BaseLineNumber = pi.GetValue<int>("BaseLineNumber"),
                        Quantity = pi.GetValue<double>("Quantity"),
                        AbsEntry = pi.GetValue<int>("AbsEntry"),
                        ItemCode = pi.ItemCode
                    }).ToList();



        }

        public CylaLia.WMS.API.DocumentQueries.SerialLotsStorageData GrupuSerialLotsStorageData(CylaLia.WMS.API.DocumentQueries.IDocumentSerialLotsStorageData documentSerialLotsStorageData)
        {


            // Grouping on the anonymous key removes duplicates, because anonymous types compare
            // all three fields. Three serial rows with SysNumber 5, DistNumber "A" and ItemCode
            // "X" yield a single key.
            var serials = from ser in documentSerialLotsStorageData.SerialData
                          group ser by new { ser.SysNumber, ser.DistNumber, ser.ItemCode }
                              into grp
                              select grp.Key;

            var lots = from lot in documentSerialLotsStorageData.LotData
                       group lot by new { lot.SysNumber, lot.DistNumber, lot.ItemCode }
            into grp
                       select grp.Key;

            // ToArray runs the grouping once, so the FirstOrDefault lookups in the loops below
            // search a fixed array instead of re-grouping on every call.
            var retSerials = serials.Select(ser => new CylaLia.WMS.API.BusinessObjects.Entities.DocSerial()
            {
                SysNumber = ser.SysNumber,
                ItemCode = ser.ItemCode,
                DistNumber = ser.DistNumber

            }).ToArray();

            var retlots = lots.Select(ser => new CylaLia.WMS.API.BusinessObjects.Entities.DocLot()
            {
                SysNumber = ser.SysNumber,
                ItemCode = ser.ItemCode,
                DistNumber = ser.DistNumber

            }).ToArray();

            List<SerialLotsStorageItemData> serialItems = new List<SerialLotsStorageItemData>();
            // One storage record is added for every serial row, including rows that share an
            // entity with an earlier row.
            foreach (var item in documentSerialLotsStorageData.SerialData)
            {

                var serialBlItem =
                item.BusinessItem.SubBusinessItems.Select(bi => new SerialLotsStorageItemData.StorageSerialItemData(new SerialItemData.SerialAttributes()
                {
                    MnfSerial = bi.GetValue<string>("MnfSerial"),
                    LotNumber = bi.GetValue<string>("LotNumber"),
                    VendorMnfDate = bi.GetValue<DateTime?>("VendorMnfDate"),
                    MnfDate = bi.GetValue<DateTime?>("MnfDate"),
                    ExpiryDate = bi.GetValue<DateTime?>("ExpiryDate"),
                    ExpDate = bi.GetValue<DateTime?>("ExpDate"),
                    InDate = bi.GetValue<DateTime?>("InDate")
                })
                {
                    BusinessItem = bi

                })
                .ToArray();

                // The entity lookup matches on DistNumber alone, so when two items share a
                // DistNumber the first entity in the array is used. When nothing matches, null is
                // passed to StorageData. The string cast throws InvalidCastException if the header
                // value is a non-string object.
                serialItems.Add(new SerialLotsStorageItemData(new StorageData(retSerials.FirstOrDefault(rr => rr.DistNumber == (string)item.BusinessItem.Header["DistNumber"]))
                {
                    Quantity = item.Quantity,
                    AbsEntry = item.AbsEntry,
                    Comments = item.Comments,
                    StorageType = item.StorageType,
                    StorageAbsEntry = item.StorageAbsEntry,
                    StorageId = item.StorageId,
                    StorageCode = item.StorageCode,
                    SysNumber = item.BusinessItem.Header["SysNumber"].ParseToInt(),
                    ItemCode = item.BusinessItem.Header["ItemCode"].ParseToString(),
                    WhsCode = item.BusinessItem.Header["WhsCode"].ParseToString()
                })
                {
                    // IsNew is set on the outer SerialLotsStorageItemData, not on the StorageData
                    // it wraps.
                    IsNew = item.IsNew
                }
                );

            }


            List<SerialLotsStorageItemData> lotItems = new List<SerialLotsStorageItemData>();
            // Lot rows follow the same steps as serial rows, but DistNumber is resolved against
            // the lot entities.
            foreach (var item in documentSerialLotsStorageData.LotData)
            {
                var serialBlItems = item.BusinessItem.SubBusinessItems.Select(bi => new SerialLotsStorageItemData.StorageSerialItemData(new SerialItemData.SerialAttributes()
                {
                    MnfSerial = bi.GetValue<string>("MnfSerial"),
                    LotNumber = bi.GetValue<string>("LotNumber"),
                    VendorMnfDate = bi.GetValue<DateTime?>("VendorMnfDate"),
                    MnfDate = bi.GetValue<DateTime?>("MnfDate"),
                    ExpiryDate = bi.GetValue<DateTime?>("ExpiryDate"),
                    ExpDate = bi.GetValue<DateTime?>("ExpDate"),
                    InDate = bi.GetValue<DateTime?>("InDate")
                })
                {
                    BusinessItem = bi

                })
                    .ToArray();


                lotItems.Add(new SerialLotsStorageItemData(new StorageData(retlots.FirstOrDefault(rr => rr.DistNumber == (string)item.BusinessItem.Header["DistNumber"]))
                {
                    Quantity = item.Quantity,
                    AbsEntry = item.AbsEntry,
                    Comments = item.Comments,
                    StorageType = item.StorageType,
                    StorageAbsEntry = item.StorageAbsEntry,
                    StorageId = item.StorageId,
                    StorageCode = item.StorageCode,
                    SysNumber = item.BusinessItem.Header["SysNumber"].ParseToInt(),
                    ItemCode = item.BusinessItem.Header["ItemCode"].ParseToString(),
                    WhsCode = item.BusinessItem.Header["WhsCode"].ParseToString()
                })
                {
                    IsNew = item.IsNew
                });
            }



            // The arguments are passed in a fixed order: serial entities, lot entities, serial
            // storage records, then lot storage records.
            return new SerialLotsStorageData(retSerials, retlots, serialItems.ToArray(), lotItems.ToArray());
        }

        /// <summary>
        /// The sequence is materialized with ToList before AddData receives it, so a lazy sequence
        /// is enumerated exactly once. A null argument makes ToList throw ArgumentNullException.
        /// </summary>
        public LogicParamsData ConvertLogicParamData(IEnumerable<BusinessProperty> logicParams)
        {
            var lgPram = new LogicParamsData();
            lgPram.AddData(logicParams.ToList());
            return lgPram;
        }
    }
}
