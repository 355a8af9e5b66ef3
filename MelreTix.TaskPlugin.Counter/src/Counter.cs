/*
 * Holds a Delay setting and a stored count for a task. Delay can come from loaded config rows or
 * posted settings, and is written back out as key/value rows. LoadData reads the count from stored
 * task rows, and UpdateCount reports that count plus one as runtime data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTix.TaskPlugin;

/// <summary>
/// Sample Task Definition
/// </summary>
public class Counter : Task_Base
{
	private int _count;

	public int Delay {get;set;}

	public void LoadConfigData(object[][] configData)
    {
		this.InitializeConfigData(configData);

		if (this.HasConfigData)
		{
			this.Delay = int.Parse(this.GetConfigVal("Delay") as string);
		}
	}

	public void LoadData(IEnumerable<object[]> taskData)
	{
		if(taskData!= null && taskData.Count() > 0)
		{
			// Column 11 of the first row holds the stored count; a null or empty value leaves
			// _count as it was.
			string c = taskData.First()[11] as string;
			if (!string.IsNullOrEmpty(c))
			{
				_count = int.Parse(c);
			}
		}
	}

	public void PostTaskSettings(IEnumerable<object[]> taskSettings) 
    {
		// Element 0 of each row is the key and element 1 the value; duplicate keys make
		// ToDictionary throw.
		var dict = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);

		if (dict.ContainsKey("Delay"))
		{
			this.Delay = int.Parse(dict["Delay"].ToString());
		}
	}

	public object[][] GetConfigSettings()
	{
		return new Dictionary<string, object>()
		{
			{ "Delay", this.Delay }
		}.Select(c => new object[] { c.Key, c.Value }).ToArray();
	}

	public object[][] SaveSettings()
    {
		this.SetConfigDataAttributes(new string[] {"Delay"});
		this.AppendToConfigData(new object[] { "Delay", this.Delay });
		
		return ((List<object[]>)this.ExportConfigData()).ToArray();
	}

	public object[][] UpdateCount()
	{
		this.SetRuntimeDataAttributes(new string[] { "Property", "Label", "Value"});
		// The value is _count+1, but _count itself is not changed. A stored count of "4" therefore
		// yields "5" on every call until LoadData runs again.
		this.AppendToRuntimeData(0, new object[] { "Property", "Count", "Label", "Count", "Value", (_count+1).ToString() });
		return ((List<object[]>)this.ExportRuntimeData()).ToArray();
	}

	// Callback to retrieving a list of Rule Options
	public object[][] ListRuleOptions()
	{
		object[][] data = new object[1][];

		data[0] = new object[3]{ "Count", "Count", "numeric"};
		return data;
	}

	public int GetDelay()
    {
		return this.Delay;
    }
}
