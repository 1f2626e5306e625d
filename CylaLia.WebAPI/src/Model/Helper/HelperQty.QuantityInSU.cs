/*
 * Computes a quantity in SU for the helper's Value and ItemCode, subtracts a database amount, and
 * stores the difference in the QtyInSU property. Small predicates match sub-items by ItemCode or
 * test the SalesUoMFromBaseDocument flag.
 */
using System;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Helper
{
    internal partial class HelperQty
    {
        internal void SetQuantityInSU()
        {
            double fromDB = 0d;
            // GetQtyWithSU may update fromDB through ref; with a result of 12 and fromDB 5, qty
            // becomes 7.
            var qty = GetQtyWithSU( Value, ref fromDB, ItemCode );
            qty = qty - fromDB;
            Dictionary<string, object> arg = new Dictionary<string, object>();
            arg.Add( "QtyInSU", qty );
            // The write happens only when a QtyInSU property exists, matched case-insensitively.
            if ( Props.Exists( pr => pr.Name.Equals( "QtyInSU", StringComparison.InvariantCultureIgnoreCase ) ) )
                Props[ "QtyInSU" ] = qty;
        }

        bool MatchesItemCode( SubBusinessItemContainer k ) =>  k.GetValue<string>( "ItemCode" ).EqualsICIC( ItemCode );

        /// <summary>
        /// True only for the SalesUoMFromBaseDocument property, and only while that flag is true in
        /// Props.
        /// </summary>
        bool IsSalesUoMFromBaseDocument( BusinessProperty k ) => k.Name.EqualsICIC( "SalesUoMFromBaseDocument" ) && Props.GetValue<bool>( "SalesUoMFromBaseDocument" );

        bool MatchesLineItemCode( SubBusinessItemContainer k ) =>  k.GetValue<string>( "ItemCode" ).EqualsICIC( ItemCode );

        bool IsSalesUoMFromBaseDocumentSet( BusinessProperty k ) => k.Name.EqualsICIC( "SalesUoMFromBaseDocument" ) && Props.GetValue<bool>( "SalesUoMFromBaseDocument" );
    }
}
