using System;
using System.Collections.Generic;
using System.Linq;

public class Milestone
{
    #region Configuration methods

    private IEnumerable<object[]> _configData;
    private Dictionary<string, int> _configSettingKeys = new Dictionary<string, int>();

    /// <summary>
    /// Loads the task config from Obvetro configuration data
    /// </summary>
    public void LoadOptions(object[][] configData)
    {
        //Reads the config stored in Obvetro DB into two-dimensional property MilestoneOptions
        if (configData != null && configData.Length > 1)
        {
            //Creates mapping from column name to value index in configData, so we can find Milestone values even though order of columns would change.
            object[] configSettings = configData[0];

            for (int i = 0; i < configSettings.Length; i++)
            {
                // A repeated column name keeps the index of its last occurrence; a null header
                // cell throws on ToString.
                _configSettingKeys[configSettings[i].ToString()] = i;
            }

            // Row 0 is the header, so only rows after it are data; a single-row input never
            // reaches this point and leaves MilestoneOptions unchanged.
            _configData = configData.Skip(1);
            if (_configData != null)
            {
                // Each option row holds only the Milestone column value, so later code reads m[0];
                // a row whose cell is not a string yields null, and a missing Milestone column
                // throws KeyNotFoundException.
                MilestoneOptions = _configData.Select(c => new object[] { c[_configSettingKeys["Milestone"]] as string }).ToArray();
            }
        }
    }

    /// <summary>
    /// Updates the task config from the Designer
    /// </summary>
    public void UpdateOptions(object[][] options)
    {
        MilestoneOptions = options;
    }

    #endregion

    #region Public Methods and Properties

    /// <summary>
    /// List config two dimensional array on Designer into content listbox.
    /// </summary>
    public object[][] ListConfig()
    {
        return MilestoneOptions;
    }

    /// <summary>
    /// List the options presented in runtime task settings.
    /// </summary>
    public object[][] ListRuntimeOptions()
    {
        // Key and label are the same milestone text, e.g. "Design" becomes { "Design", "Design" }.
        return MilestoneOptions.Select(m => new object[] { m[0], m[0] }).ToArray();
    }

    /// <summary>
    /// Data used to fill listbox with client-side configuration
    /// </summary>
    public object[][] SaveOptions()
    {
        var returnable = new List<object[]>();
        // The first row is the column label, so the client reads option rows from index 1.
        returnable.Add(new object[] { "Milestone" }); //Label
        returnable.AddRange(MilestoneOptions);
        return returnable.ToArray();
    }

    /// <summary>
    /// ListRuleOptions for the standard rule generator. oprions: Label, Inputs, Name
    /// </summary>
    public object[][] ListRuleOptions()
    {
        var options = new object[1][];
        //list options does not require mapping, return simple set
        options[0] = new object[] { "Milestone", "Milestone Choice", "string",
                    MilestoneOptions.Select(m => new object[] { m[0] , m[0] }).ToArray()
                    // array of key, value pairs for options.  Key and Value are same
                };
        return options;
    }

    /// <summary>
    /// Select from Widget
    /// </summary>
    public void Select(object[][] option)
    {   //option: second dimiension is selected key, value pairs from rule generator.  Single pair selected
        _selectedValue = option[0][0] as string;
    }

    private string _selectedValue;

    /// <summary>
    /// Provides the options for the Rest soap widget from stored config
    /// </summary>
    public IEnumerable<object[]> GetMilestonesForSOAP()
    {   //returned format corresponds to Widget option format
        var returnable = new object[1][];
        // The options sequence is deferred, so it reflects MilestoneOptions as it is when
        // enumerated, not when this method runs.
        returnable[0] = new object[] { null, "MilestoneOption", "List", true, 0, MilestoneOptions.Select(m => new object[] { m[0], m[0], false }) };
        return returnable;
    }

    public IEnumerable<object[]> GetMilestonesForREST()
    {
        var returnable = new List<object[]>();
        // Header row; the rows after it are the option rows unchanged, as key and label share one
        // value.
        returnable.Add(new object[] { "Value" });
        returnable.AddRange(MilestoneOptions); //milestone options have label and key equal to value
        return returnable;
    }

    public object[][] PostDataFromSOAP(IEnumerable<object[]> passedData)
    {
        if (passedData != null && passedData.Count() > 0)
        {   //first property from a call; value set
            var milestoneValueSet = passedData.ElementAt(0)[2];
            // A SOAP value can arrive as an XmlNode array; only the first node's Value is kept,
            // and a null or empty array throws here.
            if (milestoneValueSet is System.Xml.XmlNode[])
            {
                _selectedValue = ((System.Xml.XmlNode[])milestoneValueSet)[0].Value;
            }
            else
            {
                _selectedValue = milestoneValueSet.ToString();
            }

            // SaveData returns an object[][] built by List.ToArray, so this cast never yields
            // null; the result has a header row plus one value row.
            return SaveData() as object[][];
        }
        else
        {
            throw new Exception("No milestone value passed from web service post");
        }
    }


    /// <param name="passedData">Dictionary</param>
    public object[][] PostDataFromREST(IEnumerable<Dictionary<string, object>> passedData)
    {
        if (passedData != null && passedData.Count() > 0)
        {   //dictionary of parameters; value is first parameter
            // Only the first value of the first dictionary is used; dictionary value order is not
            // guaranteed, so callers should pass a single parameter.
            _selectedValue = passedData.ElementAt(0).Values.First().ToString();
            return SaveData() as object[][];
        }
        else
        {
            throw new Exception("No milestone value passed from web service post");
        }
    }

    /// <summary>
    /// Milestone is saved with milestone label and not milestone property
    /// </summary>
    public object SaveData()
    {
        var taskInstanceValues = new List<object[]>();

        taskInstanceValues.Add(new object[] { "Label", "Property", "Value" });
        // Label and Property must both be "Milestone" to match the stored task property name.
        taskInstanceValues.Add(new object[] { "Milestone", "Milestone", _selectedValue }); //name should be as in package.xml
        return taskInstanceValues.ToArray();
    }


    /// <summary>
    /// For system rule execution, set milestone to first element
    /// </summary>
    public object SaveSystemMilestone()
    {
        var taskInstanceValues = new List<object[]>();

        taskInstanceValues.Add(new object[] { "Label", "Property", "Value" });
        // With no configured options this throws IndexOutOfRangeException; the first configured
        // row becomes the selection.
        _selectedValue = MilestoneOptions[0][0] as string;
        taskInstanceValues.Add(new object[] { "Milestone", "Milestone", _selectedValue }); //name should be as in package.xml
        return taskInstanceValues.ToArray();
    }

    /// <summary>
    /// Update Request Test: Pass the selected option out because this task has no user-configurable settings.
    /// </summary>
    public object UpdateRequestMilestone()
    {
        return _selectedValue; //returns string
    }

    /// <summary>
    /// Completes the Milestone call, returns state.
    /// </summary>
    public object CompleteTask()
    {
        // Any non-null selection, even an empty string, reports Completed; until a value is set
        // the task stays Started.
        if (_selectedValue != null)
        {
            return TaskState.Completed.ToString();
        }
        else
        {
            return TaskState.Started.ToString();
        }
    }


    /// <summary>
    /// Completed and Started are returned by name via ToString, so renaming members changes the
    /// reported state strings.
    /// </summary>
    private enum TaskState : int
    {
        Started,
        Completed,
        Failed,
        Cancelled
    }

    #endregion

    #region Config Properties

    /// <summary>
    /// conventionally two-dimensional array holding the key value pairs used to populate our drop down
    /// </summary>
    public object[][] MilestoneOptions { get; set; }

    #endregion
}
