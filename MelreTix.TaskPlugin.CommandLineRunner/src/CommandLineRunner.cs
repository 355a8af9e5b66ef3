/*
 * Runs a configured external command as a workflow task and keeps a record of the run. Settings
 * are read and written as key/value rows through the base class config. Load parameters are built
 * from config and then given prefill values, and ReplaceParams puts each parameter's value in
 * place of its name inside the command and arguments. RunCommand starts the process and stores the
 * command line, any captured output or exception text, and the resulting state in fields.
 * SaveCommand then writes those fields out as runtime data and CompleteTask returns the state, so
 * RunCommand must run first for them to hold anything beyond their initial values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTix.TaskPlugin;
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using System.Diagnostics;
using System.Security;

public class CommandLineRunner : Task_Base
{
    /// <summary>
    /// Stays Started until RunCommand either sees the process exit (Completed) or catches an
    /// exception (Failed).
    /// </summary>
    private TaskState _currentTaskState = TaskState.Started;
    /// <summary>
    /// An empty string means "nothing to report": SaveCommand skips the Output and Error rows while
    /// these are still empty.
    /// </summary>
    private string _out = string.Empty;
    private string _error = string.Empty;
    /// <summary>
    /// Set by RunCommand after parameter substitution, so SaveCommand records the command line as
    /// launched rather than the raw setting.
    /// </summary>
    private string _commandline = string.Empty;

    private const string COMMAND_SETTING = "Command";
    private const string ARGS_SETTING = "Arguments";
    private const string WORKINGDIR_SETTING = "WorkingDirectory";

    //Security Settings
    private const string USER_NAME_SETTING = "UserName";
    private const string PASSWORD_SETTING = "Password";
    
    private const string CAPTURE_OUTPUT_SETTING = "CaptureOutput";
    private const string INSTANCETASKSIDNODASH = "InstanceTaskSIDNoDash";
    private const string OUTPUT = "Output";
    private string _sTaskSIDNoDash;


    public List<MappingParameter> LoadParameters { get; set; }

    

    public void PostCommandSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals, null);
    }


    public IEnumerable<object[]> GetCommandSettings()
    {
        
        var config = new Dictionary<string, object>
            {
                {COMMAND_SETTING, GetConfigVal(COMMAND_SETTING)},
                {ARGS_SETTING, GetConfigVal(ARGS_SETTING)},
                {WORKINGDIR_SETTING, GetConfigVal(WORKINGDIR_SETTING) },
                {CAPTURE_OUTPUT_SETTING, GetConfigVal(CAPTURE_OUTPUT_SETTING) },
                {USER_NAME_SETTING, GetConfigVal(USER_NAME_SETTING) },
                {PASSWORD_SETTING, GetConfigVal(PASSWORD_SETTING) }
            };

        // Each setting becomes a two-element row [name, value], and the value may be null for a
        // setting that was never saved.
        return config.Select(c => new[]{c.Key, c.Value}).ToArray();
    }

    public void FillLoadParameters()
    {
        LoadParameters =
            LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField","TaskSID");
    }


    /// <summary>
    /// Each parameter needs exactly one row whose column 1, unboxed as int, equals its Ordinal,
    /// because Single throws on zero or several matches. Columns 4 to 7 supply the value, two meta
    /// strings and the instance data id, and non-string entries in columns 5 to 7 become null
    /// through `as`. FillLoadParameters must run first, or LoadParameters is null and ForEach
    /// throws.
    /// </summary>
    public void LoadPrefillParams(object[][] mappingArray)
    {
        if (mappingArray != null)
        {
            LoadParameters.ForEach(p =>
            {
                var matchingRow =
                    mappingArray.Where(
                        pd => p.Ordinal == (int)pd[1]).Single();
                p.Value = matchingRow[4];
                p.Meta1 = matchingRow[5] as string;
                p.Meta2 = matchingRow[6] as string;
                p.InstanceDataSID = matchingRow[7] as string;
            });
        }
    }

    public DataItemsContainer GetLoadParameters()
    {
        // Returns null until FillLoadParameters has run.
        if (LoadParameters != null)
        {


            var container = new DataItemsContainer();

                container.Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters, true, "ParameterName", "PrefillType", "PrefillField","Description","TaskSID");
                container.ColumnHeaders = true;
                container.TotalItemCnt = LoadParameters.Count();
            return container;
        }

        return null;
    }

    // expects an array of Prefill Name, Prefill Type, Prefill Field
    public void PostLoadParameters(IEnumerable<object[]> paramData)
    {
        UpdateConfigData(paramData, "ParameterName", "PrefillType", "PrefillField", "TaskSID");
    }

    public object[][] GetPrefillTasksList()
    {
        return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Turns a missing or null setting into an empty string, so RunCommand can call string methods
    /// on every setting without null checks.
    /// </summary>
    private string formatParam(string paramName)
    {
        string param = string.Empty;
        if (GetConfigVal(paramName) != null)
        {
            param = GetConfigVal(paramName).ToString();
        }
        return param;
    }

    public object[][] RunCommand()
    {
        var rslt = new Dictionary<string, object>(2); 

        var sCommand = formatParam(COMMAND_SETTING).ToString();
        var sArgs = formatParam(ARGS_SETTING).ToString();
        var sWorkingDir = formatParam(WORKINGDIR_SETTING);
        var bCaptureOutput = formatParam(CAPTURE_OUTPUT_SETTING).ToString();
        var sUserName = formatParam(USER_NAME_SETTING).ToString();
        var sUserPassword = formatParam(PASSWORD_SETTING).ToString();
        SecureString securePassword = null;
        // The password goes into a SecureString only when it is non-empty, and otherwise
        // securePassword stays null.
        if (!string.IsNullOrEmpty(sUserPassword))
        {
            char[] aPassword = sUserPassword.ToCharArray();

            securePassword = new SecureString();
            foreach (char c in aPassword)
            {
                securePassword.AppendChar(c);
            }
        }

        sCommand = ReplaceParams(sCommand);
        if (!string.IsNullOrEmpty(sArgs))
        {
            sArgs = ReplaceParams(sArgs);
        }
        // Arguments are joined with a single space even when they are empty, so "tool.exe" with no
        // arguments is stored as "tool.exe " with a trailing space.
        _commandline = sCommand + " " + sArgs;

        
        try
        {
            
            Process pProcess = new Process();
            pProcess.StartInfo.FileName = sCommand;
            pProcess.StartInfo.Arguments = sArgs;
            // UseShellExecute must be false both to redirect standard output and to start the
            // process under another user name.
            pProcess.StartInfo.UseShellExecute = false;
            pProcess.StartInfo.RedirectStandardOutput = true;
            pProcess.StartInfo.CreateNoWindow = true;  // FALSE to show windows for debugging

            if (!string.IsNullOrEmpty(sWorkingDir))
            {
                pProcess.StartInfo.WorkingDirectory = sWorkingDir;
            }

            // Credentials are applied only when a user name is set, and a password without a user
            // name is ignored.
            if (!string.IsNullOrEmpty(sUserName))
            {
                
                   
                   pProcess.StartInfo.UserName = sUserName;
                   pProcess.StartInfo.Password = securePassword;
            }

            pProcess.Start();
            // Output is read to the end before WaitForExit, because waiting first can block if the
            // child fills the output pipe buffer.
            String sOutput = pProcess.StandardOutput.ReadToEnd();
            pProcess.WaitForExit();
            // Completed is set whenever the process exits, whatever its exit code.
            _currentTaskState = TaskState.Completed;

            // Only "yes" in any letter case turns on capture; otherwise the output is still read
            // but discarded.
            if (bCaptureOutput.ToLowerInvariant() == "yes")
            {
                _out = sOutput;
            }
            
          } catch (Exception ex) {
              // Any exception while starting or reading marks the task Failed and keeps the
              // message plus stack trace for the Error row in SaveCommand.
              _currentTaskState = TaskState.Failed;
              _error = ex.Message + Environment.NewLine + ex.StackTrace;    
          }
        return rslt.Select(c => new[] { c.Key, c.Value }).ToArray();
    }



    public object[][] SaveCommand()
    {
        string command = GetConfigVal(COMMAND_SETTING).ToString();
        command = ReplaceParams(command);

        SetRuntimeDataAttributes("Property", "Label", "Value");

        AppendToRuntimeData("Property", COMMAND_SETTING, "Label", COMMAND_SETTING, "Value", _commandline);
        if (_out != string.Empty)
        {
            AppendToRuntimeData("Property", OUTPUT, "Label", OUTPUT, "Value", _out);
        }
        if (_error != string.Empty)
        {
            AppendToRuntimeData("Property", "Error", "Label", "Error", "Value", _error);
        }
        return ExportRuntimeData().ToArray();


    }

    /// <summary>
    /// Replaces every occurrence of each parameter name, in list order and as plain text, so order
    /// matters. With "P" = "x" listed before "P2" = "y", the text "P2" becomes "x2". A null value
    /// replaces the name with an empty string.
    /// </summary>
    public string ReplaceParams(string sCommand)
    {
        if (String.IsNullOrEmpty(sCommand))
        {
            return sCommand;
        }

        string retVal = sCommand;

        if (LoadParameters != null && LoadParameters.Count > 0)
        {
            for (var i = 0; i < LoadParameters.Count; i++)
            {
                var p = LoadParameters[i];

                var paramName = p.ParameterName;
                var paramValue = p.Value == null ? string.Empty : p.Value.ToString();

                retVal = retVal.Replace(paramName, paramValue);
            }
        }

        return retVal;


    }



    /// <summary>
    /// Each row gives a name, a description and a type, and the names match the Property rows that
    /// SaveCommand can write.
    /// </summary>
    public object[][] ListRuleOptions()
    {
        object[][] rtn = new object[3][];
        rtn[0] = new object[] { COMMAND_SETTING, "Command to run", "string" };
        rtn[1] = new object[] { OUTPUT, "Output of command", "string" };
        rtn[2] = new object[] { "Error", "Error Message", "string" };
        return rtn;
    }

    public object CompleteTask()
    {
        return _currentTaskState;
    }

    public void LoadCurrentTaskInfo(object[][] taskInfo)
    {
        // Rows are [key, value]. Duplicate keys make ToDictionary throw, and a missing
        // InstanceTaskSID key throws on lookup.
        var task = taskInfo.ToDictionary(o => o[0].ToString(), o => o[1]);
        _sTaskSIDNoDash = task["InstanceTaskSID"] as string;
        // Strips every dash, so "ab-cd-ef" becomes "abcdef".
        _sTaskSIDNoDash = _sTaskSIDNoDash.Replace("-", "");
    }



   

}
