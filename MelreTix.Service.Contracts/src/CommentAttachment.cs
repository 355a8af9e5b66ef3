/*
 * Data contract naming one attachment on a comment by its name and SID, inheriting identity, dates
 * and permissions from BaseContract.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    [XmlRoot(Namespace = "api.obvetro.com", ElementName = "commentattachment")]
    public class CommentAttachment : BaseContract
    {
        [DataMember()]
        public String AttachmentName { get; set; }
        [DataMember()]
        public String AttachmentSID { get; set; }
    }
}
