/*
 * Reads and changes a manufacturing order through UdoBean's field helpers, maps its status codes
 * to ManufacturingOrderStatus, and keeps one line cursor until GetByKey loads another order.
 */
using System;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Enumerators;

namespace CylaLia.ProcessForce.API.Documents.ManufacturingOrder
{
    /// A manufacturing order of the add-on (@CT_PF_OMOR) and its lines.
    public class ManufacturingOrderDocument : UdoBean, IManufacturingOrder
    {
        /// <summary>
        /// Positions match the enum: a stored "ST" reads as index 1, tStarted, and setting tClosed
        /// (3) writes "C".
        /// </summary>
        private static readonly string[] StatusCodes = { "RL", "ST", "PF", "C" };
        private ManufacturingOrderItems items;

        public ManufacturingOrderDocument(WMSConnection conn) : base(conn, "CT_PF_OMOR") { }

        public string U_ItemCode => Get();
        public string U_Warehouse => Get();
        public double U_PlannedQty => Number();
        /// <summary>
        /// A code not in the list gives IndexOf -1, which is none of the named statuses.
        /// </summary>
        public ManufacturingOrderStatus U_Status { get => (ManufacturingOrderStatus)Array.IndexOf(StatusCodes, Get()); set => Set(StatusCodes[(int)value]); }
        public ManufacturingOrderItems Items => items ?? (items = new ManufacturingOrderItems(this));

        protected override void Loaded() => items = null;
    }
}
