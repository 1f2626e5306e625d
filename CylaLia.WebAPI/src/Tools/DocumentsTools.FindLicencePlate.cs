/*
 * Searches a business item's licence plates, depth first, for the one whose SUCode matches a given
 * code, ignoring case. Each plate is tested itself first. Then the property rows of its first
 * child are scanned, and each row typed "SU" names a nested plate by its ItemCode. That plate is
 * looked up in the current plate's own LicensePlates, tested, and searched recursively.
 * FindLicencePlateRoot repeats the search to climb Parent codes, and GetStageLicencePlate runs the
 * same walk without trimming while counting its calls in a boxed integer.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Tools
{
  partial class DocumentsTools : IPickAndPackDocumentsTools
  {
    public static LicensePlate FindLicencePlate(BusinessItem header, string suCode)
    {
      LicensePlate result = null;
      foreach (LicensePlate plate in header.LicensePlates)
      {
        // An empty code skips every plate, so the method returns null.
        if (plate == null || string.IsNullOrEmpty(suCode))
          continue;
        if ((plate["SUCode"].ToString()).Trim().Equals(suCode.Trim(), StringComparison.InvariantCultureIgnoreCase))
        {
          return plate;
        }
        foreach (SubBusinessItemContainer sub in plate.Childs.FirstOrDefault().Properties)
        {
          string itemType = sub.GetValue("ItemType", string.Empty);
          string itemCode = sub["ItemCode"];

          if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
          {
            // Nested plates are matched by the row's ItemCode, trimmed and compared ignoring case.
            LicensePlate l = plate.LicensePlates.FirstOrDefault(s => s.GetValue<string>("SUCode").Trim().Equals(itemCode.Trim(), StringComparison.InvariantCultureIgnoreCase));

            if (l["SuCode"].ToString().Trim().Equals(suCode.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
              return l;
            }

            // The first match in document order wins; the trimmed code is passed down so deeper
            // levels compare the same text.
            LicensePlate toReturn = FindLicencePlate(l, suCode.Trim());
            if (toReturn != null)
            {
              return toReturn;
            }
          }
        }

      }
      return result;
    }


    public static LicensePlate FindLicencePlateRoot(BusinessItem header, string suCode)
    {
      LicensePlate result;
      string toFindSuCode = suCode;
      do
      {
        result = FindLicencePlate(header, toFindSuCode);
        // Each pass looks up the code held in the found plate's Parent value; the loop stops once
        // the found plate's Header has an empty Parent.
        toFindSuCode = result.GetValue<string>("Parent");
      }
      while(!string.IsNullOrEmpty(result.Header.GetValue<string>("Parent")));

      return result;
    }
    

    public static LicensePlate GetStageLicencePlate(BusinessItem header, string suCode, ref object stage)
    {
      LicensePlate result = null;
      // stage must hold a boxed int, and ref passes the same counter into every recursive call;
      // starting from 0, a search that recurses twice leaves it at 3.
      stage = (int)stage + 1;
      foreach (LicensePlate plate in header.LicensePlates)
      {
        if (plate == null)
          continue;
        if (plate["SUCode"].ToString().Equals(suCode, StringComparison.InvariantCultureIgnoreCase))
        {
          return plate;
        }
        foreach (SubBusinessItemContainer sub in plate.Childs.FirstOrDefault().Properties)
        {
          string itemType = sub.GetValue("ItemType", string.Empty);
          string itemCode = sub["ItemCode"];

          if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
          {
            LicensePlate l = plate.LicensePlates.FirstOrDefault(s => s["SUCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            if (l["SuCode"].ToString().Equals(suCode, StringComparison.InvariantCultureIgnoreCase))
            {
              return l;
            }

            LicensePlate toReturn = GetStageLicencePlate(l, suCode, ref stage);
            if (toReturn != null)
            {
              return toReturn;
            }
          }
        }

      }
      return result;
    }
  }
}
