/*
 * Provides service operations for power forms, forms, form pages and user preferences, plus a
 * filter that trims the navigation menu. Each operation builds an AppService service object from
 * the caller's `_userToken`, checks permissions, and turns AppService objects into contract types
 * with their `Converter`. A denied permission or a missing object is reported by throwing an
 * `Exception` with a plain message. The one exception is `GetFormPageHtml`, which returns null
 * when permission is denied. The detail methods return rows of key, label, display value and
 * read-only flag, with an optional fifth raw value that the editor saves back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.LanguageText;
using MelreTix.Service.Contracts;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using TaskAttribute = Obvetro.Workflow.AppService.TaskAttribute;
using Form = MelreTix.Service.Contracts.Form;
using PowerForm = MelreTix.Service.Contracts.PowerForm;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;

namespace MelreTix.Service
{
	public partial class ObvetroService
	{
		/// <summary>
		/// Returns a translated copy of the navigation tree, keeping only items allowed by licence,
		/// permissions and instance settings. The same rules apply to every level of children
		/// through recursion.
		/// </summary>
		private List<NavigationItem> FilterList(IEnumerable<NavigationItem> items, BaseService bs, LanguageTextService ls, DataInstance di)
		{
			// The `Where` calls below are chained lazily, so no filter runs until the `foreach`
			// walks the result.
			IEnumerable<NavigationItem> filteredItems = items;

			// Items are matched by their untranslated English text, because translation happens
			// only later on the clones.
			if (!di.License.ObjectManagement)
			{
				filteredItems = filteredItems.Where(x => x.Text != "Objects");
			}

			if (!di.License.EmailMonitor)
			{
				filteredItems = filteredItems.Where(x => x.Text != "Email Monitors");
			}

			// Items with an `Unknown` object type always pass. Others need permission, and the
			// publish status joins the check only when it is not `NA`. The enum casts map contract
			// values to AppService values by their numeric value.
			filteredItems = filteredItems.Where(i => i.ObjectType == MelreTix.Service.Contracts.ObjectType.Unknown || (i.PublishStatus == MelreTix.Service.Contracts.PublishStatus.NA ? bs.CheckPermissions((ObjectType)i.ObjectType, (PermissionType)i.PermissionType) : bs.CheckPermissions((ObjectType)i.ObjectType, (PermissionType)i.PermissionType, (PublishStatus)i.PublishStatus)));
			// Only the exact lowercase text "yes" keeps the "myrequestrecords" item; any other
			// value, or null, drops it.
			if (di.ExposeRequestRecords != "yes")
			{
				filteredItems = filteredItems.Where(i => i.ID != "myrequestrecords");
			}

			List<NavigationItem> retItems = new List<NavigationItem>();
			foreach (var item in filteredItems)
			{
				// The clone receives the translated text and filtered children, so the `Text` and
				// `Children` of the input item are never assigned.
				var newItem = item.Clone() as NavigationItem;
				newItem.Text = ls.GetLanguagePhrase(item.Text).TranslatedText;

				if (item.Children != null)
				{
					// A parent whose children are all filtered out is still kept, with an empty
					// child list.
					newItem.Children = FilterList(item.Children, bs, ls, di);
				}

				retItems.Add(newItem);
			}

			return retItems;
		}

		#region PowerForms

		/// <summary>
		/// A null SID means insert, which needs Create rights on the form's category. Any other SID
		/// means update, which needs Edit rights. Either way the saved form is reloaded and
		/// returned.
		/// </summary>
		public PowerForm SavePowerForm(PowerForm powerForm)
		{
			string result = "";

			Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);
			// The token is set on the incoming contract before it is exported to an AppService
			// object.
			powerForm.Token = this._userToken;
			try
			{
				Obvetro.Workflow.AppService.PowerForm objectEntity = PowerForm.Converter.Export(powerForm);
				Obvetro.Workflow.AppService.PowerForm.PowerFormService pfService = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);
				if (objectEntity == null)
					throw new Exception("Object not found");
				else
				{
					if (powerForm.SID == null)
					{
						if (pfService.CheckPermissions(ObjectType.PowerForm, objectEntity.CategorySID, PermissionType.Create))
							result = service.Insert(objectEntity);
						else
							throw new Exception("You do not have permission to create power forms");
					}
					else if (powerForm.SID != null)
					{
						if (pfService.CheckPermissions(ObjectType.PowerForm, objectEntity.CategorySID, PermissionType.Edit))
							result = service.Update(objectEntity);
						else
							throw new Exception("You do not have permission to update power forms");
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			// The string returned by `Insert` or `Update` is used as the key for `Select`, so the
			// caller receives the stored record rather than what it sent.
			return PowerForm.Converter.Import(service.Select(result));
		}

		public PowerForm GetPowerForm(string sid)
		{
			PowerForm powerFormResult = null;

			Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);
			Obvetro.Workflow.AppService.PowerForm pf = service.Select(sid);

			if (pf == null)
				throw new Exception("Object not found");
			else if ((pf.ObjectPermissions & 1) != 1)
				throw new Exception("Permission denied");
			else
			{
				powerFormResult = PowerForm.Converter.Import(pf);
			}

			return powerFormResult;
		}

		public int DeletePowerForm(string sid)
		{
			Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);
			Obvetro.Workflow.AppService.PowerForm pf = service.Select(sid);

			if (pf == null)
				throw new Exception("Object not found");
			else if ((pf.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
				throw new Exception("Permission denied");
			else
			{
				int results = service.Delete(pf);
				return results;
			}
		}

		public int GetPowerFormTaskCount(string form_sid)
		{
			return 0;

		}

		/// <summary>
		/// Only the setting `PowerFormType`, matched without regard to case, can be changed; any
		/// other name throws. Both the name and the value must be non-empty.
		/// </summary>
		public PowerForm SetPowerFormSetting(string sid, string setting_name, string value)
		{
			if (string.IsNullOrEmpty(setting_name) || string.IsNullOrEmpty(value))
			{
				throw new Exception("Bad paramenters passed:  setting name: " + setting_name + " value " + value);
			}
			else
			{
				Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);

				// If no power form has this SID, `?.` passes a null category SID to the permission
				// check.
				if (!service.CheckPermissions(ObjectType.PowerForm, service.Select(sid)?.CategorySID, PermissionType.Edit))
				{
					throw new Exception("You do not have permission to update power forms");
				}
				else if (setting_name.Equals("PowerFormType", StringComparison.InvariantCultureIgnoreCase))
				{
					// The update takes rows of name and value, with the SID row first, the same
					// shape `SavePowerFormDetail` passes through.
					object[][] inParams = new object[][] { new object[] { "SID", sid }, new object[] { "PowerFormType", value } };
					return PowerForm.Converter.Import(service.UpdatePowerFormDetail(inParams));
				}
				else
				{
					throw new Exception("Invalid paramenters passed:  setting name: " + setting_name + " value " + value);
				}
			}

		}

		public object[][] GetPowerFormDetail(string sid)
		{
			Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);
			Obvetro.Workflow.AppService.Contact.ContactService cs = new Obvetro.Workflow.AppService.Contact.ContactService(this._userToken);

			// This checks ViewConfig for power forms in general, not for this one form or its
			// category.
			if (service.CheckPermissions(ObjectType.PowerForm, PermissionType.ViewConfig))
			{
				Obvetro.Workflow.AppService.PowerForm pf = null;

				pf = service.Select(sid);

				if (pf != null)
				{
					// There are 14 rows and each step below adds exactly one, so `i` ends at 14;
					// adding a row means raising this size.
					object[][] results = new object[14][];
					int i = 0;
					results[i++] = new object[] { "ID", "ID", pf.ID, true };
					results[i++] = new object[] { "Name", "Name", pf.Name, false };
					// The display value is the category name, while the fifth element carries the
					// category SID for editing.
					results[i++] = new object[] { "CategorySID", "Category", pf.CategoryName, false, pf.CategorySID };
					results[i++] = new object[] { "Description", "Description", pf.Description, false };
					results[i++] = new object[] { "MongoID", "MongoID", pf.MongoID, false };
					// The type is shown by name, with its numeric value kept as the raw value.
					results[i++] = new object[] { "PowerFormType", "Power Form Type", pf.PowerFormType.ToString(), true, (int)pf.PowerFormType };
					results[i++] = new object[] { "CreatedDate", "Created", pf.CreatedDate, true };

					if (!string.IsNullOrEmpty(pf.CreatedBy))
						results[i++] = new object[] { "CreatedByName", "Created By", cs.GetNameFromSid(pf.CreatedBy), true };
					else
						results[i++] = new object[] { "CreatedByName", "Created By", null, true };

					// `DateTime.MinValue` marks a form that has never been modified, and it is
					// sent as null.
					if (pf.ModifiedDate != DateTime.MinValue)
						results[i++] = new object[] { "ModifiedDate", "Last Modified", pf.ModifiedDate, true };
					else
						results[i++] = new object[] { "ModifiedDate", "Last Modified", null, true };

					if (!string.IsNullOrEmpty(pf.ModifiedBy))
						results[i++] = new object[] { "ModifiedByName", "Modified By", cs.GetNameFromSid(pf.ModifiedBy), true };
					else
						results[i++] = new object[] { "ModifiedByName", "Modified By", null, true };

					results[i++] = new object[] { "SID", "SID", pf.SID, true };
					results[i++] = new object[] { "ObjectPermissions", "Permissions", pf.ObjectPermissions, true };
					results[i++] = new object[] { "Version", "Version", pf.Version, true };
					results[i++] = new object[] { "VersionOf", "Version Of", pf.VersionOf, true };
					return results;
				}
				else
					throw new Exception("Form not found");
			}
			else
			{
				throw new Exception("Permission to view denied");
			}
		}

		public object[][] SavePowerFormDetail(object[][] detailSettings)
		{
			Obvetro.Workflow.AppService.PowerForm.PowerFormService service = new Obvetro.Workflow.AppService.PowerForm.PowerFormService(this._userToken);

			// The update runs under a type-level Edit check. The result then comes from
			// `GetPowerFormDetail`, which also demands ViewConfig, and that check runs after the
			// save.
			if (service.CheckPermissions(ObjectType.PowerForm, PermissionType.Edit))
			{
				Obvetro.Workflow.AppService.PowerForm pf = service.UpdatePowerFormDetail(detailSettings);

				return GetPowerFormDetail(pf.SID);
			}
			else
				throw new Exception("Permisssion to update denied");
		}
		#endregion

		#region UserPref

		/// <summary>
		/// Expects pairs such as "a:1|b:2", which become {a: "1", b: "2"} and return 2. A pair with
		/// no colon throws on `p[1]`, a repeated key throws in `ToDictionary`, and text after a
		/// second colon is dropped. Null or empty input saves nothing and returns 0.
		/// </summary>
		public int SetUserPreferences(string parent_key, string prefsJoined)
		{
			if (!string.IsNullOrEmpty(prefsJoined))
			{
				string[] prefsArray = prefsJoined.Split(new char[] { '|' });
				UserPrefService ups = new UserPrefService(this._userToken);
				Dictionary<string, string> pref = prefsArray.Select(
					   ps => ps.Split(new char[] { ':' })).ToDictionary(
						p => p[0],
						p => p[1]);

				ups.SetUserPrefs(parent_key, pref);
				return pref.Count;
			}
			else
			{
				return 0;
			}
		}

		public int SetPostedUserPreferences(string parent_key, Dictionary<string, string> prefs)
		{
			UserPrefService ups = new UserPrefService(this._userToken);
			ups.SetUserPrefs(parent_key, prefs);

			// The return value is the number of posted entries, not a count confirmed by the
			// store.
			return prefs.Count;
		}

		public string[][] GetUserPreferences(string parent_key)
		{
			UserPrefService ups = new UserPrefService(this._userToken);

			return ups.GetUserPreferences(parent_key);
		}
		#endregion

		#region Form

		public Form GetForm(string form_sid)
		{
			Form formResult = null;

			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);

			// Access is checked at the type level only, before the form is looked up.
			if (service.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
			{
				Obvetro.Workflow.AppService.FormBuilder.Form form = service.GetForm(form_sid);
				if (form != null)
				{
					formResult = Form.Converter.Import(form);
				}
				else
				{
					throw new Exception("Form not found");
				}
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return formResult;
		}

		/// <summary>
		/// This method returns the form name, given the form id
		/// </summary>
		/// <param name="form_sid"></param>
		/// <returns>a string</returns>
		public string GetFormName(string form_sid)
		{
			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);

			// There is no permission check here, and `form.Name` is read without a null test, so
			// an unknown SID throws `NullReferenceException`.
			Obvetro.Workflow.AppService.FormBuilder.Form form = service.Select(form_sid);
			return form.Name;
		}


		public object[][] ListFormTaskQuestions(string sid)
		{

			TaskAttributeService taService = new TaskAttributeService(this._userToken);
			// The task's attribute with key "Form ID", matched without regard to case, holds the
			// form SID whose questions are listed. If there is no such attribute, `ta` is null and
			// `ta.Value` throws.
			TaskAttribute ta = taService.List(sid).Where(x => x.KeyID.Equals("Form ID", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService questionService = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(this._userToken);
			// Each row is the question's SID and label, in the order `List` returns them.
			return questionService.List(ta.Value).Select(q => new object[] { q.SID, q.Label }).ToList().ToArray();

		}

		#region Form Details

		public object[][] GetFormDetail(string sid)
		{
			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);
			Obvetro.Workflow.AppService.Contact.ContactService cs = new Obvetro.Workflow.AppService.Contact.ContactService(this._userToken);

			if (service.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
			{
				Obvetro.Workflow.AppService.FormBuilder.Form form = null;

				form = service.GetForm(sid);

				if (form != null)
				{
					// There are 11 fixed slots, each filled by index in every branch, so a new row
					// needs a larger array and a new index.
					object[][] results = new object[11][];
					results[0] = new object[] { "ID", "ID", form.ID, true };
					results[1] = new object[] { "Name", "Name", form.Name, false };
					// The category name is displayed, and the category SID is the raw value the
					// editor saves.
					results[2] = new object[] { "CategorySID", "Category", form.Category, false, form.CategorySID };
					results[3] = new object[] { "Description", "Description", form.FormDescription, false };
					results[4] = new object[] { "RenderInFrame", "Render in Frame", form.RenderInFrame, false };
					results[5] = new object[] { "CreatedDate", "Created", form.CreatedDate, true };

					if (!string.IsNullOrEmpty(form.CreatedBy))
						results[6] = new object[] { "CreatedByName", "Created By", cs.GetNameFromSid(form.CreatedBy), true };
					else
						results[6] = new object[] { "CreatedByName", "Created By", null, true };

					if (form.ModifiedDate != DateTime.MinValue)
						results[7] = new object[] { "ModifiedDate", "Last Modified", form.ModifiedDate, true };
					else
						results[7] = new object[] { "ModifiedDate", "Last Modified", null, true };

					if (!string.IsNullOrEmpty(form.ModifiedBy))
						results[8] = new object[] { "ModifiedByName", "Modified By", cs.GetNameFromSid(form.ModifiedBy), true };
					else
						results[8] = new object[] { "ModifiedByName", "Modified By", null, true };

					results[9] = new object[] { "SID", "SID", form.SID, true };
					results[10] = new object[] { "ObjectPermissions", "Permissions", form.ObjectPermissions, true };
					return results;
				}
				else
					throw new Exception("Form not found");
			}
			else
			{
				throw new Exception("Permission to view denied");
			}
		}

		#endregion

		public Form.List GetForms()
		{
			Form.List formListResult = null;

			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);
			if (service.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
			{
				// Forms come from the cache sorted by name. `TotalItemCnt` equals the number of
				// items, since nothing is paged.
				List<Form> formList = new List<Form>(service.ListCachedForms().OrderBy(f => f.Name).Select(form => Form.Converter.Import(form)));
				formListResult = new Form.List();
				formListResult.TotalItemCnt = formList.Count;
				formListResult.Items = formList;
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return formListResult;
		}

		public Form.List AdministerFormsByCategory(string category_sid)
		{
			Form.List formListResult = null;
			Obvetro.Workflow.AppService.FormBuilder.Form.FormService svc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);
			// This query is lazy and runs only inside the permitted branch. `CategorySID.Equals`
			// compares case-sensitively and throws for a cached form whose `CategorySID` is null.
			IEnumerable<Obvetro.Workflow.AppService.FormBuilder.Form> formList = svc.ListCachedForms().Where(f => f.CategorySID.Equals(category_sid)).OrderBy(f => f.Name);
			if (svc.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
			{
				// Besides the type-level check, each form is kept only when the caller has
				// ViewConfig on the form itself or on its category.
				List<Form> results = new List<Form>(formList.Where(form => svc.CheckPermissions(ObjectType.Form, form.SID, PermissionType.ViewConfig) || svc.CheckPermissions(ObjectType.Form, form.CategorySID, PermissionType.ViewConfig)).Select(form => Form.Converter.Import(form)));
				formListResult = new Form.List();
				formListResult.TotalItemCnt = results.Count;
				formListResult.Items = results;
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return formListResult;
		}

		public Form.List GetFormsByCategory(string category_sid)
		{
			Form.List formListResult = null;

			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);
			// Unlike `AdministerFormsByCategory`, this method applies no per-form permission check
			// after the type-level one.
			IEnumerable<Obvetro.Workflow.AppService.FormBuilder.Form> formList = service.ListCachedForms().Where(f => f.CategorySID.Equals(category_sid)).OrderBy(f => f.Name);

			if (service.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
			{
				List<Form> results = new List<Form>(formList.Select(form => Form.Converter.Import(form)));
				formListResult = new Form.List();
				formListResult.TotalItemCnt = results.Count;
				formListResult.Items = results;
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return formListResult;
		}
		#endregion

		#region FormPage
		public object[][] GetFormPageNumbers(string form_sid)
		{
			Obvetro.Workflow.AppService.FormBuilder.Form.FormService service = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(this._userToken);
			List<object[]> results = new List<object[]>();

			bool hasPermission = false;
			// ViewConfig is checked on the form first, then on its category. The category check
			// applies only if the form exists.
			hasPermission = service.CheckPermissions(ObjectType.Form, form_sid, PermissionType.ViewConfig);

			if (!hasPermission)
			{
				Obvetro.Workflow.AppService.FormBuilder.Form form = service.Select(form_sid);
				if (form != null)
				{

					hasPermission = service.CheckPermissions(ObjectType.Form, form.CategorySID, PermissionType.ViewConfig);
				}
			}

			if (hasPermission)
			{
				int reccount = service.GetPageCount(form_sid);
				// Pages are numbered from 1 for display. For example, a count of 3 gives [1,"Page
				// 1"], [2,"Page 2"], [3,"Page 3"], and a count of 0 gives an empty array.
				for (int i = 0; i < reccount; i++)
				{
					results.Add(new object[] { i + 1, "Page " + (i + 1).ToString() });
				}
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return results.ToArray();
		}

		public MelreTix.Service.Contracts.FormPage GetFormPage(string form_sid, string page_number)
		{
			MelreTix.Service.Contracts.FormPage formPageResult = null;

			// `int.Parse` throws on non-numeric text before any permission check runs.
			int pageNumber = int.Parse(page_number);
			Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService service = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(this._userToken, form_sid, pageNumber);

			// Only rights on the form itself count here, with no fallback to its category. A
			// missing page returns null rather than throwing.
			if (service.CheckPermissions(ObjectType.Form, form_sid, PermissionType.ViewConfig))
			{
				Obvetro.Workflow.AppService.FormBuilder.FormPage formPage = service.GetFormPage();
				if (formPage != null)
				{
					formPageResult = MelreTix.Service.Contracts.FormPage.Converter.Import(formPage);
				}
			}
			else
			{
				throw new Exception("Permission to view denied");
			}

			return formPageResult;
		}


		public Stream GetFormPageHtml(string form_sid, string page_number)
		{
			// pageNumber starts at 0 for the first page of form
			int pageNumber = int.Parse(page_number);
			Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService service = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(this._userToken, form_sid, pageNumber);

			if (service.CheckPermissions(ObjectType.Form, form_sid, PermissionType.ViewConfig))
			{
				// All pages are loaded and one is chosen by index, so a number outside the list
				// throws `ArgumentOutOfRangeException`.
				List<Obvetro.Workflow.AppService.FormBuilder.FormPage> formPages = service.GetFormPages();

				// The `Content-Type` header is added to the current WCF response, so the returned
				// stream is delivered as HTML.
				System.ServiceModel.Channels.HttpResponseMessageProperty httpProp = new System.ServiceModel.Channels.HttpResponseMessageProperty();
				httpProp.Headers.Add("Content-Type", "text/html");
				OperationContext.Current.OutgoingMessageProperties.Add(System.ServiceModel.Channels.HttpResponseMessageProperty.Name, httpProp);
				var retStr = formPages[pageNumber].GetFormParser().GetFormDisplayHTML();

				string content = null;
				// The include file's text, read from the application base directory, forms the
				// start of the document.
				using (var sr = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "legacy_form_includes.txt")))
				{
					content = sr.ReadToEnd();
					sr.Close();
					sr.Dispose();
				}

				string outStr = content;

				// The body tag and the closing html tag are appended after the include text, and
				// the form HTML sits inside the body. The onload script loads "field-extensions"
				// and then renders the form fields in the body.
				outStr += "<body onload=\"Obvetro.scriptLoader.load(['field-extensions'],function() {Obvetro.renderFormFields(document.body);})\""
					+ "><script language=\"javascript\"></script>" + retStr + "</body></html>";
				// The page is returned as UTF-8 bytes in a stream positioned at its start.
				return new MemoryStream(Encoding.UTF8.GetBytes(outStr)) { Position = 0 };
			}
			else
			{
				return null;
			}
		}
		#endregion
	}
}
