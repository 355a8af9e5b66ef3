/*
 * TaskType is a serializable description of a kind of task. Converter.Import copies Name,
 * PluginID, Shape, Image and IsSystem from the AppService type and then the base fields. The
 * caller must pass a non-null source, because reading tasktype.Name on null throws a
 * NullReferenceException.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class TaskType : BaseContract
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PluginID { get; set; }

        [DataMember]
        public bool IsSystem { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string Shape { get; set; }

        /// <summary>
        /// EngineLoaded, Language and Template carry no [DataMember], so the data contract
        /// serializer skips them, and Import does not set them either.
        /// </summary>
        public bool EngineLoaded { get; set; }

        public CodeLanguage Language { get; set; }

        public string Template { get; set; }

        public class Converter
        {
            public static TaskType Import(Obvetro.Workflow.AppService.TaskType tasktype)
            {
                var t = new TaskType
                {
                    Name = tasktype.Name,
                    PluginID = tasktype.PluginID,
                    Shape = tasktype.Shape,
                    Image =tasktype.Image,
                    IsSystem = tasktype.IsSystem
                };

                BaseContract.Converter.Import(tasktype, t);

                return t;
            }
        }

        /// <summary>
        /// XmlRoot names the root element "tasktypelist" in the given namespace when XmlSerializer
        /// writes a list.
        /// </summary>
        [DataContract]
        [XmlRoot(Namespace = "api.obvetro.com", ElementName = "tasktypelist")]
        public class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<TaskType> Items { get; set; }
        }
    }
}
