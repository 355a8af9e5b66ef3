/*
 * Declares data-only types for the task engine, with no logic of their own: an enum that marks a
 * data attribute as a task's input or output, a script holder, a mapping that ties a task type to
 * its scripts, object names, compiled library and dependencies, and two data-contract classes that
 * carry prefill data for task parameters.
 */
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService.FormBuilder;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionChoice;
using Obvetro.Workflow.IPlugIn.ITask;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using DataRow = System.Data.DataRow;
using DataSet = System.Data.DataSet;

namespace Obvetro.Workflow.AppService
{
    public partial class TaskEngine : BaseService 
    {
        /// <summary>
        /// to determine which data attribute is used to be a task' input or output
        /// </summary>
        public enum TaskObjectType
        {
            Input,
            Output
        }


    }

    /// <summary>
    /// Holds one named script text and a boolean Parameter flag.
    /// </summary>
    public class TaskScript
    {
        public string Name { get; set; }
        public string Script { get; set; }
        public bool Parameter { get; set; }
    }

    public class TaskTypeMapping
    {
        public string SID { get; set; }

        /// <summary>
        /// Not initialized, so it stays null until assigned; check it before iterating.
        /// </summary>
        public List<TaskScript> Scripts { get; set; }
        public string ConfigObject { get; set; }
        public string RuntimeObject { get; set; }
        public string ViewObject { get; set; }
        public string CompiledLib { get; set; }
        /// <summary>
        /// the namespace to import before executing the runtime object's assembly
        /// </summary>
        public string[] ExportTypes { get; set; }

        /// <summary>
        /// the dlls that the compiled assembly needs
        /// </summary>
        public string[] Dependencies { get; set; }

        public TaskType TaskType { get; set; }
    }


    #region Advanced Task Prefill Data


    /// <summary>
    /// Marked as a data contract, so DataContractSerializer and DataContractJsonSerializer write
    /// only the members tagged DataMember.
    /// </summary>
    [DataContract]
    public class TaskPrefill
    {
        [DataMember]
        public string TaskSID { get; set; }
        [DataMember]
        public string ParameterName { get; set; }
        [DataMember]
        public string PrefillType { get; set; }
        [DataMember]
        public string PrefillField { get; set; }
        /// <summary>
        /// Defaults to 0 when not set, so unset entries share the same ordinal.
        /// </summary>
        [DataMember]
        public int Ordinal { get; set; }
        /// <summary>
        /// Typed as object, so a data contract serializer throws if the runtime type is not a
        /// primitive or a registered known type.
        /// </summary>
        [DataMember]
        public object Value { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Meta1 { get; set; }
        [DataMember]
        public string Meta2 { get; set; }
        [DataMember]
        public string InstanceDataSID { get; set; }
        [DataMember]
        public DataType DataType { get; set; }
        [DataMember]
        public string ClientID { get; set; }
        [DataMember]
        public string SubType { get; set; }
        [DataMember]
        public string QuestionType { get; set; }
        [DataMember]
        public string MappingVal { get; set; }
        [DataMember]
        public string CustomLinkText { get; set; }
        [DataMember]
        public string FileAttribute { get; set; }
    }

    /// <summary>
    /// Carries a subset of the TaskPrefill fields, with the parameter name, value, meta fields,
    /// client ID, subtype and instance data SID, but no task, ordering or question metadata.
    /// </summary>
    [DataContract]
    public class PrefillValue
    {
        [DataMember]
        public string ParameterName { get; set; }
        [DataMember]
        public object Value { get; set; }
        [DataMember]
        public string Meta1 { get; set; }
        [DataMember]
        public string Meta2 { get; set; }
        [DataMember]
        public string ClientID { get; set; }
        [DataMember]
        public string SubType { get; set; }
        [DataMember]
        public string InstanceDataSID { get; set; }
    }


    #endregion
}
