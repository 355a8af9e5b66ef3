using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreTix.TaskPlugin 
{
    /// <summary> 
    /// Defines a reusable plug-in task that starts a child process.
    /// </summary>
    public class ChildProcess : Task_Base
    {
        IEnumerable<object[]> _processInfo;

        #region Task properties

        public string ProcessSID { get; set; }

        #endregion // Task properties

        #region Task methods

        // Use LoadConfigData() to restore property values from stored config data.
        public void LoadConfigData(object[][] configData)
        {
            base.InitializeConfigData(configData);

            // With no stored data, ProcessSID keeps its current value.
            if (HasConfigData == false)
                return;

            // Stored under the key "Process ID", unlike the "ProcessSID" key used for run-time
            // input and GetConfigSettings; a non-string value becomes null.
            this.ProcessSID = GetConfigVal("Process ID") as string;
        }

        public void LoadProcessInfo(IEnumerable<object[]> info)
        {
            _processInfo = info;
        }

        // Use PostTaskSettings() to populate task property values from user input
        // at run time.
        public void PostTaskSettings(IEnumerable<object[]> taskSettings)
        {
            // Convert the field value pairs to an easier-to-use dictionary
            Dictionary<string, object> taskValues = taskSettings.ToDictionary(
                    o => o[0].ToString(), o => o[1]);

            // Use ContainsKey() to detect if the parameter exists
            if (taskValues.ContainsKey("ProcessSID"))
                this.ProcessSID = taskValues["ProcessSID"] as string;
        }

        // Use GetConfigSettings() to return the current setting values.
        public object[][] GetConfigSettings()
        {
            var configVals = new Dictionary<string, object>(2);
            configVals.Add("ProcessSID", this.ProcessSID);
            if (_processInfo != null)
                configVals.Add("Process", _processInfo.Where(i => i[0].ToString() == "Name").Select(i => i[1]).First());

            // Each key/value pair becomes a two-element array, for example { "ProcessSID", "42" },
            // matching the shape PostTaskSettings reads.
            return configVals.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        // Use SaveSettings() to persist property values.
        public object[][] SaveSettings()
        {
            // Attributes are declared before the value is appended, so that order is kept.
            SetConfigDataAttributes(new[] { "Process ID" });
            AppendToConfigData(new object[] { "Process ID", this.ProcessSID });

            return ExportConfigData().ToArray();
        }

        #endregion // Task methods
    }
}
