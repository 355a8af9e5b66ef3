using System;
using System.Linq;
using System.Collections.Generic;
using MelreTix.TaskPlugin;

public class PickDataObject : Task_Base
{
	//get any settings here
	public IEnumerable<object[]> GetGeneralSettings()
	{
		return GetConfigKeyValuePairs(new[] { "DataObjectTypeSid", "SetProcessObject" }).ToArray();
	}

	//save any settings here
	public void PostGeneralSettings(IEnumerable<object[]> keyVals)
	{
		UpdateConfigDataFromKeyValPairs(keyVals);
	}

	private void SetRuntimeAttributes()
	{
		SetRuntimeDataAttributes(new[] { "Property", "ObjectType", "Label", "Value", "DataType", "Ordinal"});
	}

	/// <summary>
	/// Stores the selected data object and returns it as runtime data.
	/// </summary>
	/// <param name="attributes">The attributes.</param>
	public object[][] SaveSelectedDataObject(object[][] attributes)
    {
        // Runtime attribute names must be declared before appending, in the same order as the
        // name/value pairs that follow.
        SetRuntimeAttributes();
        // Only the first row is read, and its second column must hold the record's SID; a
        // non-string value leaves the stored choice null.
        _sSelectedDataObjectSID = attributes[0][1] as string;
        AppendToRuntimeData("Property", "DataObjectId", "ObjectType", "DataObjectId", "Label", "Object Selected", "Value", _sSelectedDataObjectSID, "DataType", "String", "Ordinal", 0);
		return ExportRuntimeData().ToArray();   
    }

	private string _sSelectedDataObjectSID = string.Empty;
	public string GetSelectedDataObject()
    {
        return _sSelectedDataObjectSID;
    }

	/// <summary>
	/// Gets the type of data object to be selected.
	/// </summary>
	public string GetDataObjectType()
	{
		return GetConfigVal("DataObjectTypeSid") as string;
	}

	/// <summary>
	/// This defines the task completion criteria for a task. Completes without any user interaction.
	/// </summary>
	public object CompleteTask()
	{
		return TaskState.Completed;
	}

	public object[][] ListRuleOptions(object[][] attributes)
	{
		object[][] retVal = null;
		

			// The unconfigured check comes first, so a missing record type wins over missing
			// attributes.
			if (string.IsNullOrEmpty(GetConfigVal("DataObjectTypeSid") as string))
			{
				retVal = new object[1][];
				retVal[0] = new object[] { "Task_Not_Configured", "Task Not Configured", "string" };
				return retVal;
			}

			if(attributes == null)
			{
				retVal = new object[1][];
				retVal[0] = new object[] { "No_Attributes_For_Type", "Object Type Not Configured", "string" };
				return retVal;
			}

			// Returns one option per attribute row; an empty array yields no options.
			retVal = new object[attributes.Length][];
			for (var lp = 0; lp < attributes.Length; lp++ )
			{
				// Each rule option key is "DATAOBJECT;" followed by the field name in column 0;
				// column 1 becomes the label, e.g. {"Name","Full Name"} gives
				// {"DATAOBJECT;Name","Full Name","string"}.
				retVal[lp] = new object[] { "DATAOBJECT;" + attributes[lp][0], attributes[lp][1], "string" };
			}

		return retVal;
	}
}
