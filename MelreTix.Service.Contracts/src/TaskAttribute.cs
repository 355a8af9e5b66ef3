/*
 * Carries one key/value attribute of a task with its order and type, and imports it from the
 * workflow library's TaskAttribute. The contract names given here make it serialize as configdata,
 * and its list as configdatalist, under the stated namespace instead of under the class names.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;

    [DataContract(Namespace="api.obvetro.example",Name="configdata")]
    public class TaskAttribute : BaseContract 
	{    
		[DataMember] public string Key { get; set; }
        [DataMember] public string Value { get; set; }
        [DataMember] public int Ordinal { get; set; }
        [DataMember] public string Type { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// The source's KeyID becomes Key. There is no null check, so a null taskattr throws
            /// NullReferenceException when KeyID is read.
            /// </summary>
            public static TaskAttribute Import(Obvetro.Workflow.AppService.TaskAttribute taskattr)
            {
                TaskAttribute tk = new TaskAttribute
                {
                    Key = taskattr.KeyID
                    ,Value = taskattr.Value
                    ,Ordinal = taskattr.Ordinal
                    ,Type = taskattr.Type
                };
                BaseContract.Converter.Import(taskattr, tk);
                return tk;
            }
        }
        #endregion

        [DataContract(Namespace = "api.obvetro.example", Name = "configdatalist")]
        public class List : ObjectList
        {
            [DataMember]
            public List<TaskAttribute> Items { get; set; }
        }
    }
}
