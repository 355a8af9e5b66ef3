namespace MelreTix.TaskPlugin.OpenURL
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
    using System.Xml.XPath;
	using System.Xml.Linq;
	using MelreTix.TaskPlugin;
	using Obvetro.ObjConversionService;
	using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
	using System.Web;

	/// <summary>
	/// Implementation for OpenURL task plug-in
	/// </summary>
    public class OpenURL : MelreTix.TaskPlugin.Task_Base
    {
        // Properties
		/// <summary>
		/// Retrieves all prefill-specific parameter mappings assigned to a task. These mappings are the
		/// source of paramter names that can be replaced in the URL that opens in the web browser.
		/// </summary>
		public List<MappingParameter> LoadParameters { get; set; }
        // Methods
        /// <summary>
        /// Save configuration settings for URL task.
        /// </summary>
        /// <param name="keyVals">Key-value array as defined by Obvetro.ObjConversionService.CollectionConverter</param>
		public void PostURLSettings(IEnumerable<object[]> keyVals)
		{
            UpdateConfigDataFromKeyValPairs(keyVals, null);
		}
        /// <summary>
        /// Get configuration settings for URL task.
        /// </summary>
        /// <returns>Key-value array as defined by Obvetro.ObjConversionService.CollectionConverter</returns>
		public IEnumerable<object[]> GetURLSettings()
		{
			Dictionary<string, object> kvSettings = new Dictionary<string, object>(2)
				{
					{ HTTPURL_SETTING, GetConfigVal(HTTPURL_SETTING) },
					{ PAGETITLE_SETTING, GetConfigVal(PAGETITLE_SETTING) }
				};
			// The new key wins and the old plain-English key is read only when the new one is
			// null. "True" and "False" are normalised to "Yes" and "No", and any other value
			// passes through unchanged. GetRuntimeSettings repeats this mapping, so both must
			// change together.
			object openValue = GetConfigVal(OPENNEWWINDOW_SETTING) ?? GetConfigVal(OPENNEWWINDOW_OLD_SETTING);
			object autoValue = GetConfigVal(AUTOLAUNCH_SETTING) ?? GetConfigVal(AUTOLAUNCH_OLD_SETTING);
			if (openValue != null)
			{
				if (openValue.ToString() == "True" || openValue.ToString() == "False")
					openValue = openValue.ToString() == "True" ? "Yes" : "No";
			}
			if (autoValue != null)
			{
				if (autoValue.ToString() == "True" || autoValue.ToString() == "False")
					autoValue = autoValue.ToString() == "True" ? "Yes" : "No";
			}
			// These are added after the initializer, so the returned order is URL, URLName,
			// OpenNewWindow, AutoLaunch. A null value is still emitted as a pair.
			kvSettings.Add(OPENNEWWINDOW_SETTING, openValue);
			kvSettings.Add(AUTOLAUNCH_SETTING, autoValue);
			return (from c in kvSettings
					select new object[] { c.Key, c.Value })
					.ToArray();
		}
		/// <summary>
		/// Saves all URL parameters mapped via prefill to a property that can be accessed by the page.
		/// </summary>
		public void FillLoadParameters()
		{
			// The flat pipe and caret columns are read first. XML is used only when no
			// "ParameterName" setting exists but the legacy "Paramters" key, spelled as stored,
			// does.
			LoadParameters = LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField", "TaskSID");
			// For older URL OpenURL configurations which may have it saved as an "Object"
			if (HasConfigData && !ConfigSettingExists("ParameterName") && ConfigSettingExists("Paramters"))
			{
				string sParams = GetConfigVal("Paramters") as string;
				if (!string.IsNullOrEmpty(sParams))
				{
					LoadParameters = LoadSerializedParams(sParams);
				}
			}
		}
		/// <summary>
		/// For URL tasks where mapped parameters are serialized in XML (as opposed to the preferred, flat pipe and caret
		/// delimited flat value approach) This function deserializes that XML to produce a MappingParameter generic.
		/// </summary>
		/// <param name="xml"></param>
		/// <returns>List(Of MappingParameter)</returns>
		private List<MappingParameter> LoadSerializedParams(string xml)
		{
			XDocument xDoc = XDocument.Parse(xml);
            // This assigns the shared _mappingParams field as well as returning the list, so the
            // caller's LoadParameters and that field are the same list.
            _mappingParams = (from param in xDoc.Element("ArrayOfCondition").Elements("Condition")
                            select new MappingParameter 
                                   { 
                                       // Element(...).Value throws if a Condition lacks Value,
                                       // FieldType or Field. ReferenceID is read only when
                                       // FieldType contains "Task", and then it is required.
                                       ParameterName = param.Element("Value").Value, 
                                       PrefillType = param.Element("FieldType").Value, 
                                       TaskSID = (param.Element("FieldType").Value.Contains("Task")) ? param.Element("ReferenceID").Value : null, 
                                       PrefillField = param.Element("Field").Value }).ToList();

            // Ordinals start at 1 and follow document order. LoadPrefillParams matches each
            // parameter on this ordinal against column 1 of the prefill rows, so reordering the
            // XML changes which value each parameter receives.
            int pCount = 1;
            _mappingParams.ForEach(delegate(MappingParameter mp)
                                   {
                                       mp.Ordinal = pCount;
                                       // Only the text after the first ": _" is kept. For example,
                                       // "Form: _Amount" becomes "Amount". Any further ": _"
                                       // segments are dropped by taking index 1 of the split.
                                       if ((mp.PrefillField.IndexOf(": _")) != -1)
                                       {
                                           mp.PrefillField = mp.PrefillField.Split(new string[] { ": _" }, StringSplitOptions.None)[1];
                                       }
                                       pCount++;
                                   });
            return _mappingParams;
		}
		/// <summary>
		/// Loads values, which may be from other Task Instances, (but only if post-back loaponly mode) to parameter
		/// objects.
		/// </summary>
		/// <param name="mappingArray">Array of values for parameters (DataArray from GetPrefillData based on Condition XML param)</param>
		public void LoadPrefillParams(object[][] mappingArray)
		{
			// Only if incoming parameters exist
			if (mappingArray != null)
			{
				// For all parameters, map the SPROC-returned values (if it is desernalised XML mappings) to MappingParameter objects
				LoadParameters.ForEach(delegate(MappingParameter p)
									   {
										   // Should only be a single match for the input val
										   object[] mappedParam = mappingArray.Where(delegate(object[] pd) { return p.Ordinal == ((int)pd[1]); }).Single();

										   // Columns 4 to 7 of the matched row hold the value and
										   // its metadata. Single() throws when zero or more than
										   // one row carries this parameter's ordinal, and the
										   // (int) cast requires column 1 to be a boxed int.
										   p.Value = mappedParam[4];
										   p.Meta1 = mappedParam[5] as string;
										   p.Meta2 = mappedParam[6] as string;
										   p.InstanceDataSID = mappedParam[7] as string;
									   });
			}
		}
		/// <summary>
		/// Transform MappingParameter objects to collection of arrays. This is used by the UI for flattening the mapped
		/// parameters into a configuration that can be saved.
		/// </summary>
		/// <returns>A DataItemsContainer of flattened in-data (for UI)</returns>
		public DataItemsContainer GetLoadParameters()
		{
			if (LoadParameters != null)
			{
				var dic = new DataItemsContainer();

				// The column order here has "Description" between PrefillField and TaskSID, unlike
				// the four columns read and posted elsewhere. Column headers are included as the
				// first row.
				dic.Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters
					, true, new[] { "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID" });
				dic.ColumnHeaders = true;
				// The count is the number of parameters and excludes the header row.
				dic.TotalItemCnt = LoadParameters.Count();
				return dic;
			}
			else
				return null;
		}
		/// <summary>
		/// Saves key-value pairs derived from UI code which built a flat array of mapped parameters.
		/// </summary>
		/// <param name="paramData">Key-value  pairs as defined by Obvetro object conversion (KeyValToDelmitedArray)</param>
		public void PostLoadParameters(IEnumerable<object[]> paramData)
		{
			// The column names must match the ones LoadParametersFromConfig reads in
			// FillLoadParameters.
			UpdateConfigData(paramData, new[] { "ParameterName", "PrefillType", "PrefillField", "TaskSID" });
		}
		/// <summary>
		/// When the Process Task field in the screen "Prefill Parameters from Previous Task Value(s)"
		/// is clicked, this will load the list of previous tasks. It returns an object[][]
		/// that can be converted directly to a two-dimensional structure on the AJAX callback.
		/// </summary>
		/// <returns>An object[][] of tasks (same arrangement as UI drop-downs)</returns>
		public object[][] GetPrefillTasksList()
		{
			// Each row holds SID, name and task type SID, in that order.
			return (from t in _processTasks
					select new object[] {t.SID, t.Name, t.TaskTypeSID}).ToList().ToArray();
		}
		/// <summary>
		/// Gets settings that control how URL tasks will function *at runtime* after they have been
		/// configured (saved).
		/// </summary>
		/// <returns>An object[][] collection of runtime settings that can be parsed by CollectionConverter</returns>
		public object[][] GetRuntimeSettings()
		{
			Dictionary<string, object> runtimeSettings = new Dictionary<string, object>(2);
			// ToString throws if no URL is configured. SaveUrl has the same requirement.
			string s = GetConfigVal(HTTPURL_SETTING).ToString();
			s = ReplaceParams(s);
			runtimeSettings.Add(HTTPURL_SETTING, s);
			// This is null unless LoadCurrentTaskInfo ran first.
			runtimeSettings.Add(INSTANCETASKSIDNODASH, _sTaskSIDNoDash);

            object openValue = GetConfigVal(OPENNEWWINDOW_SETTING) ?? GetConfigVal(OPENNEWWINDOW_OLD_SETTING);
            object autoValue = GetConfigVal(AUTOLAUNCH_SETTING) ?? GetConfigVal(AUTOLAUNCH_OLD_SETTING);

            if (openValue != null)
            {
                if (openValue.ToString() == "True" || openValue.ToString() == "False")
                    openValue = openValue.ToString() == "True" ? "Yes" : "No";
            }
            if (autoValue != null)
            {
                if (autoValue.ToString() == "True" || autoValue.ToString() == "False")
                    autoValue = autoValue.ToString() == "True" ? "Yes" : "No";
            }
                        
            runtimeSettings.Add(OPENNEWWINDOW_SETTING, openValue);
            runtimeSettings.Add(AUTOLAUNCH_SETTING, autoValue);
			runtimeSettings.Add(PAGETITLE_SETTING, GetConfigVal(PAGETITLE_SETTING));
			
			return (from c in runtimeSettings select new object[] { c.Key, c.Value }).ToArray();
		}
		/// <summary>
		/// This function actually builds a URL at runtime.
		/// </summary>
		/// <returns>An object[][] collection of data that can be parsed by CollectionConverter</returns>
		public object[][] SaveUrl()
		{
			string sURL = GetConfigVal(HTTPURL_SETTING).ToString();
			sURL = ReplaceParams(sURL);

			string sTitle = GetConfigVal(PAGETITLE_SETTING) as string;
			// Just a convenience for the HTML client - so the redirect shows the URL if page title wasn't entered in config
			if (string.IsNullOrEmpty(sTitle))
				sTitle = sURL;

			// There's a 50 character limit in Obvetro metadata MetaValue1 - so truncate it and make note of that
			if (sTitle != null && sTitle.Length > 50)
				sTitle = "Redirect URL - " + sTitle.Substring(0, 32) + "...";

			// The attribute names must match the keys used in the AppendToRuntimeData pairs that
			// follow.
			SetRuntimeDataAttributes(new string[] { "Label", "Value", "MetaValue1" });
			AppendToRuntimeData(new object[] { "Label", HTTPURL_SETTING, "Value", sURL, "MetaValue1", sTitle });
			return ExportRuntimeData().ToArray();
		}
		/// <summary>
		/// URL Source has the ability to do substritutions of form data. This does parameter
		/// replacements in two separate ways. One is true URL encoding (special chars such
		/// as spaces to % or + which are not allowed in the URL). The other case is if you
		/// need plain text values without URL encoding. In this case, use the syntax {!MyParam}
		/// instead of {MyParam} to get back the raw text.
		/// </summary>
		/// <param name="sURL">URL string with parameters in {Param} or {!Param} format</param>
		/// <returns>Substituted string with values of parameters</returns>
		public string ReplaceParams(string sURL)
		{
			// If nothing, don't bother
			if (string.IsNullOrEmpty(sURL))
				return sURL;

			// Has to exist if the DAL sproc created values, but could have been deleted subsequently - just to be safe
			if (LoadParameters != null && LoadParameters.Count > 0)
			{
				for (int i = 0; i < LoadParameters.Count; i++)
				{
					MappingParameter load_parameter = LoadParameters[i];

					// Retrieve name and value
					string sParmName = load_parameter.ParameterName;
					// Both forms default to an empty string, so a parameter with a null Value
					// removes its placeholder rather than leaving "{Name}" in the URL.
					string encodedValue = "";
					string plainTextValue = "";
                    if (load_parameter.Value != null)
                    {
                        encodedValue = load_parameter.Value.ToString();
                        plainTextValue = load_parameter.Value.ToString();
                    }
					if (!string.IsNullOrEmpty(encodedValue))
					{
						// Replace spaces with %20 to avoid space with plus sign in URL
						encodedValue = System.Net.WebUtility.UrlEncode(encodedValue).Replace("+", "%20");
					}

					// Each parameter is substituted in list order on the string left by earlier
					// passes, so a value that itself contains "{Other}" can be replaced by a later
					// parameter. A placeholder with no matching parameter stays in the URL as
					// typed.
					sURL = sURL.Replace("{" + sParmName + "}", encodedValue);

					// Adding the "!" here will return the plain text value for the parameter (not
					// URL-encoded)
					sURL = sURL.Replace("{!" + sParmName + "}", plainTextValue);
				}
			}
			return sURL;
		}
		/// <summary>
		/// The order of these rules must match the order of the vars saved in ParameterRuntime
		/// This should also show up in the developer guide.
		/// </summary>
		/// <returns></returns>
		public object[][] ListRuleOptions()
		{
			object[][] data = new object[4][];

			// Row positions are significant: they must match the order of the runtime variables,
			// so insert new rules only at the end.
			data[0] = new object[] {
				HTTPURL_SETTING,
				"URL to open",
				"string"
			};
			data[1] = new object[] {
				OPENNEWWINDOW_SETTING,
				"Open new window",
				"string"
			};
			data[2] = new object[] {
				AUTOLAUNCH_SETTING,
				"Launch automatically",
				"string"
			};
			data[3] = new object[] {
				PAGETITLE_SETTING,
				"Web page title",
				"string"
			};

			return data;
		}
		
		/// <summary>
		/// Called during prerule shortcut function to determine task state
		/// </summary>
		/// <returns></returns>
		public object CompleteTask()
		{
			// Return an enum to serialize
			return TaskState.Completed;
		}
		/// <summary>
		/// Loads parameters that apply just to the current task
		/// </summary>
		/// <param name="taskInfo">Each value pair of task detail</param>
		public void LoadCurrentTaskInfo(object[][] taskInfo)
		{
			// ToDictionary throws on a duplicate key, and the indexer throws if "InstanceTaskSID"
			// is absent. The Replace below throws if the value is not a string.
			Dictionary<string, object> dVals = taskInfo.ToDictionary(o => o[0].ToString(), o => o[1]);

			// Required for posting back so other tasks can grab these values
			_sTaskSIDNoDash = dVals["InstanceTaskSID"] as string;
			// For runtime file name
			_sTaskSIDNoDash = _sTaskSIDNoDash.Replace("-", "");
		}
		/// <summary>
		/// Configuration settings for URL Source.
		/// </summary>
		private const string
			HTTPURL_SETTING = "URL",
			OPENNEWWINDOW_SETTING = "OpenNewWindow",
			AUTOLAUNCH_SETTING = "AutoLaunch",
			PAGETITLE_SETTING = "URLName";

		// Old-style nomenclature that was plain English text (vs. now codified system)
        private const string OPENNEWWINDOW_OLD_SETTING = "Open in New Window",
			AUTOLAUNCH_OLD_SETTING = "Auto Redirect";

		// The Obvetro GUID for a Task Instance
		private const string INSTANCETASKSIDNODASH = "InstanceTaskSIDNoDash";

		// Set by LoadCurrentTaskInfo and added to runtime settings
		private string _sTaskSIDNoDash;
    }
}
