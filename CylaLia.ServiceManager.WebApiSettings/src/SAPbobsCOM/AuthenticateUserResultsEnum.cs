/*
 * Holds the result codes for a user authentication check as a COM interop enum; the Guid and
 * TypeIdentifier attributes let this local type count as equivalent to the type in the COM type
 * library.
 */
namespace SAPbobsCOM
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    
    
    [Guid("D9761AEE-1A4A-4848-97D5-24984357883F")]
    [TypeIdentifier("FC8030BE-F5D2-4B8E-8F92-44228FE30090", "SAPbobsCOM.AuthenticateUserResultsEnum")]
    public enum AuthenticateUserResultsEnum
    {
        aturNotConnectedToCompany = -8033,
        /// <summary>
        /// Only zero means success; every failure code is negative.
        /// </summary>
        aturUsernamePasswordMatch = 0,
        aturLogOnUserNotAdmin = -8031,
        aturBadUserOrPassword = -8023,
        aturUserHasBeenLocked = -8024,
        aturPasswordExpired = -8025,
        aturDBErrors = -8032,
        aturWrongDomainName = -8034,
    }
}
