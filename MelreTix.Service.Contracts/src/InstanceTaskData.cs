/*
 * Holds one data value captured on a recipient task as a serializable contract: its label, value,
 * two meta values, owning object and ids. Converters go to and from the
 * Obvetro.Workflow.AppService type. Import and Export map different field sets, so a round trip
 * loses some fields. Both end by calling BaseContract.Converter for base members.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts {
	[DataContract]
	public class InstanceTaskData : BaseContract {
		[DataMember]
		public string InstanceRecipTaskSID { get; set; }
		[DataMember]
		public int InstanceRecipTaskID { get; set; }
		[DataMember]
		public int InstanceTaskID { get; set; }
		[DataMember]
		public string ObjectSID { get; set; }
		[DataMember]
		public string ObjectType { get; set; }
		[DataMember]
		public string QuestionType { get; set; }
		[DataMember]
		public int ObjectID { get; set; }
		[DataMember]
		public string Property { get; set; }
		[DataMember]
		public string DataID { get; set; }
		[DataMember]
		public string DataSID { get; set; }
		[DataMember]
		public string DataClientID { get; set; }
		[DataMember]
		public string Label { get; set; }
		[DataMember]
		public string Value { get; set; }
		[DataMember]
		public string MetaValue1 { get; set; }
		[DataMember]
		public string MetaValue2 { get; set; }
		[DataMember]
		public bool HideView { get; set; }
		[DataMember]
		public string InstanceTaskSID { get; set; }
		[DataMember]
		public TaskState TaskState { get; set; }
		[DataMember]
		public string TaskSID { get; set; }
		[DataMember]
		public string UserSID { get; set; }
		[DataMember]
		public string RoleSID { get; set; }
		[DataMember]
		public DataType DataType { get; set; }
		[DataMember]
		public int Ordinal { get; set; }

		public class Converter {
			/// <summary>
			/// Unlike the Import methods of InstanceRecipientTask and InstanceTask, this has no
			/// null guard: a null itaskdata is dereferenced at once, so callers must filter nulls
			/// first. ObjectType is not copied and stays null. TaskState and DataType are cast by
			/// numeric value, so each enum pair must share underlying values.
			/// </summary>
			public static InstanceTaskData Import(Obvetro.Workflow.AppService.InstanceTaskData itaskdata) {
				var sitaskdata = new InstanceTaskData {
					DataClientID = itaskdata.DataClientID,
					DataID = itaskdata.DataID,
					DataSID = itaskdata.DataSID,
					HideView = itaskdata.HideView,
					InstanceRecipTaskSID = itaskdata.InstanceRecipTaskSID,
					InstanceTaskSID = itaskdata.InstanceTaskSID,
					TaskState = (TaskState)itaskdata.TaskState,
					Label = itaskdata.Label,
					MetaValue1 = itaskdata.MetaValue1,
					MetaValue2 = itaskdata.MetaValue2,
					ObjectID = itaskdata.ObjectID,
					ObjectSID = itaskdata.ObjectSID,
					Property = itaskdata.Property,
					QuestionType = itaskdata.QuestionType,
					Value = itaskdata.Value,
					TaskSID = itaskdata.TaskSID,
					InstanceRecipTaskID = itaskdata.InstanceRecipTaskID,
					InstanceTaskID = itaskdata.InstanceTaskID,
					UserSID = itaskdata.UserSID,
					RoleSID = itaskdata.RoleSID,
					Ordinal = itaskdata.Ordinal,
					DataType = (DataType)itaskdata.DataType
				};
				BaseContract.Converter.Import(itaskdata, sitaskdata);
				return sitaskdata;
			}

			/// <summary>
			/// This also has no null guard. It exports ObjectType, which Import never fills. It
			/// does not export TaskState, DataType, Ordinal, InstanceRecipTaskID or InstanceTaskID,
			/// so these are left unset on the new service object.
			/// </summary>
			public static Obvetro.Workflow.AppService.InstanceTaskData Export(InstanceTaskData itaskdata) {
				var iitaskdata = new Obvetro.Workflow.AppService.InstanceTaskData {
					DataClientID = itaskdata.DataClientID,
					DataID = itaskdata.DataID,
					DataSID = itaskdata.DataSID,
					HideView = itaskdata.HideView,
					InstanceRecipTaskSID = itaskdata.InstanceRecipTaskSID,
					InstanceTaskSID = itaskdata.InstanceTaskSID,
					ObjectType = itaskdata.ObjectType,
					Label = itaskdata.Label,
					MetaValue1 = itaskdata.MetaValue1,
					MetaValue2 = itaskdata.MetaValue2,
					ObjectID = itaskdata.ObjectID,
					ObjectSID = itaskdata.ObjectSID,
					Property = itaskdata.Property,
					QuestionType = itaskdata.QuestionType,
					Value = itaskdata.Value,
					TaskSID = itaskdata.TaskSID,
					UserSID = itaskdata.UserSID,
					RoleSID = itaskdata.RoleSID
				};
				// Base members are mapped onto the service object after its own fields are set.
				BaseContract.Converter.Export(itaskdata, iitaskdata);
				return iitaskdata;
			}
		}

		/// <summary>
		/// The XmlRoot attribute below names the root element only for XmlSerializer.
		/// DataContractSerializer ignores it and follows the DataContract attribute.
		/// </summary>
		[DataContract]
		[XmlRoot(ElementName = "idatalist", Namespace = "service.example")]
		public class List : ObjectList {
			[DataMember]
			public System.Collections.Generic.List<InstanceTaskData> Items { get; set; }
		}
	}
}
