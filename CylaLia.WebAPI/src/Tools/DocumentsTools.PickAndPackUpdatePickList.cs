/*
 * Copies picked quantities from incoming business item lines onto a pick list's lines. For each
 * pick list line it finds the incoming line with the same PickLineNum and sets the picked
 * quantity. It then adds batch, serial or plain bin allocations, depending on the line's Type.
 * Quantities are scaled by NumPerMsr when the sales unit setting applies. SetCurrentLine selects
 * the pick list line that every later property write changes.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using CylaLia.WebAPI.Tools.Extensions;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools {
  internal partial class DocumentsTools : IPickAndPackDocumentsTools {

    internal partial class PickAndPack {
      public void UpdatePickList(WMSConnection conn, PickLists_Lines pickListLines, SubBusinessItemContainers lines) {

        var c = pickListLines.Count;
        var isAllowEmptyBin = conn.IsAllowPickListWithEmptyBinLocation();

        for (int i = 0; i < c; i++) {
          pickListLines.SetCurrentLine(i);
          var pickListLineNum = pickListLines.LineNumber;
          // A pick list line with no incoming match keeps its values; if several lines match, only
          // the first is used.
          var line = lines.FirstOrDefault(prp => prp.Properties["PickLineNum"] == pickListLineNum);
          if (line == null) continue;

          string type = line.Properties["Type"];
          // Conversion applies only when the configuration flag is on, the item is not
          // catch-weight, and the line's UoM differs from the inventory UoM; otherwise the factor
          // stays 1.
          var useUoM = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument")
                       && !conn.IsCatchWeightItem((string)line.Properties["ItemCode"])
                       && !((string)line["UoM"]).EqualsICIC(conn.GetInventoryUoM((string)line.Properties["ItemCode"]));
          // NumPerMsr defaults to 1 when absent.
          var multiplyUoM = useUoM ? 1.0 * line.GetValue("NumPerMsr", 1d) : 1.0;
          var whsCode = (string)line["whsCode"];
          bool isBinEnabledInWhs = conn.BinEnabled(whsCode);
          // True only when a MngMethod property exists and equals "R"; this flag is passed to the
          // serial handling below.
          var releaseMethod = line.Properties.Exists(z => z.Name.EqualsICIC("MngMethod")) && line.Properties["MngMethod"].Equals("R");

          double quantityInDocument = line.SubLines.Sum(prp => (double)prp.Properties["Quantity"]);
          // The summed quantity is in the unit of the line; like the batch and bin quantities it
          // is converted with multiplyUoM, e.g. 2 picked with NumPerMsr 12 gives 24.
          var qty = GetSAPRounded(quantityInDocument * multiplyUoM);
          pickListLines.PickedQuantity = qty;

          if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) {
            var batchNumbers = pickListLines.BatchNumbers;
            foreach (var subLine in line.SubLines) {
              // The returned batch index links the bin entry added below to this batch.
              var bnIndex = AddOrUpdateBatchToLine(batchNumbers, subLine, multiplyUoM, true);
              var lineId = (int)subLine["LineId"];
              // Bin allocations belong to a sub line through LineId; the first one's bin is used
              // with the summed quantity of all of them.
              var binInLine = line.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);
              if (binInLine.Count() > 0)
                AddOrUpdateBinEntryForBatchOrSerialOnDocument(pickListLines, binInLine.First().GetValue<int>("BinAbsEntry"), binInLine.Sum(b => b.GetValue<double>("Quantity") * multiplyUoM), bnIndex);
            }
          } else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase)) {
            var serialNumbers = pickListLines.SerialNumbers;

            var doc = line.Properties.Exists(z => z.Name.EqualsICIC("MngMethod")) && line.Properties.Exists(z => z.Name.EqualsICIC("IssuePriBy")) && line.Properties["MngMethod"].Equals("R");
            // Requires IssuePriBy equal to 1 on top of the release method check.
            var manageMethodOnReleaseOnly = doc && line.Properties["IssuePriBy"].Equals(1);
            foreach (var sLine in line.SubLines) {
              int newTransId = -1;
              // For release-only items in bin-enabled warehouses, a sub line without a system
              // number (SysNumber <= 0) adds no serial. newTransId then stays -1 and is passed on
              // to the bin entry.
              if (!(manageMethodOnReleaseOnly && isBinEnabledInWhs && sLine.GetValue<int>("SysNumber") <= 0))
                newTransId = AddOrUpdateSerialToLine(conn, (string)line["ItemCode"], serialNumbers, sLine, manageMethodOnReleaseOnly: releaseMethod);
              var lineId = (int)sLine["LineId"];
              var binInLine = line.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);

              if (binInLine.Count() > 0)
                AddOrUpdateBinEntryForBatchOrSerialOnDocument(pickListLines, binInLine.First().GetValue<int>("BinAbsEntry"), binInLine.Sum(b => b.GetValue<double>("Quantity")), newTransId);

            }
          } else {
            // Items with neither batches nor serials get one bin entry per allocation, each scaled
            // by multiplyUoM.
            foreach (var binAllocation in line.BinAllocations) {
              AddOrUpdateBinEntryForNoneItemOnDocument(pickListLines, binAllocation.GetValue<int>("BinAbsEntry"), binAllocation.GetValue<double>("Quantity") * multiplyUoM);
            }
          }

        }
      }

    }

  }
}
