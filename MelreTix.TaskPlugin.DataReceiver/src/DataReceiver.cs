/*
 * Reads and writes general settings as object-array key-value pairs through the configuration
 * helpers inherited from Task_Base.
 */
using System.Collections.Generic;
using System.Linq;
using MelreTix.TaskPlugin;

public class DataReceiver : Task_Base
{
    public IEnumerable<object[]> GetGeneralSettings()
    {
        // ToArray runs the lookup once here, so callers get a fixed array rather than a deferred
        // sequence.
        return GetConfigKeyValuePairs("ReceiverType").ToArray();
    }
    public void PostGeneralSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals, null);
    }
}
