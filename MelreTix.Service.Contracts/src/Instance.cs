/*
 * Turns engine instances from Obvetro.Workflow.AppService into the Instance contract; the
 * converter only imports. Converter.Import builds the full view of one instance, including its
 * task lists and process. It imports each viewable child, sibling and parent through
 * ImportNoRelatives, which copies only scalars, requester, client and open tasks. Both methods
 * finish by passing the new object to BaseContract.Converter.Import for the shared base members,
 * and List wraps a page of results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class Instance : BaseContract
    {
        /// <summary>
        /// Neither converter initializer sets UserSID or CommentCount, so imported instances carry
        /// them only if another step assigns them.
        /// </summary>
        [DataMember]
        public string UserSID { get; set; }
        [DataMember]
        public int CommentCount { get; set; }
        [DataMember]
        public string ClientSID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ProcessName { get; set; }
        [DataMember]
        public string ProcessSID { get; set; }
        /// <summary>
        /// Each date travels as a DateTime plus a string form in the matching F member. The
        /// converters copy both from the engine separately and never derive one from the other, so
        /// changing one does not change the other.
        /// </summary>
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public string StartDateF { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        [DataMember]
        public string EndDateF { get; set; }
        [DataMember]
        public DateTime LastActivityDate { get; set; }
        [DataMember]
        public string LastActivityDateF { get; set; }
        [DataMember]
        public DateTime LastMilestoneDate { get; set; }
        [DataMember]
        public string LastMilestoneDateF { get; set; }
        [DataMember]
        public string ParentSID { get; set; }
        [DataMember]
        public string ParentTaskSID { get; set; }
        [DataMember]
        public string DataObjectTypeSID { get; set; }
        [DataMember]
        public string DataObjectID { get; set; }
        /// <summary>
        /// The visibility flags map from differently named engine members: ParentCanSee comes from
        /// ParentCanSeeMe and SiblingsCanSee from SiblingsCanSeeMe, while CanSeeParent keeps its
        /// name.
        /// </summary>
        [DataMember]
        public bool CanSeeParent { get; set; }
        [DataMember]
        public bool SiblingsCanSee { get; set; }
        [DataMember]
        public bool ParentCanSee { get; set; }
        [DataMember]
        public InstanceState State { get; set; }
        [DataMember]
        public string LastMilestone { get; set; }
        [DataMember]
        public Contact Requester { get; set; }
        /// <summary>
        /// Client falls back to the requester when the engine has no client. Each call to
        /// Contact.Converter.Import builds a new Contact, so with no client the two members are
        /// separate but equal copies of the requester. Both are null only when both engine values
        /// are null.
        /// </summary>
        [DataMember]
        public Contact Client { get; set; }
        /// <summary>
        /// Process is set only by the full Import; relatives imported through ImportNoRelatives
        /// leave it null.
        /// </summary>
        [DataMember]
        public Process Process { get; set; }
        /// <summary>
        /// For example, importing P whose children are C1 and C2 gives two child contracts whose
        /// own ViewableChildren, ViewableSiblings and ViewableParent are null, even when C1 has
        /// children in the engine.
        /// </summary>
        [DataMember]
        public List<Instance> ViewableChildren { get; set; }
        [DataMember]
        public List<Instance> ViewableSiblings { get; set; }
        [DataMember]
        public Instance ViewableParent { get; set; }
        /// <summary>
        /// The three InstanceTask lists are imported element by element with
        /// InstanceTask.Converter.Import and exist only on the top-level contract; a null engine
        /// list stays null rather than becoming empty.
        /// </summary>
        [DataMember]
        public List<InstanceTask> InstanceTasks { get; set; }
        [DataMember]
        public List<InstanceTask> LatestPersistentInstanceTasks { get; set; }
        [DataMember]
        public List<InstanceTask> AllPersistentInstanceTasks { get; set; }
        /// <summary>
        /// Open tasks use InstanceRecipientTask.Converter.ImportNoExtras in both import paths, so
        /// relatives carry them too.
        /// </summary>
        [DataMember]
        public List<InstanceRecipientTask> CurrentUsersOpenTasks { get; set; }
        [DataMember]
        public List<InstanceRecipientTask> NextTasks { get; set; }
        [DataMember]
        public List<InstanceAttribute> Attributes { get; set; }

        /// <summary>
        /// Holds only static helpers with no shared state. Unlike the other converters alongside
        /// it, it has only import methods, so this class gives no way to turn an Instance contract
        /// back into an engine object.
        /// </summary>
        public class Converter
        {
            /// <summary>
            /// Each call allocates a new graph: one contract for the instance, one per relative,
            /// task and contact, and a Process contract when the engine supplies one. Nothing is
            /// cached or shared between calls.
            /// </summary>
            public static Instance Import(Obvetro.Workflow.AppService.Instance instance)
            {
                // A null engine instance gives null, so callers can pass optional references
                // straight through.
                if (instance != null)
                {
                    // Full import of an engine instance, including relatives, task lists and the
                    // process. Relatives go through ImportNoRelatives, so the graph is only one
                    // level deep and a parent that lists this instance as a child cannot recurse
                    // back into it. NextTasks and Attributes are never set here, so they serialize
                    // as null.
                    var obj = new Instance
                    {
                        ClientSID = instance.ClientSID,
                        DataObjectID = instance.DataObjectID,
                        DataObjectTypeSID = instance.DataObjectTypeSID,
                        EndDate = instance.EndDate,
                        EndDateF = instance.EndDateF,
                        LastActivityDate = instance.LastActivityDate,
                        LastActivityDateF = instance.LastActivityDateF,
                        LastMilestone = instance.LastMilestone,
                        LastMilestoneDate = instance.LastMilestoneDate,
                        LastMilestoneDateF = instance.LastMilestoneDateF,
                        ProcessSID = instance.ProcessSID,
                        Name = instance.Name,
                        ProcessName = instance.ProcessName,
                        StartDate = instance.StartDate,
                        StartDateF = instance.StartDateF,
                        ParentSID = instance.ParentSID,
                        ParentTaskSID = instance.ParentTaskSID,
                        CanSeeParent = instance.CanSeeParent,
                        ParentCanSee = instance.ParentCanSeeMe,
                        SiblingsCanSee = instance.SiblingsCanSeeMe,
                        ViewableChildren = (instance.ViewableChildren != null) ? instance.ViewableChildren.Select(i => ImportNoRelatives(i)).ToList() : null,
                        ViewableSiblings = (instance.ViewableSiblings != null) ? instance.ViewableSiblings.Select(i => ImportNoRelatives(i)).ToList() : null,
                        ViewableParent = (instance.ViewableParent != null) ? ImportNoRelatives(instance.ViewableParent) : null,
                        State = (InstanceState)instance.State,
                        Requester = Contact.Converter.Import(instance.Requester),
                        Client = (instance.Client != null) ? Contact.Converter.Import(instance.Client) : Contact.Converter.Import(instance.Requester),
                        InstanceTasks = (instance.InstanceTasks != null) ? instance.InstanceTasks.Select(it => InstanceTask.Converter.Import(it)).ToList() : null,
                        LatestPersistentInstanceTasks = (instance.LatestPersistentInstanceTasks != null) ? instance.LatestPersistentInstanceTasks.Select(it => InstanceTask.Converter.Import(it)).ToList() : null,
                        AllPersistentInstanceTasks = (instance.AllPersistentInstanceTasks != null) ? instance.AllPersistentInstanceTasks.Select(it => InstanceTask.Converter.Import(it)).ToList() : null,
                        CurrentUsersOpenTasks = (instance.CurrentUsersOpenTasks != null) ? instance.CurrentUsersOpenTasks.Select(irt => InstanceRecipientTask.Converter.ImportNoExtras(irt)).ToList() : null,
                        Process = (instance.Process != null) ? MelreTix.Service.Contracts.Process.Converter.Import(instance.Process) : null,
                    };
                    // Runs after the initializer so the shared base fields are copied onto the
                    // fully built contract. Both import paths must keep this call, or ID-type base
                    // data is lost.
                    BaseContract.Converter.Import(instance, obj);
                    return obj;
                }
                return null;
            }

            /// <summary>
            /// Flat import for relatives: the same scalar fields, requester, client and open tasks,
            /// but no children, siblings, parent, task lists or process. Adding any relative list
            /// here would bring back the unbounded recursion that this method exists to avoid.
            /// </summary>
            public static Instance ImportNoRelatives(Obvetro.Workflow.AppService.Instance instance)
            {
                // Null entries inside an engine relative list reach this check and come back as
                // null, so the imported list keeps the same length and positions as the engine
                // list.
                if (instance != null)
                {
                    // The scalar part of this initializer mirrors the one in Import member for
                    // member. A field added to only one of them appears on top-level instances but
                    // not on relatives, or the other way round.
                    var obj = new Instance
                    {
                        ClientSID = instance.ClientSID,
                        DataObjectID = instance.DataObjectID,
                        DataObjectTypeSID = instance.DataObjectTypeSID,
                        EndDate = instance.EndDate,
                        EndDateF = instance.EndDateF,
                        LastActivityDate = instance.LastActivityDate,
                        LastActivityDateF = instance.LastActivityDateF,
                        LastMilestone = instance.LastMilestone,
                        LastMilestoneDate = instance.LastMilestoneDate,
                        LastMilestoneDateF = instance.LastMilestoneDateF,
                        ProcessSID = instance.ProcessSID,
                        Name = instance.Name,
                        ProcessName = instance.ProcessName,
                        StartDate = instance.StartDate,
                        StartDateF = instance.StartDateF,
                        ParentSID = instance.ParentSID,
                        ParentTaskSID = instance.ParentTaskSID,
                        CanSeeParent = instance.CanSeeParent,
                        ParentCanSee = instance.ParentCanSeeMe,
                        SiblingsCanSee = instance.SiblingsCanSeeMe,
                        State = (InstanceState)instance.State,
                        Requester = Contact.Converter.Import(instance.Requester),
                        Client = (instance.Client != null) ? Contact.Converter.Import(instance.Client) : Contact.Converter.Import(instance.Requester),
                        CurrentUsersOpenTasks = (instance.CurrentUsersOpenTasks != null) ? instance.CurrentUsersOpenTasks.Select(irt => InstanceRecipientTask.Converter.ImportNoExtras(irt)).ToList() : null,
                    };
                    // Same base copy as the full import. Dropping it would leave relatives without
                    // their base fields while the top-level instance has them.
                    BaseContract.Converter.Import(instance, obj);
                    return obj;
                }
                return null;
            }
        }

        /// <summary>
        /// Paged wrapper. Paging data comes from ObjectList, and Items holds the contracts for one
        /// response.
        /// </summary>
        [DataContract]
        public class List : ObjectList
        {
            /// <summary>
            /// Items is not initialized, so a new List holds null until the caller assigns the
            /// page.
            /// </summary>
            [DataMember]
            public List<Instance> Items { get; set; }
        }
    }
}
