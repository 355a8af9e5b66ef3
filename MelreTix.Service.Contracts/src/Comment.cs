/*
 * Data contract for a comment in a workflow instance's thread: its text, subject, author, date,
 * privacy and email flags, recipients and attachment details. The nested converter maps a
 * workflow-layer instance Comment into this contract. It then copies identity, dates and
 * permissions through BaseContract.Converter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    [XmlRoot(Namespace = "api.obvetro.com", ElementName = "comment")]
    public class Comment : BaseContract
    {
        [DataMember()]
        public int AttachmentCount { get; set; }
        [DataMember()]
        public DateTime CommentDate { get; set; }
        [DataMember()]
        public string CommentDateF { get; set; }
        [DataMember()]
        public string CommentedBy { get; set; }
        [DataMember()]
        public string CommenterSID { get; set; }
        [DataMember()]
        public bool Email { get; set; }
        [DataMember()]
        public bool HasRecipients { get; set; }
        [DataMember()]
        public string InstanceSID { get; set; }
        [DataMember()]
        public string Message { get; set; }
        [DataMember()]
        public bool Private { get; set; }
        [DataMember()]
        public Obvetro.Workflow.AppService.ContactList Recipients { get; set; }
        [DataMember()]
        public string ResponseSID { get; set; }
        [DataMember()]
        public string Subject { get; set; }
        [DataMember()]
        public string ThreadSID { get; set; }
        /// <summary>
        /// Import leaves CanEdit, SubComments and Attachments at their defaults, false and null.
        /// </summary>
        [DataMember()]
        public bool CanEdit { get; set; }
        [DataMember()]
        public List<Comment> SubComments { get; set; }
        [DataMember()]
        public List<CommentAttachment> Attachments { get; set; }


        #region Converter
        public class Converter
        {
            /// <summary>
            /// Returns null for a null comment instead of throwing, so callers mapping a list must
            /// expect null entries. Only the scalar fields and the Recipients value are copied.
            /// Nested replies and attachments are not mapped here.
            /// </summary>
            public static Comment Import(Obvetro.Workflow.AppService.Instance.Comment comment)
            {
                if (comment != null)
                {
                    var contractComment = new Comment
                    {
                        AttachmentCount = comment.AttachmentCount,
                        CommentDate = comment.CommentDate,
                        CommentDateF = comment.CommentDateF,
                        CommentedBy = comment.CommentedBy,
                        CommenterSID = comment.CommenterSID,
                        Email = comment.Email,
                        HasRecipients = comment.HasRecipients,
                        InstanceSID = comment.InstanceSID,
                        Message = comment.Message,
                        Private = comment.Private,
                        Recipients = comment.Recipients,
                        ResponseSID = comment.ResponseSID,
                        Subject = comment.Subject,
                        ThreadSID = comment.ThreadSID
                    };

                    // Runs after the object initializer. It casts the source to BaseObject, so the
                    // instance Comment type must derive from it, and fills ID, SID, the dates,
                    // their formatted strings and permissions.
                    BaseContract.Converter.Import(comment, contractComment);
                    return contractComment;
                }

                return null;
            }
        }
        #endregion

        #region Nested List class
        /// <summary>
        /// Wrapper that gives the ObjectList base an Items list of comments.
        /// </summary>
        [DataContract()]
        public class List : ObjectList
        {
            [DataMember()]
            public List<Comment> Items { get; set; }
        }
        #endregion
    }
}
