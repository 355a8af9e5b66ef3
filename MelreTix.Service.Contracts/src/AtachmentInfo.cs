/*
 * Data contract that carries one attachment's details across the service boundary: file key, name,
 * path and stream endpoint, plus the task, its state and the question it belongs to, and who
 * created it and when. It holds no logic and does not derive from BaseContract.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    [XmlRoot(Namespace = "api.obvetro.com", ElementName = "attachmentinfo")]
    public class AtachmentInfo
    {
        [DataMember()]
        public string FileKey { get; set; }
        [DataMember()]
        public string FileName { get; set; }
        [DataMember()]
        public string FilePath { get; set; }
        [DataMember()]
        public string StreamEndpoint { get; set; }
        [DataMember()]
        public string TaskSID { get; set; }
        [DataMember()]
        public string TaskState { get; set; }
        [DataMember()]
        public string QuestionID { get; set; }
        [DataMember()]
        public string QuestionLabel { get; set; }
        [DataMember()]
        public DateTime CreatedDate { get; set; }
        [DataMember()]
        public string CreatedBy { get; set; }
    }
}
