/*
 * Configures and runs a process task that reads answers from a form task and turns mapped answers
 * into recipients and dated or numeric values for other tasks in the process. The configuration
 * side moves settings between the base class's config rows and private fields: LoadConfigData and
 * the Post methods fill the fields, the Get methods feed the settings pages, and SaveSettings
 * writes the fields back. At run time the calls must go in order: LoadAssignmentDataFromForm fills
 * each mapping's MappedValue, LoadMatchedRecipients turns Assignment values into contact rows in
 * ReturnVal, and SaveData emits runtime rows from both. UpdateRecipsForTasks compares current
 * mappings against _oldAssignedTaskSIDs to report which tasks gain or lose recipients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelreTix.TaskPlugin;

public class FormAssigner : Task_Base
{
    private const string FORM_SETTINGS_CACHE_KEY = "FormAssignerSettings";

    private string _assignedTaskSID;
    /// <summary>
    /// Task SIDs that held recipients before the current edit; UpdateRecipsForTasks reports a zero
    /// count for any of them that no longer receives recipients.
    /// </summary>
    private List<string> _oldAssignedTaskSIDs = new List<string>();
    private bool _queueIndividuals = false;
    private string _formAssignmentTask;
    /// <summary>
    /// Stays null until mappings are loaded from config or posted; several methods check for null
    /// before using it.
    /// </summary>
    private List<AssignmentMapping> _assignmentMappings;
    private string _timeBasedHour;
    private string _timeBasedAMPM;
    private string _timeBasedZone;

    /// <summary>
    /// Used by LoadAssignmentDataFromForm to keep only task data rows that came from the configured
    /// form task.
    /// </summary>
    public string MappedFormTaskSID { get { return _formAssignmentTask; } }

    #region Public Methods
    /// <summary>
    /// Hides the base LoadConfigData with new, so it runs only when called through a FormAssigner
    /// reference.
    /// </summary>
    public new void LoadConfigData(object[][] configData)
    {

        InitializeConfigData(configData);

        if (HasConfigData)
        {
            _assignedTaskSID = GetConfigVal("Assigned Task") as string;
            // The direct cast needs the config lookup to return a boxed bool; a null result would
            // throw here.
            _queueIndividuals = (bool)GetConfigVal("Queue Individuals", "boolean");
            _formAssignmentTask = GetConfigVal("FormAssignmentTask") as string;
            _timeBasedHour = GetConfigVal("TimeBasedHour") as string;
            _timeBasedAMPM = GetConfigVal("TimeBasedAMPM") as string;
            _timeBasedZone = GetConfigVal("TimeBasedZone") as string;
            // Mappings are read only when the config holds an AssignmentMapping column; otherwise
            // _assignmentMappings stays as it was.
            if (ConfigSettingExists("AssignmentMapping"))
            {
                LoadAssignmentMappings();
            }

        }
    }

    /// <summary>
    /// Converts configData into _assignmentMappings
    /// </summary>
    public void LoadAssignmentMappings()
    {
        // Config rows become mappings, each field read with the row-scoped GetConfigVal overload
        // so that every row yields its own type, question, target task and offset.
        _assignmentMappings = _configData.Where(c => GetConfigVal("AssignmentMapping") != null)
            .Select(c =>
                new AssignmentMapping()
                {
                    MappingType = GetConfigVal("AssignmentMapping", c) as string,
                    QuestionSID = GetConfigVal("Question ID", c) as string,
                    MappedTask = GetConfigVal("ApplyToTaskSID", c) as string,
                    Offset = GetConfigVal("Offset", c) as string
                }).ToList();

        // Recipient mappings record their target task, or the main assigned task when none is set,
        // so later recipient updates know which tasks already had recipients.
        _oldAssignedTaskSIDs.AddRange(_assignmentMappings.Where(am => am.MappingType != null && am.MappingType.Equals("Recipient")).Select(am => !string.IsNullOrEmpty(am.MappedTask) ? am.MappedTask : _assignedTaskSID));
    }

    /// <summary>
    /// Parses taskSettings array and assigns passes the data into specific properties in this class
    /// </summary>
    /// <param name="taskSettings">array of String[] containing name/value pairs (no defaults)</param>
    public void PostTaskSettings(object[][] taskSettings)
    {
        // Keys come from the first entry of each row, so a null name throws and a repeated name
        // makes ToDictionary throw.
        var ts = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);

        #region Make sure that the prior assigned Task ids are in the


        //if the prior assigned task wasn't for another topic, add it to the oldAssignedTaskSIDs
        if (!_oldAssignedTaskSIDs.Exists(oat => string.Equals(oat, _assignedTaskSID, StringComparison.OrdinalIgnoreCase)))
            _oldAssignedTaskSIDs.Add(_assignedTaskSID);

        #endregion

        // The indexer throws KeyNotFoundException when AssignedTask or FormAssignmentTask is
        // absent. The previous assigned task has already been saved above, so it can still be
        // zeroed later.
        _assignedTaskSID = ts["AssignedTask"] as string;
        _formAssignmentTask = ts["FormAssignmentTask"] as string;


        // QueueIndividuals falls back to false when omitted, unlike the TimeBased values below,
        // which keep their prior values when their keys are missing.
        if (ts.ContainsKey("QueueIndividuals"))
            _queueIndividuals = Convert.ToBoolean(ts["QueueIndividuals"]);
        else
            _queueIndividuals = false;

        if (ts.ContainsKey("TimeBasedHour"))
            _timeBasedHour = ts["TimeBasedHour"] as string;

        if (ts.ContainsKey("TimeBasedZone"))
            _timeBasedZone = ts["TimeBasedZone"] as string;

        if (ts.ContainsKey("TimeBasedAMPM"))
            _timeBasedAMPM = ts["TimeBasedAMPM"] as string;


    }


    /// <summary>
    /// Parses assignmentMapping array and assigns passes the data into specific properties in this class
    /// </summary>
    /// <param name="assignmentMappings">array of string[] containing name/value pairs (no defaults)</param>
    public void PostAssignmentMappings(object[][] assignmentMappings)
    {
        // Each posted row needs at least two entries, type and question SID, or the indexer
        // throws; the target task and offset are optional and become null when absent.
        _assignmentMappings = assignmentMappings
            .Select(o => new AssignmentMapping()
            {
                MappingType = o[0] as string,
                QuestionSID = o[1] as string,
                MappedTask = (o.Length > 2) ? o[2] as string : null,
                Offset = (o.Length > 3) ? o[3] as string : null
            })
            .ToList();
    }


    /// <summary>
    /// Returns the entire list of tasks for the process as an array of object[] with each having [SID, Name, TaskTypeSID]
    /// </summary>
    /// <returns>array of object[] with each containing [SID, Name, TaskTypeSID]</returns>
    public object[][] GetAssignableTasksList()
    {
        // Rows are shaped [SID, Name, TaskTypeSID] for the settings page dropdowns.
        var tasks = _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList();
        // A leading row with a null SID lets the page offer no default task.
        tasks.Insert(0, new object[] { null, "(No Default Task)", null });

        return tasks.ToArray();
    }

    /// <summary>
    /// Returns the entire list of tasks for the process as an array of object[] with each having [SID, Name, TaskTypeSID]
    /// </summary>
    /// <returns>array of object[] with each containing [SID, Name, TaskTypeSID]</returns>
    public object[][] GetMappableTasksList()
    {
        var tasks = _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList();

        // The "all" SID is the value that UpdateRecipsForTasks treats as every mapped task plus
        // the assigned task.
        tasks.Insert(0, new object[] { "all", "(All Applicable Tasks)", null });

        return tasks.ToArray();
    }


    /// <summary>
    /// Returns the entire list of form tasks in the process for form assignment task, returned as array of object[] with each having [SID, Name, TaskTypeSID]
    /// </summary>
    /// <returns>array of object[] with each containing [SID, Name, TaskTypeSID]</returns>
    public object[][] GetFormTaskList()
    {
        // Only tasks of these two task type SIDs are offered as the source form; the type
        // comparison ignores case.
        return _processTasks.Where(t => t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase) || t.TaskTypeSID.Equals("f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77", StringComparison.OrdinalIgnoreCase))
            .Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID })
            .ToList().ToArray();
    }

    /// <summary>
    /// Returns all of the settings selected from the first page of the configuration
    /// </summary>
    /// <returns>An object matrix containing the parameters and settings of the configuration</returns>
    public object[][] GetConfigSettings()
    {

        // The capacity of 2 is only a starting size; up to six rows can be added.
        List<object[]> settings = new List<object[]>(2);

        // Nothing is returned until a form task is chosen, so the first page starts empty.
        if (_formAssignmentTask != null)
        {
            settings.Add(new object[] { "QueueIndividuals", _queueIndividuals });

            // Always add the form assignment task regardless
            settings.Add(new object[] { "FormAssignmentTask", _formAssignmentTask });

            if (!string.IsNullOrEmpty(_assignedTaskSID))
            {
                // The assigned task is matched case-insensitively here.
                var task = _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                // The assigned task is returned only if it still exists in the process, and it is
                // returned with the casing the process list uses.
                if (task != null)
                    settings.Add(new object[] { "AssignedTask", task.SID });

            }

            settings.AddRange(GetConfigKeyValuePairs(new string[]{ "TimeBasedHour", "TimeBasedAMPM", "TimeBasedZone"}));

        }

        return settings.ToArray();

    }

    /// <summary>
    /// Returns all of the AssignmentMappings for the second page of the configuration
    /// </summary>
    public object[][] GetAssignmentMappings()
    {
        //Form List
        List<object[]> tsMappedFields = new List<object[]>();

        // Form questions take precedence over task mappings as the lookup source. Rows whose
        // QuestionSID is "SID" are skipped, and mappings whose question is not found yield null,
        // which the final filter drops.
        if (_assignmentMappings != null && _formQuestions != null)
        {
            tsMappedFields = _assignmentMappings.Where(m => m.QuestionSID != "SID")
                .Select(m =>
                    {
                        var q = _formQuestions.Where(qs => qs.SID == m.QuestionSID).FirstOrDefault();
                        if (q == null) return null;
                        return new object[]{ 
                            q.SID,
                            q.ID,
                            q.Label,
                            m.MappingType,
                            m.MappedTask,
                            (m.MappingType != "Assignment" && m.MappingType != "Priority") ? m.Offset : null
                          };


                    }
                    ).ToList();
                           
        }
        else if (_assignmentMappings != null && _taskMappings != null)
        {
            // Same shape as the form branch, with the task mapping's Key and Text standing in for
            // the question ID and Label.
            tsMappedFields = _assignmentMappings.Where(m => m.QuestionSID != "SID")
                .Select(m =>
                {
                    var q = _taskMappings.Where(qs => qs.SID == m.QuestionSID).FirstOrDefault();
                    if (q == null) return null;
                    return new object[]{
                            q.SID,
                            q.Key,
                            q.Text,
                            m.MappingType,
                            m.MappedTask,
                            (m.MappingType != "Assignment" && m.MappingType != "Priority") ? m.Offset : null
                            
                          };


                }
                    ).ToList();

        }
        // Drops the null entries that unmatched questions produced in either branch.
        return tsMappedFields.Where(m => m != null).ToArray();


    }

    /// <summary>
    /// Returns the list of all of the forms questions
    /// </summary>
    public object[][] GetQuestions()
    {
        // Returns null, not an empty array, when neither forms questions nor task mappings are
        // available.
        object[][] questionVals = null;
        if (_formQuestions != null)
        {
            questionVals = _formQuestions.Select(q => new object[] { q.SID, q.Label }).ToArray();

        }
        else if (_taskMappings != null)
        {
            questionVals = _taskMappings.Select(q => new object[] { q.SID, q.Text }).ToArray();
        }

        return questionVals;

    }

    /// <summary>
    /// Returns the three time-of-day settings as key/value rows read from config, not from the
    /// private fields.
    /// </summary>
    public IEnumerable<object[]> GetAdvancedSettings()
    {
        return GetConfigKeyValuePairs(new string[]{"TimeBasedHour", "TimeBasedAMPM", "TimeBasedZone"}).ToArray();
    }
    public void PostAdvancedSettings(IEnumerable<object[]> keyVals)
    {
        // Writes posted key/value rows straight into config; the private TimeBased fields are not
        // updated here.
        UpdateConfigDataFromKeyValPairs(keyVals, null);
    }

    /// <summary>
    /// Saves all of the properties into configData and returns it
    /// </summary>
    /// <returns>matrix of config data</returns>
    public object[][] SaveSettings()
    {

        // Declares the column names of the config matrix before any values are appended.
        SetConfigDataAttributes(new string[] {
            "Assigned Task",
            "Queue Individuals",
            "FormAssignmentTask",
            "TimeBasedHour",
            "TimeBasedZone",
            "TimeBasedAMPM",
            "AssignmentMapping",
            "Question ID",
            "ApplyToTaskSID",
            "Offset"
        });

        // Queue Individuals is stored as the string "True" when set and as null when false.
        AppendToConfigData(new object[]{
            "Assigned Task", _assignedTaskSID,
            "Queue Individuals", _queueIndividuals ? _queueIndividuals.ToString() : null,
            "FormAssignmentTask", _formAssignmentTask,
            "TimeBasedHour", _timeBasedHour,
            "TimeBasedZone", _timeBasedZone,
            "TimeBasedAMPM", _timeBasedAMPM
        });

        // Mapping rows are written only when the form task read back from config matches the
        // current one (culture-aware, ignoring case); when they differ, no mapping rows are
        // appended.
        string priorFormTaskSID = GetConfigVal("FormAssignmentTask") as string;

        if (string.Equals(_formAssignmentTask, priorFormTaskSID, StringComparison.CurrentCultureIgnoreCase) && _assignmentMappings != null)
        {
            for (int i = 0; i < _assignmentMappings.Count; i++)
            {
                // Each mapping goes into config row i, so row order matches list order.
                AppendToConfigData(i,
               new object[]{
                "AssignmentMapping",  _assignmentMappings[i].MappingType,
                "Question ID", _assignmentMappings[i].QuestionSID,
                "ApplyToTaskSID", _assignmentMappings[i].MappedTask,
                "Offset", _assignmentMappings[i].Offset
               }
                );
            }
        }

        return ExportConfigData().ToArray();

    }

    /// <summary>
    /// Returns [taskSID, count] pairs: 1 for tasks that newly receive recipients and 0 for tasks
    /// that had them before but no longer do.
    /// </summary>
    public object[][] UpdateRecipsForTasks()
    {
        List<object[]> recipSettings = new List<object[]>(2);

        if (_assignmentMappings != null)
        {
            
            _assignmentMappings.Where(am => am.MappingType.Equals("Assignment")).ToList()
                .ForEach(rm =>
                {


                    // An Assignment mapping without a target task gives its recipients to the main
                    // assigned task, added only once.
                    if (string.IsNullOrEmpty(rm.MappedTask) && !string.IsNullOrEmpty(_assignedTaskSID))
                    {

                        //add primary task, give one
                        if (!recipSettings.Exists(rs => (rs[0] as string) == _assignedTaskSID))
                            recipSettings.Add(new object[] { _assignedTaskSID, 1 });
                    }
                    else if (!string.IsNullOrEmpty(rm.MappedTask) && rm.MappedTask != "all" && !recipSettings.Exists(rs => (rs[0] as string) == rm.MappedTask))
                    {
                        //add specified task, give one
                        recipSettings.Add(new object[] { rm.MappedTask, 1 });

                    }
                    else if (!string.IsNullOrEmpty(rm.MappedTask) && rm.MappedTask == "all")
                    {

                        // "all" covers the main assigned task plus every mapping that names a
                        // specific task.
                        if (!recipSettings.Exists(rs => (rs[0] as string) == _assignedTaskSID))
                            recipSettings.Add(new object[] { _assignedTaskSID, 1 }); //assign it to the top task because all includes it

                        _assignmentMappings.ForEach(am =>
                        {
                            if (!string.IsNullOrEmpty(am.MappedTask) && am.MappedTask != "all") //a specified task
                                if (!recipSettings.Exists(rs => (rs[0] as string) == am.MappedTask))
                                    recipSettings.Add(new object[] { am.MappedTask, 1 });
                        });

                    }
                });

            //take all the old ids remove the ones we've found to not take away recipients any more than we have to
            var notFoundAssignedTaskSIDs = _oldAssignedTaskSIDs.Where(oat => recipSettings.Exists(rs => (rs[0] as string) == oat) == false).ToList();

            // Tasks that already had recipients are left out, since their state does not change.
            // Example: old [A, B] and found [A, C] give [C, 1] here, then [B, 0] is added below.
            // This match is case-sensitive.
            recipSettings = recipSettings.Where(rs => !_oldAssignedTaskSIDs.Exists(oat => string.Equals(oat, rs[0] as string))).ToList();

            // Each previous task with no current mapping is reported with a count of 0.
            recipSettings.AddRange(notFoundAssignedTaskSIDs.Select(ad => new object[] { ad, 0 }));


        }

        return recipSettings.ToArray();

    }
    #endregion


    /// <summary>
    /// Run first at execution; the later matching and SaveData steps read the MappedValue set here.
    /// </summary>
    public void LoadAssignmentDataFromForm(IEnumerable<Dictionary<string, object>> taskData)
    {
        // A task configured with no mapping rows has none loaded; the run goes on with none.
        if (_assignmentMappings == null) _assignmentMappings = new List<AssignmentMapping>();
        // For each mapping, rows from the mapped form task whose DataSID equals the question SID
        // (ignoring case) are ordered by InstanceTaskID, and the highest one's Value is taken as
        // the latest answer.
        _assignmentMappings.ForEach(am =>
            {

                // Each row must contain TaskSID and InstanceTaskID, and InstanceTaskID must be a
                // boxed int for the cast.
                var tdVal = taskData
                    .Where(ta => ta["TaskSID"].ToString() == MappedFormTaskSID && ta.ContainsKey("DataSID") && ta["DataSID"] != null && ta["DataSID"].ToString().Equals(am.QuestionSID, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(ta => (int)ta["InstanceTaskID"]).FirstOrDefault();


                // When no row matches, MappedValue keeps any value it already had.
                if (tdVal != null)
                    am.MappedValue = tdVal["Value"] as string;
                                
            });
    }

    /// <summary>
    /// Requires LoadAssignmentDataFromForm to have run. Each Assignment mapping with a value is
    /// resolved to contact rows stored in ReturnVal for SaveData.
    /// </summary>
    public void LoadMatchedRecipients()
    {
        _assignmentMappings.Where(am => am.MappingType == "Assignment" && !string.IsNullOrEmpty(am.MappedValue)).ToList().ForEach(rm =>
        {
            /*
             * at this point these can only be:
             * comma separated guids
             * comma separated contact ids (int)
             * comma separated full name of users
             * 
             * the questions if they're the following:
             * 
            [fec48aae-b8c2-4d1a-9843-f592d64c21c0][sc.contact]
            [8c33c2ff-8b37-41c3-9b71-e2a68240a50c][sc.group]
            [e9cf58d1-cbfc-40b1-8d85-57b6a7e19a2f][assign.process]
            [3304407a-9d84-4eb7-ad02-36c7ead67a5a][sc.searchtext][sc.displayname]
            [c9b2655f-5d7d-40c8-99a8-c255b0fad8e9][freetext.universal][space]
             
             * */
            bool isGuids = false;
            // A single value that is neither an int nor a name is searched as a contact GUID by
            // default.
            string searchField = "CONTACT_GUID";
            int assignedFieldInt = 0;
            object assignedField = rm.MappedValue;

            //took the first value of the mapped value, see if its a guid or not
            bool isGuidList = false;
            bool isNameList = false;
            bool isIdList = false;
            // A comma marks a list. Only the first entry decides whether the whole list is GUIDs,
            // contact ids or names.
            if (rm.MappedValue.IndexOf(',') != -1)
            {
                string testFirst = rm.MappedValue.Split(',')[0];

                try
                {
                    // The Guid constructor throws on text that is not a GUID, and the catch turns
                    // that into the id or name test.
                    assignedField = new Guid(testFirst);
                    isGuidList = true;
                }
                catch
                {//not a guid
                    // Only the first entry is parsed here. An int first entry marks the value as an
                    // id list, and anything else marks it as a name list.
                    isIdList = int.TryParse(testFirst, out assignedFieldInt);
                    isNameList = !isIdList;
                }


            }


            // Single value path. Example: "42" is not a GUID but parses as an int, so it is
            // searched on CONTACT_ID with the int 42; a plain name that parses as neither is
            // searched on NAME.
            if (!isGuidList && !isNameList && !isIdList)
            {

                try { assignedField = new Guid(rm.MappedValue); isGuids = true; }
                catch { isGuids = false; }




                if (int.TryParse(rm.MappedValue, out assignedFieldInt))
                {
                    searchField = "CONTACT_ID";
                    assignedField = assignedFieldInt;
                }
                else if (!isGuids)
                    searchField = "NAME";

                // The search takes one row of field names and one row of values.
                object[][] contacts = (object[][])CallServiceAction("iapi.contactmultisearch", new object[][] { new object[]
                    {   
                        searchField
                    },
                    new object[]
                    {
                        assignedField
                    }});

                // A non-null search result is kept as the recipients. For a GUID with no contact
                // match, member info is looked up instead.
                if (contacts != null)
                {
                    rm.ReturnVal = contacts; //these contacts go directly into the task record's recipient (tlk_taskrecipients) table
                    return;
                }
                else if (isGuids)
                {
                    rm.ReturnVal = (object[][])CallServiceAction("iapi.memberinfo", new object[][] { 
                            new object[] { 
                                assignedField.ToString() 
                        }});



                    return;
                }


                // When neither lookup applies, ReturnVal stays unset and SaveData emits no
                // recipients for this mapping.
                return;
            }
            else if (isNameList || isIdList)
            {
                List<object[]> tmpContacts = new List<object[]>();
                // Each list entry is searched on its own, passed as the split string without
                // trimming, and all hits are joined into one list.
                foreach (string assignText in rm.MappedValue.Split(','))
                {
                    object[][] contactGrabberReturn = (object[][])CallServiceAction("iapi.contactmultisearch", new object[][] { new object[]
                            {   
                                isNameList ? "NAME" : "CONTACT_ID"
                            },
                            new object[]
                            {
                                assignText
                            }});

                    if (contactGrabberReturn != null)
                        tmpContacts.AddRange(contactGrabberReturn);
                }


                // If no entry matched, ReturnVal is left unset.
                if (tmpContacts.Count > 0)
                {
                    rm.ReturnVal = tmpContacts.ToArray(); //these contacts go directly into the task record's recipient (tlk_taskrecipients) table
                    return;
                }
            }
            else if (isGuidList)
            {
                // A GUID list is sent in one member info call, with one row per entry.
                rm.ReturnVal = (object[][])CallServiceAction("iapi.memberinfo", rm.MappedValue.Split(',').Select(s => new object[] { s }).ToArray());

            }

        });
    }


    /// <summary>
    /// Re-uses the config data that's translated in to the runtime data to be shown in the settings of the task instance;
    /// </summary>
    public object SaveData()
    {

        // Declares the runtime columns; rows appended below fill only some of them.
        SetRuntimeDataAttributes(new string[] {
            "Property",
            "Value",
            "DataSID",
            "DataID",
            "Label",
            "MetaValue1",
            "MetaValue2",
            "Ordinal"
        }
        );

        // MetaValue2 holds the assigned task's name from the process list, or null if the task is
        // no longer in it.
        if (_assignedTaskSID != null)
            AppendToRuntimeData(new object[]{
                "Property", "Assigned Task",
                "Value", _assignedTaskSID,
                "Label", "Assigned Task",
                "MetaValue2", _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).Select(t => t.Name).FirstOrDefault()
            });

        // Only Assignment mappings with an answer can carry contact rows from
        // LoadMatchedRecipients.
        var loadableAssignmentMappings = _assignmentMappings.Where(am => am.MappingType == "Assignment" && !string.IsNullOrEmpty(am.MappedValue)).ToArray();

        int queueOrdinal = 0;
        for (int i = 0; i < loadableAssignmentMappings.Count(); i++)
        {
            if (loadableAssignmentMappings[i].ReturnVal != null)
            {
                var cons = loadableAssignmentMappings[i].ReturnVal as object[][];

                // Contact rows are read by position: [0] SID, [1] id as a boxed int, [2] label,
                // [3] value. The recipients are assigned to the mapping's task or, when none is
                // set, to the main task.
                for (int j = 0; j < cons.Length; j++)
                {
                    AppendToRuntimeData(new object[]{
                    "Property", "Assigned Recipients",
                    "Value", cons[j][3] as string,
                    "DataSID", cons[j][0] as string,
                    "DataID", (int)cons[j][1],
                    "Label", cons[j][2] as string,
                    "MetaValue1", cons[j][3] as string,
                    "MetaValue2", string.IsNullOrEmpty(loadableAssignmentMappings[i].MappedTask) ? _assignedTaskSID : loadableAssignmentMappings[i].MappedTask,
                    "Ordinal", _queueIndividuals ? queueOrdinal : 0
                });
                    // The ordinal counts across all mappings. Example: two mappings with two and
                    // one contacts give 0, 1, 2 when queueing; otherwise every ordinal is 0.
                    queueOrdinal++;

                }
                //DataClientID, DataID, DataSID, InstanceRecipTaskSID, InstanceRecipTaskID, InstanceTaskID, InstanceTaskSID, Property, SID, TaskSID, TaskState, Value
            }


        }

        // Non-Assignment mappings with an answer each emit one row, tagged with their target task.
        _assignmentMappings.ForEach(am =>
            {
                if (am.MappingType != "Assignment" && !string.IsNullOrEmpty(am.MappedValue))
                {

                    // Priority values and values without an offset are emitted unchanged.
                    if (!string.IsNullOrEmpty(am.Offset) && am.MappingType != "Priority")
                    {

                        DateTime tmpDt = DateTime.MinValue;
                        int tmpInt = 0;
                        bool isDate = DateTime.TryParse(am.MappedValue, out tmpDt);

                        bool isInt = int.TryParse(am.MappedValue, out tmpInt);
                        int offset = 0;
                        // The leading number is taken before the first h, m or d. Example: "3d"
                        // gives 3, and if the offset has no parsable number the value stays
                        // unchanged.
                        if (int.TryParse(am.Offset.ToLowerInvariant().Split('h', 'm', 'd')[0].Trim(), out offset))
                        {

                            // A date is tested first. "m" is checked before "h", and an offset
                            // with neither letter adds days, so "90m" adds 90 minutes and "5" adds
                            // 5 days.
                            if (isDate)
                            {
                                if (am.Offset.IndexOf("m", StringComparison.OrdinalIgnoreCase) != -1)
                                    tmpDt = tmpDt.AddMinutes(offset);
                                else if (am.Offset.IndexOf("h", StringComparison.OrdinalIgnoreCase) != -1)
                                    tmpDt = tmpDt.AddHours(offset);
                                else
                                    tmpDt = tmpDt.AddDays(offset);

                                // Shifted dates are written in a fixed sortable form, such as
                                // 2000-01-01 13:30:00.
                                am.MappedValue = tmpDt.ToString("yyyy-MM-dd HH:mm:ss");

                            }
                            else if (isInt)
                            {
                                // A whole-number answer has the offset added; "10" with offset
                                // "2d" becomes "12", since the unit is ignored for numbers.
                                am.MappedValue = (tmpInt + offset).ToString();
                            }

                        }
                    }

                    AppendToRuntimeData(new object[]{
                        "Property",am.MappingType,
                        "Value",am.MappedValue,
                        "MetaValue2",string.IsNullOrEmpty(am.MappedTask) ? _assignedTaskSID : am.MappedTask
                    });

                }
            });

        // Read from config rather than the private fields, so these are the last loaded or saved
        // values.
        string timeBasedHour = GetConfigVal("TimeBasedHour") as string;

        string timeBasedAMPM = GetConfigVal("TimeBasedAMPM") as string;

        string timeBasedZone = GetConfigVal("TimeBasedZone") as string;

        // Any mapping type ending in "Date" adds an AssignedHour row for the time of day.
        if (_assignmentMappings.Exists(am => am.MappingType.EndsWith("Date")))
        {
            if (!string.IsNullOrEmpty(timeBasedHour) && !string.IsNullOrEmpty(timeBasedAMPM) && !string.IsNullOrEmpty(timeBasedZone))
            {
                // Example: hour "9", "AM" and a zone join as "9 AM" followed by the zone.
                AppendToRuntimeData(new object[]
                {
                    "Property", "AssignedHour",
                    "Label","Assigned Hour",
                    "Value",timeBasedHour + " " + timeBasedAMPM +" "+timeBasedZone
                 });
            }
            else
            {
                // If any of the three parts is empty, midnight in the server's local time zone id
                // is used.
                AppendToRuntimeData(new object[]
                {
                    "Property", "AssignedHour",
                    "Label","Assigned Hour",
                    "Value", "12 AM "+TimeZoneInfo.Local.Id
                 });
            }

            
        }


        return ExportRuntimeData().ToArray();
    }

    public object CompleteTask()
    {
        // Returns the completed state as text.
        return (TaskState.Completed).ToString();
    }

    public object[] CompleteTaskAndRelaunchPersistentTasks()
    {
        // Returns the completed state together with the assigned task SID.
        return new object[] { TaskState.Completed.ToString(), _assignedTaskSID };
    }

    /// <summary>
    /// One mapping row. MappedValue holds the form answer, which SaveData may shift by Offset, and
    /// ReturnVal holds contact rows as object[][] for Assignment mappings.
    /// </summary>
    internal class AssignmentMapping
    {
        public string MappingType { get; set; }
        public string QuestionSID { get; set; }
        public string MappedValue { get; set; }
        public string MappedTask { get; set; }
        public string Offset { get; set; }
        public object ReturnVal { get; set; }
    }

    /// <summary>
    /// Column positions of a task data row, 0 through 13, with length giving the column count of
    /// 14.
    /// </summary>
    internal static class eTaskData
    {
        public const int DataClientID = 0;
        public const int DataID = 1;
        public const int DataSID = 2;
        public const int InstanceRecipTaskSID = 3;
        public const int InstanceRecipTaskID = 4;
        public const int InstanceTaskID = 5;
        public const int InstanceTaskSID = 6;
        public const int Property = 7;
        public const int SID = 8;
        public const int TaskSID = 9;
        public const int TaskState = 10;
        public const int Value = 11;
        public const int Meta1 = 12;
        public const int Meta2 = 13;
        public const int length = 14;
    }


}
