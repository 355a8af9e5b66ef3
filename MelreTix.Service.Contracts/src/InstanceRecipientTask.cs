/*
 * Holds one recipient's task on a workflow instance as a serializable contract, with converters to
 * and from the Obvetro.Workflow.AppService type of the same name. Import builds a full copy and
 * passes the nested task, contact, instance and task-data values to their own converters.
 * ImportNoExtras copies only the flat fields. Export sends a small subset of fields back to the
 * service type. Each conversion ends by passing both objects to BaseContract.Converter, which maps
 * base members onto the object already built.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts {
	[DataContract]
	public class InstanceRecipientTask : BaseContract {
		[DataMember]
		public string InstanceSID { get; set; }
		[DataMember]
		public int InstanceID { get; set; }
		[DataMember]
		public string InstanceTaskSID { get; set; }
		[DataMember]
		public string UserSID { get; set; }
		[DataMember]
		public Contact Completer { get; set; }
		[DataMember]
		public Task BaseTask { get; set; }
		[DataMember]
		public string OriginalUserName { get; set; }
		[DataMember]
		public string OriginalUserSID { get; set; }
		[DataMember]
		public bool ProcessCanLaunchChild { get; set; }
		[DataMember]
		public string TaskSID { get; set; }
		[DataMember]
		public TaskState TaskState { get; set; }
		/// <summary>
		/// Import fills this from the service enum's ToString(), so it holds that member's name
		/// rather than its number.
		/// </summary>
		[DataMember]
		public string TaskStateF { get; set; }
		[DataMember]
		public DateTime StartDate { get; set; }
		[DataMember]
		public string StartDateF { get; set; }
		[DataMember]
		public DateTime EndDate { get; set; }
		[DataMember]
		public string EndDateF { get; set; }
		[DataMember]
		public DateTime ReminderDate { get; set; }
		[DataMember]
		public string ReminderDateF { get; set; }
		[DataMember]
		public DateTime ScheduledDate { get; set; }
		[DataMember]
		public string ScheduledDateF { get; set; }
		[DataMember]
		public DateTime DueDate { get; set; }
		[DataMember]
		public string DueDateF { get; set; }
		[DataMember]
		public DateTime TimeoutDate { get; set; }
		[DataMember]
		public int Iteration { get; set; }
		[DataMember]
		public string ManagerSID { get; set; }
		[DataMember]
		public int Ordinal { get; set; }
		[DataMember]
		public string TaskName { get; set; }
		[DataMember]
		public bool AllowProcessComments { get; set; }
		[DataMember]
		public bool HideFlowTab { get; set; }
		[DataMember]
		public System.Collections.Generic.List<InstanceTaskData> TaskData { get; set; }
		[DataMember]
		public Instance Instance { get; set; }

		public class Converter {
			/// <summary>
			/// Returns null for null input. UserSID, OriginalUserSID, TaskSID, Iteration,
			/// ManagerSID, ReminderDateF and ScheduledDateF are not set here and keep their
			/// defaults. TaskState is cast by numeric value, so the two enums must share underlying
			/// values.
			/// </summary>
			public static InstanceRecipientTask Import(Obvetro.Workflow.AppService.InstanceRecipientTask irTask) {
				InstanceRecipientTask sirTask = null;
				if (irTask != null) {
					// A null TaskData list stays null rather than becoming empty. BaseTask,
					// Completer and Instance go straight to their converters without a presence
					// check here.
					sirTask = new InstanceRecipientTask {
						DueDate = irTask.DueDate,
						DueDateF = irTask.DueDateF,
						EndDate = irTask.EndDate,
						EndDateF = irTask.EndDateF,
						InstanceID = irTask.InstanceID,
						InstanceSID = irTask.InstanceSID,
						InstanceTaskSID = irTask.InstanceTaskSID,
						StartDate = irTask.StartDate,
						TimeoutDate = irTask.TimeoutDate,
						ReminderDate = irTask.ReminderDate,
						ScheduledDate = irTask.ScheduledDate,
						StartDateF = irTask.StartDateF,
						TaskState = (TaskState)irTask.TaskState,
						TaskStateF = irTask.TaskState.ToString(),
						BaseTask = Task.Converter.Import(irTask.BaseTask),
						Completer = Contact.Converter.Import(irTask.Completer),
						TaskData = irTask.TaskData != null ? irTask.TaskData.Select(td => InstanceTaskData.Converter.Import(td)).ToList() : null,
						Instance = MelreTix.Service.Contracts.Instance.Converter.Import(irTask.Instance),
						ProcessCanLaunchChild = irTask.ProcessCanLaunchChild,
						TaskName = irTask.TaskName,
						Ordinal = irTask.Ordinal,
						OriginalUserName = irTask.OriginalUserName,
						AllowProcessComments = irTask.AllowProcessComments,
						HideFlowTab = irTask.HideFlowTab
					};
					BaseContract.Converter.Import(irTask, sirTask);
				}
				return sirTask;
			}

			/// <summary>
			/// Same flat mapping as Import, except that BaseTask, Completer, TaskData and Instance
			/// are left null. ProcessCanLaunchChild, AllowProcessComments and HideFlowTab are not
			/// copied either, so they stay false.
			/// </summary>
			public static InstanceRecipientTask ImportNoExtras(Obvetro.Workflow.AppService.InstanceRecipientTask irTask) {
				InstanceRecipientTask sirTask = null;
				if (irTask != null) {
					sirTask = new InstanceRecipientTask {
						DueDate = irTask.DueDate,
						DueDateF = irTask.DueDateF,
						EndDate = irTask.EndDate,
						EndDateF = irTask.EndDateF,
						InstanceID = irTask.InstanceID,
						InstanceSID = irTask.InstanceSID,
						InstanceTaskSID = irTask.InstanceTaskSID,
						StartDate = irTask.StartDate,
						TimeoutDate = irTask.TimeoutDate,
						ReminderDate = irTask.ReminderDate,
						ScheduledDate = irTask.ScheduledDate,
						StartDateF = irTask.StartDateF,
						TaskState = (TaskState)irTask.TaskState,
						TaskStateF = irTask.TaskState.ToString(),
						BaseTask = null,
						Completer = null,
						TaskData = null,
						Instance = null,
						TaskName = irTask.TaskName,
						Ordinal = irTask.Ordinal,
						OriginalUserName = irTask.OriginalUserName
					};
					BaseContract.Converter.Import(irTask, sirTask);
				}
				return sirTask;
			}

			/// <summary>
			/// irTask is dereferenced at once with no null guard, so callers must pass a non-null
			/// task. Only seven fields are exported; formatted strings, names and nested objects
			/// are not. A local TaskState member with value 3 becomes whichever service member has
			/// value 3.
			/// </summary>
			public static Obvetro.Workflow.AppService.InstanceRecipientTask Export(InstanceRecipientTask irTask) {
				var iirTask = new Obvetro.Workflow.AppService.InstanceRecipientTask {
					DueDate = irTask.DueDate,
					EndDate = irTask.EndDate,
					InstanceID = irTask.InstanceID,
					InstanceSID = irTask.InstanceSID,
					InstanceTaskSID = irTask.InstanceTaskSID,
					StartDate = irTask.StartDate,
					TaskState = (Obvetro.Workflow.AppService.TaskState)irTask.TaskState
				};
				BaseContract.Converter.Export(irTask, iirTask);
				return iirTask;
			}
		}

		[DataContract]
		public class List : ObjectList {
			[DataMember]
			public System.Collections.Generic.List<InstanceRecipientTask> Items { get; set; }
		}
	}
}
