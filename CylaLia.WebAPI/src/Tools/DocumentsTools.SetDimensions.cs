/*
 * Fills the accounting dimension fields on document lines and stock transfer lines for a WMS line
 * item. Each public SetDimensions overload first runs its matching SetDimensionsSQL. When the
 * ManagerEnableDimensionsSQL setting is on and the DimensionsManager lists the transaction, that
 * method copies non-empty looked-up values into the line. The overload then walks the item's
 * properties, and any non-null OcrCode value (plus CogsOcrCo for document lines) overwrites what
 * the lookup set. Property values therefore take precedence over lookup values, and lookup values
 * over whatever the line already held.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;

using CylaLia.WMS.API.Tools;

using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Documents;
using CylaLia.Connection;
using CylaLia.Configuration;
using Newtonsoft.Json;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Dimensions;

#endregion using

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {

        #region setDimensions


        /// <summary>
        /// Sets the five costing codes and five COGS costing codes on a document line, plus the
        /// project code when the lookup supplies one; the transaction passed in selects which
        /// lookup rules apply.
        /// </summary>
        public static void SetDimensions(Document_Lines lines, WMSConnection conn, SubBusinessItemContainer line, TransactionWMS transactionWMS)
        {
            // Runs before the property loops so that explicit property values overwrite lookup
            // results; swapping the order would let the lookup replace values the caller supplied.
            SetDimensionsSQL(lines, conn, line, transactionWMS);

            // The prefix match is case-insensitive and collects every property starting with
            // OcrCode, but only the exact names OcrCode1 through OcrCode5 are mapped below; a name
            // such as OcrCode6 passes this filter and is then ignored.
            IEnumerable<BusinessProperty> props = line.Properties.Where(pr => pr.Name.StartsWith("OcrCode", StringComparison.InvariantCultureIgnoreCase)); //There can be any number of custom fields
            if (props == null)
                return;

            foreach (BusinessProperty p in props)
            {
                // A null value leaves whatever the lookup or the line already held. An empty
                // string is not null, so it is assigned and clears the field, unlike the lookup
                // path, which skips empty results.
                if (p.Value == null)//if value is null "set default value from dimensions"
                    continue;

                // Example: properties OcrCode1 = "A" and ocrcode2 = null give CostingCode = "A"
                // and leave CostingCode2 as the lookup set it. If the same name appears twice, the
                // later property in the list wins because each match overwrites.
                if (p.Name.Equals("OcrCode1", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.CostingCode = p.Value;
                }

                if (p.Name.Equals("OcrCode2", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.CostingCode2 = p.Value;
                }
                if (p.Name.Equals("OcrCode3", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.CostingCode3 = p.Value;
                }
                if (p.Name.Equals("OcrCode4", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.CostingCode4 = p.Value;
                }
                if (p.Name.Equals("OcrCode5", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.CostingCode5 = p.Value;
                }
            }

            // A second pass for the COGS codes: CogsOcrCo1 to CogsOcrCo5 map to COGSCostingCode to
            // COGSCostingCode5, with the same null and case rules as the first pass.
            props = line.Properties.Where(pr => pr.Name.StartsWith("CogsOcrCo", StringComparison.InvariantCultureIgnoreCase)); //There can be any number of custom fields
            if (props == null)
                return;

            foreach (BusinessProperty p in props)
            {
                if (p.Value == null)//if value is null "set default value from dimensions"
                    continue;

                if (p.Name.Equals("CogsOcrCo1", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.COGSCostingCode = p.Value;
                }

                if (p.Name.Equals("CogsOcrCo2", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.COGSCostingCode2 = p.Value;
                }
                if (p.Name.Equals("CogsOcrCo3", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.COGSCostingCode3 = p.Value;
                }
                if (p.Name.Equals("CogsOcrCo4", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.COGSCostingCode4 = p.Value;
                }
                if (p.Name.Equals("CogsOcrCo5", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.COGSCostingCode5 = p.Value;
                }
            }
        }

        /// <summary>
        /// Stock transfer variant: dimensions land in DistributionRule to DistributionRule5, and
        /// there is no COGS pass.
        /// </summary>
        public static void SetDimensions(StockTransfer_Lines lines, WMSConnection conn, SubBusinessItemContainer line, TransactionWMS transactionWMS)
        {

            // The lookup runs for TransactionWMS.wTransferBinAction, so the rules configured for
            // that transaction decide what is prefilled before the properties overwrite it.
            SetDimensionsSQL(lines, conn, line, TransactionWMS.wTransferBinAction);

            IEnumerable<BusinessProperty> props = line.Properties.Where(pr => pr.Name.StartsWith("OcrCode", StringComparison.InvariantCultureIgnoreCase)); //There can be any number of custom fields
            if (props == null)
                return;

            foreach (BusinessProperty p in props)
            {
                // Null values are skipped so the lookup result stays; OcrCode1 through OcrCode5
                // map to DistributionRule through DistributionRule5.
                if (p.Value == null)//if value is null "set default value from dimensions"
                    continue;

                if (p.Name.Equals("OcrCode1", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.DistributionRule = p.Value;
                }

                if (p.Name.Equals("OcrCode2", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.DistributionRule2 = p.Value;
                }
                if (p.Name.Equals("OcrCode3", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.DistributionRule3 = p.Value;
                }
                if (p.Name.Equals("OcrCode4", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.DistributionRule4 = p.Value;
                }
                if (p.Name.Equals("OcrCode5", StringComparison.InvariantCultureIgnoreCase))
                {
                    lines.DistributionRule5 = p.Value;
                }
            }
        }


        /// <summary>
        /// Prefills a document line from the dimensions lookup with eleven reads (five dimensions,
        /// five COGS dimensions and the project). Each value is written only when non-empty, so an
        /// empty result keeps the line's existing value.
        /// </summary>
        private static void SetDimensionsSQL(Document_Lines lines, WMSConnection conn, SubBusinessItemContainer line, TransactionWMS transactionWMS)
        {
            // The lookup is off unless the ManagerEnableDimensionsSQL setting reads true for this
            // connection; otherwise nothing on the line changes.
            if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerEnableDimensionsSQL"))
                return;
            DimensionsManager manager = DimensionsManager.Manager;
            // Only transactions present as a key in the manager's ListTransaction get a lookup;
            // any other transaction returns with the line untouched.
            if (!manager.ListTransaction.Exists(prp => prp.Key == transactionWMS))
                return;

            // Each read passes the same connection, item and transaction and differs only in the
            // dimension type requested.
            string value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension1);
            if (!string.IsNullOrEmpty(value))
                lines.CostingCode = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension2);
            if (!string.IsNullOrEmpty(value))
                lines.CostingCode2 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension3);
            if (!string.IsNullOrEmpty(value))
                lines.CostingCode3 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension4);
            if (!string.IsNullOrEmpty(value))
                lines.CostingCode4 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension5);
            if (!string.IsNullOrEmpty(value))
                lines.CostingCode5 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.CogsDimension1);
            if (!string.IsNullOrEmpty(value))
                lines.COGSCostingCode = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.CogsDimension2);
            if (!string.IsNullOrEmpty(value))
                lines.COGSCostingCode2 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.CogsDimension3);
            if (!string.IsNullOrEmpty(value))
                lines.COGSCostingCode3 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.CogsDimension4);
            if (!string.IsNullOrEmpty(value))
                lines.COGSCostingCode4 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.CogsDimension5);
            if (!string.IsNullOrEmpty(value))
                lines.COGSCostingCode5 = value;
            // Project is read last and fills ProjectCode; neither property pass in SetDimensions
            // touches ProjectCode, so this lookup value is final.
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Project);
            if (!string.IsNullOrEmpty(value))
                lines.ProjectCode = value;
        }


        /// <summary>
        /// Uses the same gating as the document-line version, but reads only the five dimensions
        /// and the project, into DistributionRule to DistributionRule5 and ProjectCode; COGS types
        /// are not requested.
        /// </summary>
        private static void SetDimensionsSQL(StockTransfer_Lines lines, WMSConnection conn, SubBusinessItemContainer line, TransactionWMS transactionWMS)
        {
            if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerEnableDimensionsSQL"))
                return;
            DimensionsManager manager = DimensionsManager.Manager;
            if (!manager.ListTransaction.Exists(prp => prp.Key == transactionWMS))
                return;

            string value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension1);
            if (!string.IsNullOrEmpty(value))
                lines.DistributionRule = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension2);
            if (!string.IsNullOrEmpty(value))
                lines.DistributionRule2 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension3);
            if (!string.IsNullOrEmpty(value))
                lines.DistributionRule3 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension4);
            if (!string.IsNullOrEmpty(value))
                lines.DistributionRule4 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Dimension5);
            if (!string.IsNullOrEmpty(value))
                lines.DistributionRule5 = value;
            value = manager.ReadDimensionValue(conn, line, transactionWMS, DimensionsTypeEnum.Project);
            if (!string.IsNullOrEmpty(value))
                lines.ProjectCode = value;
        }
        #endregion setDimensions

    }
}
