/*
 * Prints and saves the storage units (license plates) of a business item. Both print methods look
 * up each plate's DocEntry in @CT_WMS_OSTU by its SUCode and send that entry to a printer set up
 * for the StorageUnit document type. SaveSUTransfer first runs TransferSuInfoEdit on a one-plate
 * clone for each plate, adding the results to the caller's irTransfered list, and then posts the
 * item with irLines through the Service Layer. ValidateSUToSave validates each plate on a stripped
 * clone of the item.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Printer;
using Force.DeepCloner;
using JetBrains.Annotations;
using JetBrains.Annotations;
using NLog;

#endregion

using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Serialization.Extensions;
namespace CylaLia.WebAPI.Controllers
{
	[Model.TimeActionFilter.TimeActionFilter]
	public partial class StorageUnitsController : BaseController
	{
		[UsedImplicitly]
		public void PrintSU(string printerName, BusinessItem bi)
		{
			var pr = new Printer(DocumentType.StorageUnit, Connection, printerName);

			
			{
				{
					foreach (var su in bi.LicensePlates)
					{
						// Errors are logged for each plate, so one failed lookup or print does not
						// stop the remaining plates.
						try
						{
							string suCode = su.Header["SUCode"];
							// Single quotes in the code are doubled so it stays one SQL literal,
							// e.g. A'1 becomes 'A''1'.
							int docEntry = Connection.ExecuteScalar<int>($"SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{suCode?.Replace("'", "''")}' ");

							pr.PrintAfterAddDoc(docEntry, "", 1, true);
						}
						catch (Exception ex)
						{
							_log.Error(ex, ex.Message);
						}
					}
				}
			}
		}

		[UsedImplicitly]
		public void PrintSUTransfer(string printerName, BusinessItem bi, List<SubBusinessItemContainer> irTransfered)
		{
			var pr = new Printer(DocumentType.StorageUnit, Connection, printerName);

		
		{
				{
					foreach (var ln in bi.Lines)
					{
						string itemCode = ln["ItemCode"];

						// Lines match transferred items by ItemCode, ignoring case; for each
						// matched line every plate is printed, so a plate prints once per matched
						// line.
						var item = irTransfered.FirstOrDefault(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

						if (null != item)
						{
							foreach (var su in bi.LicensePlates)
							{
								string suCode = su.Header["SUCode"];

								item = irTransfered.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

								if (null != item)
								{
									int docEntry = Connection.ExecuteScalar<int>($"SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{suCode?.Replace("'", "''")}' ");

									pr.PrintAfterAddDoc(docEntry, "", 1);
								}
							}
						}
					}
				}
			}
		}
		[System.Web.Http.NonAction] // a helper of the SU save, no action of api/StorageUnits
		public void SaveSUTransfer(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi, List<CylaLia.WebAPI.Model.BusinessItem.LicensePlate> licensePlates,
			List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> irLines,
			List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> irTransfered)
		{
			licensePlates?.ForEach(su =>
			{
				// Each plate goes to TransferSuInfoEdit on its own deep clone holding only that
				// plate, so bi keeps all its plates for the post below.
				var suToSave = bi.DeepClone();
				suToSave.LicensePlates.Clear();
				suToSave.LicensePlates.Add(su);
				irTransfered.AddRange(TransferSuInfoEdit(suToSave));
			});

			try
			{
				var serviceLayerConnection = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
				var userID = Connection.ExecuteScalar<int>($"SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = '{Connection.UserName?.Replace("'", "''")}'");
				// Failures here are logged and not rethrown, so the caller gets no error.
				SerializationExtensions.Manager.PostSerializationData(serviceLayerConnection, bi, irLines, -1, "CT_WMS_OSTU", userID);
			}
			catch (Exception ex)
			{
				_log.Error(ex, ex.Message);
			}
		}
		
		public static void ValidateSUToSave(BusinessItem bi, List<CylaLia.WebAPI.Model.BusinessItem.LicensePlate> lps)
		{
			lps.ForEach(lp =>
			{
				var suToSave = bi.DeepClone();
				// The clone has a blank 20-character SUType and no lines, so ValidateData runs on
				// the header and a single plate copy, leaving bi and lps unchanged.
				suToSave.Header["SUType"] = string.Empty.PadLeft(20);
				suToSave.Lines.Clear();
				suToSave.LicensePlates.Clear();
				var plateCopy = (LicensePlate)lp.DeepClone();
				suToSave.LicensePlates.Add(plateCopy);
				suToSave.ValidateData();
			});
		}
 }}
