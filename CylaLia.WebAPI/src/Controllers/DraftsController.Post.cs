/*
 * Creates a new draft document, or updates an existing one, from a posted business item that
 * carries header fields, license plates (storage units) and line data. For deliveries, the license
 * plates are first prepared. The draft object is then filled on one of two paths: the update path
 * loads the draft by key and rewrites its lines, while the new path sets header fields and adds
 * lines grouped per base document. User fields, signature, attachment and branch are applied next.
 * Inside one transaction the draft is then added or updated, storage units and inventory-register
 * entries are saved, and the transaction is committed or rolled back. Printing runs afterwards in
 * the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Tools;
using CylaLia.Base.SU;
using CylaLia.Base.Session;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Threading.Tasks;
using CylaLia.Base.Managers;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Branches;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;

namespace CylaLia.WebAPI.Controllers
{
	public partial class DraftsController : CylaLia.Base.BaseController
	{
		/// <summary>
		/// Answers 201 with a text holding the draft key on success, or 500 with the SAP error
		/// description when the add/update or the later SU and register steps leave a nonzero error
		/// code. Exceptions are rolled back, logged and rethrown.
		/// </summary>
		[HttpPost]
		[Route("api/drafts/{docType}")]
		public HttpResponseMessage Post([FromBody]BusinessItem value, int docType, [FromUri]string printerName = "")
		{
			// Built up front but returned only on the success path, after the print task has been
			// queued.
			HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.Created);

			// The background print task closes over this local.
			var conn = Connection;
			string draftDocEntry = null;
			// The draft object is disposed when this block ends. The print task that runs
			// afterwards needs only draftDocEntry, not this object.
			using (Documents documents = Connection.Company.GetBusinessObject(BoObjectTypes.oDrafts))
			{
				Document_Lines draftLines;
				DocumentsTools documentsTools = new DocumentsTools();

				// Runs before any document or storage-unit work.
				CylaLia.Base.Managers.SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);

				SUTools su = new SUTools();
				su.Connection = conn;
				SUManager suManager = new SUManager(conn);

				// For deliveries, each plate with a partial selection gets Save and SUAction
				// LatestWithQtyCheck. After the add, these flags pick the plate for SaveSU and
				// trigger ReverseSelected. OnDocument is stripped from every plate, so on the
				// update path every delivery plate is added again.
				if (docType == (int)BoObjectTypes.oDeliveryNotes)
				{
					var lps = value.LicensePlates;
					var lpRes = new List<LicensePlate>();
					foreach (var l in lps)
					{
						if (DocumentsTools.HasPartialSelected(l))
						{
							l["SUAction"] = SUAction.LatestWithQtyCheck.ToString();
							l["Save"] = true;
						}
						l.Header.RemoveAll(k => k.Name.EqualsICIC("OnDocument"));
						lpRes.Add(l);
					}
					// lps and value.LicensePlates are the same list, so the plates are copied to
					// lpRes before Clear. Re-adding keeps the same plate objects in their original
					// order.
					value.LicensePlates.Clear();
					value.LicensePlates.AddRange(lpRes);
				}

				// The update path needs both UseDrafts and a nonempty DraftDocEntry. Otherwise a
				// new draft is created, and draftDocEntry is replaced by the new key after Add.
				bool isDraft = (bool)value.Header["UseDrafts"];
				draftDocEntry = (string)value.Header["DraftDocEntry"];
				// Without TaxDate, DateTime.MinValue is passed on. Only the new-draft path uses
				// postingDate.
				DateTime postingDate = value.Header.Exists(prp => prp.Name.Equals("TaxDate", StringComparison.CurrentCultureIgnoreCase)) ? value["TaxDate"] : DateTime.MinValue;
				int rcode = 0;
				bool updateDraft = false;

				try
				{
					string remarks = (string)value.Header["Remarks"];

					if (isDraft && !string.IsNullOrEmpty(draftDocEntry))
					{
						updateDraft = true;
						foreach (var lp in value.LicensePlates)
						{
							// Plates that still carry an OnDocument header are skipped here; every
							// other plate has its location updated and its contents added to the
							// item.
							if (lp.Header.Where(pr => pr.Name.Equals("OnDocument", StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
							{
								ControllerTools.UpdateReqursivlyLocation(lp);
								su.AddSUContentToDocument(lp, value, "", -1, "", null);
							}
						}

						// A non-numeric key makes int.Parse throw. The catch below logs and
						// rethrows it; no transaction is open yet.
						if (documents.GetByKey(int.Parse(draftDocEntry)))
						{
							draftLines = documents.Lines;

							bool qtyOnlyPicked = base.CustomConfiguration.ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems");
							bool usePurchaseUoMFromBaseDocument = CustomConfigurationManager.GetReader(conn).ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");
							// The posted remarks get a leading space here. On the new path they
							// are instead prefixed with the base-document text.
							remarks = " " + remarks;
							DocumentsTools.SetDocumentRemarks(remarks, documents);
							if (docType == (int)BoObjectTypes.oDeliveryNotes)
							{
								// Sublines and catch-weight items are set on the item before
								// UpdateDocumentLines reads it. SetCatchItems runs only on this
								// update path.
								CalculateSublinesToInvetory(value);
								CatchWeightManager.Manager.SetCatchItems(conn, value);
							}
							DocumentsTools.Draft.Manager.UpdateDocumentLines(documents.DocObjectCode.ToTransactionWMS(), value, base.Connection, draftLines, qtyOnlyPicked, usePurchaseUoMFromBaseDocument);
						}
						else
							throw new Exception("Selected draft does not exist anymore.");
					}
					else
					{
						documents.DocObjectCode = (BoObjectTypes)docType;
						documents.DocDueDate = DateTime.Today;
						DocumentsTools.SetTaxDate(documents, postingDate);
						// Throws if the header has no Series value.
						DocumentsTools.SetDocumentSeries(value["Series"].ToString(), documents);
						DocumentsTools.Draft.Manager.SetDocProject(conn, value, docType, documents);

						if (value.Header.Exists(prp => prp.Name.Equals("CardCode")))
							documents.CardCode = value.Header["CardCode"];

						if (value.Header.Exists(prp => prp.Name.Equals("CustomerRefNumber")))
							documents.NumAtCard = value.Header["CustomerRefNumber"];
						// Purchase returns skip adding SU contents on this path.
						if (docType != (int)BoObjectTypes.oPurchaseReturns)
						{
							foreach (var lp in value.LicensePlates)
							{
								ControllerTools.UpdateReqursivlyLocation(lp);
								su.AddSUContentToDocument(lp, value, "", -1, "", null);
							}
						}

						if (docType == (int)BoObjectTypes.oDeliveryNotes)
						{
							CalculateSublinesToInvetory(value);
						}
						List<int> orders = new List<int>();

						// With no BaseDocumentType, -1 is cast below and matches none of the
						// branches. Lines are still added per base document, but no DocNum is
						// collected and no remarks prefix is built.
						int baseDocumentTypeId = -1;
						if (value.Header.Exists(prp => prp.Name.Equals("BaseDocumentType", StringComparison.InvariantCultureIgnoreCase)))
						{
							baseDocumentTypeId = value["BaseDocumentType"];
						}
						// Only purchase delivery notes use Transfer; every other type uses
						// Receipt. The value is passed to AddDocumentLinesWithoutBaseDocumentNew.
						DocumentOperationType documentOperation = docType == (int)BoObjectTypes.oPurchaseDeliveryNotes ? DocumentOperationType.Transfer : DocumentOperationType.Receipt;
						// Reads the properties of the first child only, keeps those carrying
						// BaseDocEntry and groups them by that value. For example, entries 12, 12
						// and 15 give two groups, 12 and 15, each added once. An empty Childs list
						// throws here.
						var subContainersByDocument = ((List<SubBusinessItem>)value.Childs)[0].Properties
							.Where(prp => prp.Properties.Exists(pr => pr.Name.Equals("BaseDocEntry", StringComparison.InvariantCultureIgnoreCase)))
							.GroupBy(pr1 => pr1.GetValue<int>("BaseDocEntry"));
						foreach (var subcontainers in subContainersByDocument)
						{
							// Keys -1 and 0 are skipped in this loop.
							if (subcontainers.Key == -1
								||
								subcontainers.Key == 0
								)
								continue;
							// The level comes from the single header value, so it is the same for
							// every group.
							BoObjectTypes level = (BoObjectTypes)baseDocumentTypeId;
							DocumentsTools.Draft.Manager.AddDocumentLinesForBaseDocument(documents.DocObjectCode.ToTransactionWMS(), value, base.Connection, documents, documents.Lines, subcontainers.Key, level);
							// The DocNum is looked up in the table that matches the base type.
							// orders keeps these numbers in group order and feeds the remarks
							// text.
							if (level == BoObjectTypes.oPurchaseOrders)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""OPOR"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oPurchaseInvoices)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""OPCH"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oOrders)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""ORDR"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oInvoices)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""OINV"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oGoodsReturnRequest)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""OPRR"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oPurchaseDeliveryNotes)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""OPDN"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oReturnRequest)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""ORRR"" WHERE ""DocEntry"" = {subcontainers.Key}"));
							else if (level == BoObjectTypes.oDeliveryNotes)
								orders.Add(conn.ExecuteScalar<int>($@"SELECT ""DocNum"" FROM ""ODLN"" WHERE ""DocEntry"" = {subcontainers.Key}"));
						}

						// Example: purchase orders with DocNums 101 and 102 and remarks "x" give
						// "Based On Purchase Order 101, 102 x" (translated). The other cases also
						// put the Comments of the first listed document in front.
						if (orders.Count > 0)
						{
							switch ((BoObjectTypes)baseDocumentTypeId)
							{
								case BoObjectTypes.oPurchaseOrders:
									remarks = Translator.Translate("Based On Purchase Order")
										+ " "
										+ string.Join(", ", orders)
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oPurchaseInvoices:
									// Looked up by DocNum, and only for the first document in
									// orders.
									string purchaseInvoiceComment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""OPCH"" WHERE ""DocNum"" = {orders.First()}");
									remarks = purchaseInvoiceComment
										+ " "
										+ Translator.Translate("Based On A/P Invoices")
										+ " "
										+ string.Join(", ", (orders))
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oOrders:
									remarks = Translator.Translate("Based on Sales Orders")
										+ " "
										+ string.Join(", ", (orders))
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oInvoices:
									string comment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""OINV"" WHERE ""DocNum"" = {orders.First()}");
									remarks = comment
										+ " "
										+ Translator.Translate("Based On A/R Invoices")
										+ " "
										+ string.Join(", ", orders)
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oGoodsReturnRequest:
									string goodsReturnRequestComment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""OPRR"" WHERE ""DocNum"" = {orders.First()}");
									remarks = goodsReturnRequestComment
										+ " "
										+ Translator.Translate("Based On Goods Return Request")
										+ " "
										+ string.Join(", ", orders)
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oPurchaseDeliveryNotes:
									string poComment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""OPDN"" WHERE ""DocNum"" = {orders.First()}");
									remarks = poComment
										+ " "
										+ Translator.Translate("Based on Goods Receipt PO")
										+ " "
										+ string.Join(", ", (orders))
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oReturnRequest:
									string returnRequestComment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""ORRR"" WHERE ""DocNum"" = {orders.First()}");
									remarks = returnRequestComment
										+ " "
										+ Translator.Translate("Based on Goods Receipt PO")
										+ " "
										+ string.Join(", ", orders)
										+ " "
										+ remarks;
									break;
								case BoObjectTypes.oDeliveryNotes:
									string deliveryComment = conn.ExecuteScalar<string>($@"SELECT ""Comments"" FROM ""ODLN"" WHERE ""DocNum"" = {orders.First()}");
									remarks = deliveryComment + " "
										+ Translator.Translate("Based on Goods Receipt PO")
										+ " "
										+ string.Join(", ", orders)
										+ " "
										+ remarks;
									break;

							}
						}

						// Runs after the per-base-document lines, so it works on documents.Lines
						// as already filled above.
						documentsTools.AddDocumentLinesWithoutBaseDocumentNew(documents.DocObjectCode.ToTransactionWMS(),
								value,
								base.Connection,
								documents.Lines, documentOperation, true);

						// Set last, so the built prefix replaces any remarks written earlier.
						DocumentsTools.SetDocumentRemarks(remarks, documents);
					}
					// For deliveries, runs on both paths after the lines are built.
					if (docType == (int)BoObjectTypes.oDeliveryNotes)
					{
						DocumentsTools draftDocumentsTools = new DocumentsTools();

						foreach (var lp in value.LicensePlates)
							draftDocumentsTools.RecalculationUoMForItemInSU(lp, false);
					}
					// On both paths, user fields, signature, attachment and branch are set on the
					// draft object before the transaction starts.
					DocumentsTools.Draft.Manager.SetDraftUDF(Request, conn, value, docType, documents);

					DocumentsTools.AddDocumentSignature(base.Connection, documents, value);

					DocumentsTools.AddDocumentAttachment(base.Connection, documents, value);

					if (Branches.BranchEnabled(conn))
						Branches.AssignBranchToDocument(conn, documents);

					// From here until commit, work runs in one transaction; any exception is
					// rolled back in the catch.
					Connection.StartTransaction();

					if (updateDraft)
					{
						rcode = DocumentsTools.Draft.Manager.UpdateDraft(documents);
					}
					else
					{
						rcode = documents.Add();
						// On the update path, draftDocEntry already holds the key.
						draftDocEntry = conn.Company.GetNewObjectKey();
					}
					if (rcode == 0)
					{
						SUManager sUManager = new SUManager(Connection);
						IRManager iRManager = new IRManager(base.Connection);

						// Selects plates with a Save header whose value is true, such as the
						// partial delivery plates flagged earlier.
						var saveableSU = value.LicensePlates.Where(l => l.Header.Where(p => p.Name.Equals("Save", StringComparison.InvariantCultureIgnoreCase) && l["Save"] == true).Count() > 0);
						if (saveableSU.Count() > 0)
						{
							var res = new List<SimpleBusinessItem>();
							foreach (var lp in saveableSU)
							{
								if (docType == (int)BoObjectTypes.oDeliveryNotes)
								{
									// Partial delivery plates whose end action is AddSU have their
									// selection reversed before they are saved.
									if (lp.Header.Exists(k => k.Name.EqualsICIC("SUAction")) && lp["SUAction"] == SUAction.LatestWithQtyCheck.ToString() && lp.GetValue<string>("ActionAtTransactionEnd", string.Empty).EqualsICIC("AddSU"))
										DocumentsTools.ReverseSelected(lp);
								}
								res.AddRange(sUManager.SaveSU(lp, false, true));
							}
						}

						// Register entries from every plate are saved against the draft key with
						// the draft object type. With no plates, the draft's register entries are
						// deleted instead, except for purchase returns.
						if (value.LicensePlates.Count > 0)
						{
							List<SimpleBusinessItem> msg = new List<SimpleBusinessItem>();
							foreach (var lp in value.LicensePlates)
							{
								su.CheckSUForDocument(value, lp);
								msg.AddRange(sUManager.GetIREntries(lp));
							}
							if (!string.IsNullOrEmpty(draftDocEntry))
								iRManager.SaveInventoryRegister(msg, int.Parse(draftDocEntry), (int)BoObjectTypes.oDrafts);
						}
						else if (!string.IsNullOrEmpty(draftDocEntry) && docType != (int)BoObjectTypes.oPurchaseReturns)
							iRManager.DeleteInventoryRegister(int.Parse(draftDocEntry), (int)BoObjectTypes.oDrafts);
						// Re-read from the company so that an error left by the SU or register
						// steps fails the request.
						rcode = base.Connection.Company.GetLastErrorCode();
					}
					if (rcode == 0)
					{
						// Catch-weight processing for deliveries runs before the commit, inside
						// the transaction.
						if (docType == (int)BoObjectTypes.oDeliveryNotes)
						{
							CatchWeightManager.Manager.SetDefaultVariables(conn, value);
							CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "15").Execute();
						}

						// Commits only if the transaction is still open.
						if (base.Connection.InTransaction)
							base.Connection.EndTransaction(BoWfTransOpt.wf_Commit);
						// On success, the reply uses the key of the draft.
						responseMessage.Content = new StringContent(string.Format(Translator.Translate("Draft Document successfully created"), draftDocEntry));
					}
					else
					{
						if (base.Connection.InTransaction)
							base.Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
						// Read after the rollback and returned as the body of the 500 response.
						string lastErrorDescription = base.Connection.Company.GetLastErrorDescription();
						Log.Error("Error when saving draft. SAP Code: {0}, SAP Message: {1}", rcode, lastErrorDescription);

						HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
						response.Content = new StringContent(lastErrorDescription);
						return response;
					}
				}
				catch (Exception ex)
				{
					// The print task is never queued on this path.
					if (base.Connection.InTransaction)
						base.Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
					Log.Error(ex, ex.Message);
					throw;
				}
			}
			// Fire-and-forget: the response does not wait for printing. Errors in printing,
			// including parsing the key, are only logged.
			Task.Run(() =>
			{
				try
				{
					Printer printer = new Printer("Draft", conn, printerName);
					printer.PrintAfterAddDoc(int.Parse(draftDocEntry), "", 1);
				}
				catch (Exception e)
				{
					Log.Error(e, e.Message);
				}
			});
			return responseMessage;
		}
	}
}
