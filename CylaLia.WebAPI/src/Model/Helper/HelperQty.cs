/*
 * Works out and sets quantity values for one item on a business item, using the shared business
 * properties and a warehouse connection. The constructor stores the item, its context and many
 * option flags. SetQuantityProperty then picks one of two ways to fill the quantities, depending
 * on whether SU options are hidden. GetTotalItemQutantity adds the quantity held without SU to the
 * quantity held in SU.
 */
using System;
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.Base.Extensions;


namespace CylaLia.WebAPI.Model.Helper
{
    partial class HelperQty
    {
        /// <summary>
        /// Filled in the constructor from the connection.
        /// </summary>
        private CylaLia.Tools.Translations.Translator _translator = null;

        private CylaLia.WebAPI.Model.BusinessItem.BusinessItem Value { get; set; }
        private BusinessProperties Props { get; set; } 
        private CylaLia.Connection.WMSConnection Conn { get; set; }
        private string ItemCode { get; set; }
        private string UoM { get; set; }
        private Int32 WMSLineNum { get; set; }        
        /// <summary>
        /// Fixed set of seven quantity property names, built in the constructor.
        /// </summary>
        private List<string> PropertyList { get; set; }
        private List<LicensePlate> ListSU { get; set; }
        private Int32 BaseDocEntry { get; set; }
        private Boolean DoNotUseSelected { get; set; }
        private Boolean AllowNegativeQuantity { get; set; }
        private Boolean DoNotUseQtyWithoutSU { get; set; }
        private Boolean UseWMSLineNumInSU { get; set; }
        private Boolean ForceUseOpenQuantity { get; set; }
        /// <summary>
        /// When null, SetQuantityProperty reads the HideSUOptions setting from custom configuration
        /// instead.
        /// </summary>
        private bool? StatusHideSUOptions { get; set; }
        private bool CompletedWhenOpenQuantityIsZero { get; set; }

        /// The same, named with the calling type.
        public HelperQty(Type caller, BusinessItem.BusinessItem value, BusinessItem.BusinessProperties props, CylaLia.Connection.WMSConnection conn, string itemCode, Int32 wmsLineNum = -1)
            : this(value, props, conn, itemCode, wmsLineNum) { }

        /// <summary>
        /// A value of -1 for wmsLineNum or baseDocEntry is the default when no line or base
        /// document is given. The connection is also used to get the translator, so it must be
        /// supplied.
        /// </summary>
        public HelperQty(BusinessItem.BusinessItem value, BusinessItem.BusinessProperties props, CylaLia.Connection.WMSConnection conn,
            string itemCode,
            Int32 wmsLineNum = -1, List<LicensePlate> listSU = null, 
            Int32 baseDocEntry = -1, Boolean doNotUseSelected = false,
            string uom = "", Boolean allowNegativeQuantity = false,
            Boolean doNotUseQtyWithoutSU = false,
            Boolean useWMSLineNumInSU = true, Boolean forceUseOpenQuantity = false,
            bool? statusHideSUOptions = null, bool completedWhenOpenQuantityIsZero=false,
            bool onVirtual = false, bool setProperty = true, bool isReference = false, bool checkForItemConfiguration = false,
            DeliverySUMaterialReservationLevel reservationLevel = DeliverySUMaterialReservationLevel.Default, bool delayBinAbsLoad = false)
        {
            this.Value = value;
            this.Props = props;
            this.Conn = conn;
            this.ItemCode = itemCode;
            this.UoM = uom;
            this.WMSLineNum = wmsLineNum;
            this.ListSU = listSU;
            // The same list is rebuilt for every instance and is not taken from a parameter.
            this.PropertyList = new List<string> { "QtyWithoutSU","QtyWithSU","QtyShowSU","DisplayQty","SAPDisplayQty","Completed","QtyInSU"};
            this.BaseDocEntry = baseDocEntry;
            this.DoNotUseSelected = doNotUseSelected;
            this.AllowNegativeQuantity = allowNegativeQuantity;
            this.DoNotUseQtyWithoutSU = doNotUseQtyWithoutSU;
            this.UseWMSLineNumInSU = useWMSLineNumInSU;
            this.ForceUseOpenQuantity = forceUseOpenQuantity;
            this.CompletedWhenOpenQuantityIsZero = completedWhenOpenQuantityIsZero;
            this._translator = conn.Translator();
            this.StatusHideSUOptions = statusHideSUOptions;
        }

        /// <summary>
        /// The SU count that GetQtyWithSU returns through qtyInSU is dropped. Only the two
        /// quantities are added, so 3 without SU plus 5 with SU gives 8.
        /// </summary>
        public double GetTotalItemQutantity(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value,string itemCode="")
        {
            double qtyInSU = 0;
            double qtyWOSU = GetQtyWithoutSU(value,itemCode);
            double qtyWithSU = GetQtyWithSU(value,ref qtyInSU,itemCode);
            return qtyWOSU + qtyWithSU;
        }     

        /// Gives back the helper, so SetQuantityInSU can follow.
        public HelperQty SetQuantityProperty()
        {
            // If the item, the properties or the item code is missing, nothing is set, but the
            // helper is still returned.
            if (Value != null && Props != null && !string.IsNullOrEmpty(ItemCode))
            {
                // A value given to the constructor wins over the configuration reading.
                bool hideSUOptions = StatusHideSUOptions.HasValue ? StatusHideSUOptions.Value : CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(Conn).ReadBoolValue("HideSUOptions");
                if (hideSUOptions)
                    SetEmptyQuantityIfHideSUOptions();
                else
                    SetQuantityIfShowSUOptions();
            }
            return this;
        }
    }
}
