/*
 * Converts a workflow process definition between the service's Process type and this data
 * contract, which carries its flags, category, timing, e-mail overrides, publish state and tasks.
 * Import copies the service fields, converts each task through Task.Converter and then hands both
 * objects to BaseContract.Converter. Export builds a service Process from the contract in the same
 * way. CompleteInterval and PublishStatus use the service's own types, so they are assigned
 * without any conversion. The nested List wraps several processes under ObjectList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class Process : BaseContract
    {
        [DataMember]
        public bool AllowProcessComments { get; set; }
        [DataMember]
        public bool BypassStart { get; set; }
        [DataMember]
        public bool HideFlowTab { get; set; }
        [DataMember]
        public bool CanLaunchChild { get; set; }
        [DataMember]
        public bool CanCopyRequest { get; set; }
        [DataMember]
        public bool CanCancelRequest { get; set; }
        [DataMember]
        public string Category { get; set; }
        [DataMember]
        public string CategoryBranch { get; set; }
        [DataMember]
        public string CategorySID { get; set; }
        [DataMember]
        public Obvetro.Workflow.AppService.TimeInterval CompleteInterval { get; set; }
        [DataMember]
        public string CompleteTime { get; set; }
        [DataMember]
        public string DataObjectTypeSID { get; set; }
        [DataMember]
        public string DataObjectType { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool DisplayInStartMenu { get; set; }
        [DataMember]
        public bool ExposeMobile { get; set; }
        [DataMember]
        public bool HideInStandardUI { get; set; }
        [DataMember]
        public bool IsDelegationProcess { get; set; }
        [DataMember]
        public bool IsFeedbackProcess { get; set; }
        [DataMember]
        public bool IsObvetroOrientationProcess { get; set; }
        [DataMember]
        public bool IsPasswordChangeProcess { get; set; }
        [DataMember]
        public bool IsProfileUpdateProcess { get; set; }
        [DataMember]
        public bool IsUserRegistrationProcess { get; set; }
        [DataMember]
        public bool IsSystemProcess { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Objective { get; set; }
        [DataMember]
        public string ProcessInfoURL { get; set; }
        [DataMember]
        public string EmailUrlOverride { get; set; }
        [DataMember]
        public string EmailFromOverride { get; set; }
        [DataMember]
        public Obvetro.Workflow.AppService.PublishStatus PublishStatus { get; set; }
        /// <summary>
        /// Text form of the publish state for serialized clients. The getter always derives it from
        /// PublishStatus. The empty setter exists because the serializer needs both accessors on a
        /// data member, but it discards anything read, so a client cannot change the status through
        /// this text.
        /// </summary>
        [DataMember]
        public string PublishStatusF
        {
            // Enum ToString gives the member name. A value with no defined member prints as its
            // number, so an undefined raw value of 7 becomes "7".
            get { return PublishStatus.ToString(); }
            set { }
        }

        [DataMember]
        public string StyleTemplate { get; set; }
        /// <summary>
        /// Filled by Import, which converts each service task in order. It stays null when the
        /// service list is null.
        /// </summary>
        [DataMember]
        public List<Task> Tasks { get; set; }
        [DataMember]
        public bool IsTemplate { get; set; }
        [DataMember]
        public int Version { get; set; }
        [DataMember]
        public bool RestrictAccessToParticipants { get; set; }

        public class Converter
        {
            /// <summary>
            /// Returns null for a null process. Otherwise it builds the contract in one object
            /// initializer and then lets the base converter add the shared members.
            /// </summary>
            public static Process Import(Obvetro.Workflow.AppService.Process process)
            {
                if (process != null)
                {
                    // The Tasks entry in this initializer keeps null distinct from empty. A null
                    // service list stays null, an empty one becomes a new empty list, and three
                    // service tasks become three converted tasks in the same order, each made by
                    // Task.Converter.Import.
                    var obj = new Process
                    {
                        AllowProcessComments = process.AllowProcessComments,
                        HideFlowTab = process.HideFlowTab,
                        BypassStart = process.BypassStart,
                        CanCopyRequest = process.CanCopyRequest,
                        CanCancelRequest = process.CanCancelRequest,
                        CanLaunchChild = process.CanLaunchChild,
                        Category = process.Category,
                        CategoryBranch = process.CategoryBranch,
                        CategorySID = process.CategorySID,
                        CompleteInterval = process.CompleteInterval,
                        CompleteTime = process.CompleteTime,
                        DataObjectType = process.DataObjectType,
                        DataObjectTypeSID = process.DataObjectTypeSID,
                        Description = process.Description,
                        DisplayInStartMenu = process.DisplayInStartMenu,
                        EmailFromOverride = process.EmailFromOverride,
                        EmailUrlOverride = process.EmailUrlOverride,
                        ExposeMobile = process.ExposeMobile,
                        HideInStandardUI = process.HideInStandardUI,
                        RestrictAccessToParticipants = process.RestrictAccessToParticipants,
                        IsDelegationProcess=process.IsDelegationProcess,
                        IsFeedbackProcess = process.IsFeedbackProcess,
                        IsObvetroOrientationProcess = process.IsObvetroOrientationProcess,
                        IsPasswordChangeProcess = process.IsPasswordChangeProcess,
                        IsProfileUpdateProcess = process.IsProfileUpdateProcess,
                        IsUserRegistrationProcess = process.IsUserRegistrationProcess,
                        IsSystemProcess = process.IsSystemProcess,
                        Name = process.Name,
                        Objective = process.Objective,
                        ProcessInfoURL = process.ProcessInfoURL,
                        PublishStatus = process.PublishStatus,
                        StyleTemplate = process.StyleTemplate,
                        Tasks = (process.Tasks != null) ? process.Tasks.Select(t => Task.Converter.Import(t)).ToList() : null,
                        IsTemplate = process.IsTemplate,
                        Version = process.Version,
                    };
                    // Runs after the initializer, so the contract already holds its own fields
                    // when the base members are added.
                    BaseContract.Converter.Import(process, obj);
                    return obj;
                }
                return null;
            }

            /// <summary>
            /// The process must not be null. It is read directly, so a null throws
            /// NullReferenceException.
            /// </summary>
            public static Obvetro.Workflow.AppService.Process Export(Process process)
            {
                // The enum and TimeInterval values pass straight through because both sides use
                // the same service types.
                var obj = new Obvetro.Workflow.AppService.Process
                {
                    AllowProcessComments = process.AllowProcessComments,
                    HideFlowTab = process.HideFlowTab,
                    BypassStart = process.BypassStart,
                    CanCopyRequest = process.CanCopyRequest,
                    CanCancelRequest = process.CanCancelRequest,
                    CanLaunchChild = process.CanLaunchChild,
                    Category = process.Category,
                    CategorySID = process.CategorySID,
                    CompleteInterval = process.CompleteInterval,
                    CompleteTime = process.CompleteTime,
                    DataObjectType = process.DataObjectType,
                    DataObjectTypeSID = process.DataObjectTypeSID,
                    Description = process.Description,
                    DisplayInStartMenu = process.DisplayInStartMenu,
                    EmailFromOverride = process.EmailFromOverride,
                    EmailUrlOverride = process.EmailUrlOverride,
                    IsDelegationProcess = process.IsDelegationProcess,
                    IsFeedbackProcess = process.IsFeedbackProcess,
                    IsObvetroOrientationProcess = process.IsObvetroOrientationProcess,
                    IsPasswordChangeProcess = process.IsPasswordChangeProcess,
                    IsProfileUpdateProcess = process.IsProfileUpdateProcess,
                    IsUserRegistrationProcess = process.IsUserRegistrationProcess,
                    Name = process.Name,
                    Objective = process.Objective,
                    ProcessInfoURL = process.ProcessInfoURL,
                    PublishStatus = process.PublishStatus,
                    StyleTemplate = process.StyleTemplate,
                    IsTemplate = process.IsTemplate,
                    Version = process.Version,
                };
                // Mirrors Import: the own fields are set first, then the base converter runs with
                // the contract as source and the service object as target.
                BaseContract.Converter.Export(process, obj);
                return obj;
            }
        }

        /// <summary>
        /// Serializable wrapper that carries a batch of processes in Items, alongside whatever
        /// ObjectList itself contributes.
        /// </summary>
        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<Process> Items { get; set; }
        }
    }
}
