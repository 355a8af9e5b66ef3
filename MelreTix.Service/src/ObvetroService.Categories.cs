/*
 * Serves help lookups, business-hours records and category trees by calling the workflow app
 * services and converting their objects into contract types. Except for the help lookups, each
 * call builds a new service object from the caller's user token, which is read from the request's
 * incoming properties. Reads follow one path: fetch the service objects, filter them by permission
 * bits or flags, convert each with Converter.Import, then wrap the result in a List whose
 * TotalItemCnt equals the item count. Saves check permissions first and then pass a
 * Converter.Export copy to the service. Nothing is kept between calls.
 */
namespace MelreTix.Service
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Obvetro.Workflow.AppService;
	using Obvetro.Workflow.AppService.Central;
	using static Obvetro.Workflow.AppService.Report50;

	using MelreTix.Service.Contracts;

	using BizTime = MelreTix.Service.Contracts.BizTime;
	using Category = MelreTix.Service.Contracts.Category;
	using Consumer = Obvetro.Workflow.AppService.Consumer;
	using HelpService = Obvetro.Workflow.AppService.Central.Help.HelpService;
	using Process = Obvetro.Workflow.AppService.Process;
	using ProcessService = Obvetro.Workflow.AppService.Process.ProcessService;
	using Token = Obvetro.Workflow.AppService.Token;
	using PermissionType = Obvetro.Workflow.AppService.PermissionType;
	using ObjectType = Obvetro.Workflow.AppService.ObjectType;
	using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;


	public partial class ObvetroService
	{
		/// <summary>
		/// These are expression-bodied properties, so each use reads the incoming property again
		/// instead of caching it; every service constructed below receives whatever _userToken
		/// yields at that moment.
		/// </summary>
		protected Token _userToken => IncomingProperty<Token>("iapi_user_token");
		protected Consumer _consumer => IncomingProperty<Consumer>("iapi_consumer");
		protected string _oauthToken => IncomingProperty<string>("iapi_oauth_token");

		const string MASKED_PASSWORD = "********";


		/// <summary>
		/// Identifies the caller by contact SID and customer ID through an AnonID instead of the
		/// user token; GetHelp below builds the same identity and then asks for help on one feature
		/// ID.
		/// </summary>
		public List<Obvetro.Workflow.AppService.Central.HelpMap> HelpMap(string contactSid, string customerId)
		{
			var anon = new Obvetro.Workflow.AppService.Central.AnonID { CustomerID = customerId, SID = contactSid };
			var serv = new HelpService(anon);
			return serv.MappingList();
		}
				
		public List<Obvetro.Workflow.AppService.Central.Help> GetHelp(string contactSid, string customerId, string featureID)
		{
			var anon = new Obvetro.Workflow.AppService.Central.AnonID { CustomerID = customerId, SID = contactSid };
			var serv = new HelpService(anon);
			return serv.GetHelp(featureID);
		}
		
        public BizTime.List BizTimes_List()
		{
            // Each business time is converted first and then ordered by the contract's Weekday, so
            // the sort uses the converted value.
            List<BizTime> list = (from obj in new BizHours(_userToken).BizTimes
                                  select BizTime.Converter.Import(obj) into obj
                                  orderby obj.Weekday
                                  select obj).ToList();

            return new BizTime.List
			{
				Items = list,
				TotalItemCnt = list.Count()
			};
		}

		public BizTime GetBizTime(string sid)
		{
			BizTime  apiBiztime = null;
			// Scans every business time and keeps the first whose SID equals the argument by
			// ordinal comparison, so a SID that differs only in case counts as not found.
			var workBiztime = (from biztime in new BizHours(_userToken).BizTimes
							   where biztime.SID == sid
							   select biztime).FirstOrDefault();
			// The existence check comes before the permission check, so a missing record reports
			// "Object not found" rather than "Permission denied".
			if (workBiztime == null)
				throw new Exception("Object not found");

			// ObjectPermissions is a bit mask; the record is returned only when the ViewConfig bit
			// is set.
			if ((workBiztime.ObjectPermissions & (int)PermissionType.ViewConfig) == 0)
				throw new Exception("Permission denied");

			apiBiztime = Contracts.BizTime.Converter.Import(workBiztime);

			return apiBiztime;
		}

		public BizTime SaveBizTime(BizTime biztime)
		{
			var bizHours = new BizHours(_userToken);

			// Edit permission is checked for the BizTime object type as a whole, not for the
			// record being saved.
			if (bizHours.CheckPermissions(ObjectType.BizTime, PermissionType.Edit))
			{
				bizHours.UpdateBizTime(Contracts.BizTime.Converter.Export(biztime));
			}
			else
			{
				throw new Exception("Permission to update denied");
			}
			// Returns the caller's own object, so it does not show any values the service changes
			// during the update.
			return biztime;
		}

		
        public string GetConsumerCacheItem()
        {
            // Obsolete function. No return value
            return string.Empty;
        }


        #region category



        /// <summary>
        /// Function list all the categories in the account respecting the end-user permissions
        /// </summary>
        /// <returns>List of categories</returns>
        public Category.List Categories_List()
        {
            return Categories_List((string)null);
        }

        /// <summary>
        /// Function list all the form categories in the account respecting the end-user permissions
        /// </summary>
        /// <returns>List of Form categories</returns>
        public Category.List Categories_List_Form()
        {
            return Categories_List("Form");
        }

        public Category.List Categories_List_Report(string reportTypeVal)
        {
            var svc = new CategoryService(_userToken);

			// Keeps only reports whose permission mask has the Run bit and collects their category
			// SIDs, which may repeat; TreeListFiltered then limits the "report" tree to those
			// SIDs.
			string[] relevantSids = new Obvetro.Workflow.AppService.Report50.Service(_userToken)
                .List(null, ReportFilterType.All)
                .Where(r => (r.ObjectPermissions & (int)PermissionType.Run) != 0)
                .Select(r => r.CategorySID)
                .ToArray();

            List<Category> list = svc.TreeListFiltered("report", relevantSids)
                .Select(c => Category.Converter.Import(c)).ToList();

            return new Category.List
            {
                Items = list,
                TotalItemCnt = list.Count()
            };
        }

		/// <summary>
        /// Function list all the process categories in the account respecting the end-user permissions
        /// </summary>
        /// <param name="viewMode">indicate if the List is to be used in 'request' or 'mobile'</param>
        /// <returns>List of Process categories</returns>
        public Category.List Categories_List_Process(string viewMode)
		{
            // Only processes the user may run are considered; the optional viewMode filters below
            // narrow this set further.
            IEnumerable<Process> processes = new ProcessService(_userToken).FilteredCacheList(null, PermissionType.Run, false);


            // The two filters are independent and can both apply: "request-mobile" starts with
            // "request" and also contains "mobile", so it keeps only processes that are both in
            // the start menu and exposed to mobile.
            if (viewMode != null && viewMode.StartsWith("request", StringComparison.OrdinalIgnoreCase))
            {
                // for request module, we want only those that are marked to show on start menu
                processes = processes.Where(p => p.DisplayInStartMenu == true);
            }

            if (viewMode != null && viewMode.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) != -1)
            {
                processes = processes.Where(p => p.ExposeMobile == true);
            }

            List<Category> list = new CategoryService(_userToken).FilteredProcessCategoryTreeList(processes)
                .Select(category => Category.Converter.Import(category)).ToList();

			return new Category.List
			{
				Items = list,
				TotalItemCnt = list.Count()
			};
		}

        /// <summary>
        /// Function list all the process categories in the account respecting the end-user permissions
        /// </summary>
        /// <param name="category_sid">process categorye</param>
        /// <returns>List of Process category</returns>
        public Category.List Category_List_Process(string category_sid)
        {
            // Unlike Categories_List_Process, this always applies the start-menu filter, whatever
            // the argument.
            IEnumerable<Process> processes = new ProcessService(_userToken).FilteredCacheList(null, PermissionType.Run, false);

            // for request module, we want only those that are marked to show on start menu
            processes = processes.Where(p => p.DisplayInStartMenu == true);

            // category param should be sid but Obvetro set it to id, so need get the sid to get the results properly
            int id;

            // A numeric argument is treated as a category id and replaced with its SID, so "42"
            // becomes GetSidFromId(42); any other string is used as a SID directly.
            if (int.TryParse(category_sid, out id))
            {
                var svc = new CategoryService(_userToken);
                category_sid = svc.GetSidFromId(id);
            }

            // The tree result is narrowed to entries whose SID matches the requested one, ignoring
            // case; if the lookup produced a null SID, Equals returns false for every entry and
            // the list is empty.
            List<Category> list = new CategoryService(_userToken).FilteredProcessSingleCategoryTreeList(processes, category_sid).Where(category => category.SID.Equals(category_sid, StringComparison.InvariantCultureIgnoreCase))
                .Select(category => Category.Converter.Import(category)).ToList();

            return new Category.List
            {
                Items = list,
                TotalItemCnt = list.Count()
            };
        }

        /// <summary>
        /// Function list all the categories in the account respecting the end-user permissions
        /// </summary>
        /// <param name="objectType">Type of category</param>
        /// <returns>List of all types of categories</returns>
        public Category.List Categories_List(string objectType)
		{
			List<Category> list = new CategoryService(_userToken).TreeList(objectType)
				.Select(category => Category.Converter.Import(category)).ToList();

			return new Category.List
			{
				Items = list,
				TotalItemCnt = list.Count()
			};
		}

        /// <summary>
        /// Function to list all the object within a category
        /// </summary>
        /// <param name="object_type">Categorized Object Type</param>
        /// <param name="publish_status">Parameter to filter the categorized objects by publish_status</param>
        /// <returns>List of the categorized objects</returns>
		public Category.List AdminCategoriesByObject (string object_type, string publish_status)
        {
            var svc = new CategoryService(_userToken);
            string[] relevantSids = new string[] { };    // needed to prevent error if invalid parameter is passed
            // object_type must be non-null, because ToLowerInvariant is called on it; a type other
            // than process, form or report leaves the empty SID array in place.
            switch (object_type.ToLowerInvariant())
            {
                case ("process"):
                    // Admin listings filter on ViewConfig, whereas the user-facing lists above
                    // filter on Run.
                    IEnumerable<Process> processes = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken).FilteredCacheList(null, PermissionType.ViewConfig, false);
                    // An empty status or "any" in any case skips the filter; any other value must
                    // exactly match a PublishStatus name, because Enum.Parse is case-sensitive
                    // here and throws ArgumentException for an unknown name.
                    if (!string.IsNullOrEmpty(publish_status) && publish_status.ToLower() != "any")
                    {
                        PublishStatus pubStatusVal = (PublishStatus)Enum.Parse(typeof(PublishStatus), publish_status);
                        processes = processes.Where(p => p.PublishStatus == pubStatusVal).ToList();
                    }

                    relevantSids = processes.Select(p => p.CategorySID).ToArray();
                    break;

                case ("form"):
                    relevantSids = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken)
                        .List().Where(f => (f.ObjectPermissions & (int)PermissionType.ViewConfig) != 0)
                        .ToList().Select(f => f.CategorySID).ToArray();
                    break;
                case ("report"):
                    relevantSids = new Obvetro.Workflow.AppService.Report50.Service(_userToken)
                        .List(null, ReportFilterType.All)
                        .Where(r => (r.ObjectPermissions & (int)PermissionType.ViewConfig) != 0)
                        .ToList().Select(r => r.CategorySID).ToArray();
                    break;
            }

            // The type string is passed on with its original casing, not the lowercased form used
            // by the switch.
            List<Category> list = svc.TreeListFiltered(object_type, relevantSids).Select(c => Category.Converter.Import(c)).ToList();

            return new Category.List
            {
                Items = list,
                TotalItemCnt = list.Count()
            };
        }

        /// <summary>
        /// Function to obtain details of categories
        /// </summary>
        /// <param name="sid">Category SID</param>
        /// <returns>Category details</returns>
		public Category GetCategory(string sid)
		{
			Category apiCategory = null;
			// Select returns a list; only its first element is examined for permission and
			// converted.
			Obvetro.Workflow.AppService.CategoryList category = new CategoryService(_userToken).Select(sid);
			if (category.Count() == 0)
				throw new Exception("Object not found");

			if ((category[0].ObjectPermissions & (int)PermissionType.ViewConfig) == 0)
				throw new Exception("Permission denied");

			apiCategory = Category.Converter.Import(category[0]);

			return apiCategory;
		}

		public string GetCategoryName(string category_sid)
		{
			// Throws when nothing matches; otherwise returns the name of the first match.
			Obvetro.Workflow.AppService.CategoryList category = new CategoryService(_userToken).Select(category_sid);
			if (category.Count() == 0)
				throw new Exception("Object not found");
			return category.FirstOrDefault().Name;
		}

		public Category SaveCategory(Category category)
		{
			var categorySvc = new CategoryService(_userToken);

			//if this is a new category, requires parent permission; otherwise, we check the parent's or the category's own permission
			if (string.IsNullOrEmpty(category.SID))
			{
				if (categorySvc.CheckPermissions(ObjectType.Category, category.CategorySID, PermissionType.Manage))
				{
					// The token is set before Export, so the exported object carries the caller's
					// token.
					category.Token = _userToken;
					categorySvc.Insert(Category.Converter.Export(category));
				}
				else
					throw new Exception("Permission to insert denied");
			}
			else
			{
				// The stored record supplies the current parent, so permissions are checked
				// against where the category is now and not only against where the request wants
				// it.
				Obvetro.Workflow.AppService.CategoryList stored = categorySvc.Select(category.SID);
				if (stored.Count() == 0)
					throw new Exception("Object not found");

				string storedParentSid = stored[0].CategorySID;
				// Editing the existing category needs Edit on its current parent or on the
				// category itself.
				bool canWriteExisting = categorySvc.CheckPermissions(ObjectType.Category, storedParentSid, PermissionType.Edit) || categorySvc.CheckPermissions(ObjectType.Category, category.SID, PermissionType.Edit);
				// A parent SID unchanged apart from case, such as stored "AB" and incoming "ab",
				// needs no further check; moving to a different parent needs Edit on that new
				// parent.
				bool canWriteTargetParent = string.Equals(category.CategorySID, storedParentSid, StringComparison.OrdinalIgnoreCase) || categorySvc.CheckPermissions(ObjectType.Category, category.CategorySID, PermissionType.Edit);

				if (canWriteExisting && canWriteTargetParent)
				{
					category.Token = _userToken;
					categorySvc.Update(Category.Converter.Export(category));
				}
				else
					throw new Exception("Permission to update denied");
			}
			// The returned object is the caller's input with the token set; the code here adds no
			// server-assigned values to it.
			return category;
		}

		public int DeleteCategory(string sid)
		{
			// Declared as object because Delete's result may be a boolean or a number; if the
			// category has an empty SID, no delete happens and 0 is returned.
			object retVal = 0;
			var categorySvc = new CategoryService(_userToken);
			var category = categorySvc.Select(sid)[0];

			if (!string.IsNullOrEmpty(category.SID))
			{
				if (categorySvc.CheckPermissions(ObjectType.Category, category.SID, PermissionType.Delete))
					retVal = categorySvc.Delete(category);
				else
					throw new Exception("Permission to delete denied");
			}

			// A boolean false from Delete is reported as a category that still holds items; any
			// other result is turned into an int by parsing its string form.
			if (retVal.GetType() == typeof(bool) && !(Boolean)retVal)
				throw new Exception("This category contains processes, forms, reports and/or other categories and cannot be deleted");
			else
				return int.Parse(retVal.ToString());
		}

			#endregion
	}

}
