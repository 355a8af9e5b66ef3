/*
 * Holds one task step on a workflow instance, together with its per-recipient tasks, as a
 * serializable contract, and builds it from the Obvetro.Workflow.AppService type. Import maps the
 * flat fields itself, hands nested values to Task.Converter and InstanceRecipientTask.Converter,
 * and then lets BaseContract.Converter map base members. Only the import direction exists here.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts {
	[DataContract]
	public class InstanceTask : BaseContract {
		[DataMember]
		public string InstanceSID { get; set; }
		[DataMember]
		public TaskState TaskState { get; set; }
		[DataMember]
		public Task BaseTask { get; set; }
		[DataMember]
		public string TaskSID { get; set; }
		[DataMember]
		public int RecipientCnt { get; set; }
		[DataMember]
		public int RecipientReq { get; set; }
		[DataMember]
		public int RecipientComplete { get; set; }
		[DataMember]
		public int Iteration { get; set; }
		[DataMember]
		public DateTime StartDate { get; set; }
		[DataMember]
		public string StartDateF { get; set; }
		[DataMember]
		public DateTime EndDate { get; set; }
		[DataMember]
		public string EndDateF { get; set; }
		[DataMember]
		public DateTime ScheduledDate { get; set; }
		[DataMember]
		public string ScheduledDateF { get; set; }
		[DataMember]
		public string GroupingSID { get; set; }
		[DataMember]
		public int GroupingID { get; set; }
		[DataMember]
		public string ThreadSID { get; set; }
		[DataMember]
		public List<InstanceRecipientTask> RecipientTasks { get; set; }
		[DataMember]
		public InstanceRecipientTask CurrentUserOpenMatchingPersistentTask { get; set; }
		[DataMember]
		public int PersistenceVersion { get; set; }

		public class Converter {
			/// <summary>
			/// Returns null for null input. BaseTask and CurrentUserOpenMatchingPersistentTask are
			/// converted only when present. RecipientTasks stays null when the source list is null.
			/// Otherwise each element goes through the full InstanceRecipientTask import, including
			/// its nested objects. TaskState is cast by numeric value.
			/// </summary>
			public static InstanceTask Import(Obvetro.Workflow.AppService.InstanceTask itask) {
				InstanceTask stask = null;
				if (itask != null) {
					stask = new InstanceTask {
						BaseTask = itask.BaseTask != null ? Task.Converter.Import(itask.BaseTask) : null,
						CurrentUserOpenMatchingPersistentTask = itask.CurrentUserOpenMatchingPersistentTask != null ?
						InstanceRecipientTask.Converter.Import(itask.CurrentUserOpenMatchingPersistentTask) : null,
						EndDate = itask.EndDate,
						EndDateF = itask.EndDateF,
						InstanceSID = itask.InstanceSID,
						Iteration = itask.Iteration,
						PersistenceVersion = itask.PersistenceVersion,
						RecipientCnt = itask.RecipientCnt,
						RecipientComplete = itask.RecipientComplete,
						RecipientReq = itask.RecipientReq,
						StartDate = itask.StartDate,
						StartDateF = itask.StartDateF,
						ScheduledDate = itask.ScheduledDate,
						ScheduledDateF = itask.ScheduledDateF,
						TaskSID = itask.TaskSID,
						TaskState = (TaskState)itask.TaskState,
						GroupingID = itask.GroupingID,
						GroupingSID = itask.GroupingSID,
						ThreadSID = itask.ThreadSID,
						RecipientTasks = itask.RecipientTasks != null ? itask.RecipientTasks.Select(rt => InstanceRecipientTask.Converter.Import(rt)).ToList() : null
					};
					// Base members are mapped last, onto the object already built.
					BaseContract.Converter.Import(itask, stask);
				}
				return stask;
			}
		}

		[DataContract]
		public class List : ObjectList {
			[DataMember]
			public List<InstanceTask> Items { get; set; }
		}
	}
}
