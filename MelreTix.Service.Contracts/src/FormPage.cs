/*
 * Maps a workflow FormBuilder form page into a serializable page, converting each of its questions
 * through the Question converter. The conversion runs in one direction only, from the workflow
 * type to the contract.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IQuestion = Obvetro.Workflow.AppService.FormBuilder.Question;

namespace MelreTix.Service.Contracts
{
	[DataContract]
	public class FormPage : BaseContract
	{
		[DataMember]
		public string FormSID { get; set; }
		[DataMember]
		public string FormName { get; set; }
		[DataMember]
		public string FormDescription { get; set; }
		[DataMember]
		public List<Question> Questions { get; set; }
		[DataMember]
		public string Layout { get; set; }
		[DataMember]
		public int PageNumber { get; set; }

		public class Converter
		{
			/// <summary>
			/// FormID lands in FormSID. A null formpage throws a NullReferenceException, and a null
			/// Questions sequence makes Select throw ArgumentNullException; an empty sequence
			/// yields an empty list.
			/// </summary>
			public static FormPage Import(Obvetro.Workflow.AppService.FormBuilder.FormPage formpage)
			{
				return new FormPage
				{
					FormSID = formpage.FormID,
					FormName = formpage.FormName,
					FormDescription = formpage.FormDescription,
					Layout = formpage.Layout,
					PageNumber = formpage.PageNumber,
					Questions = new List<Question>(formpage.Questions.Select(q => Question.Converter.Import(q)))
				};
			}
		}
		[DataContract]
		public new class List : ObjectList
		{
			[DataMember]
			public List<Form> Items { get; set; }
		}
	}
}
