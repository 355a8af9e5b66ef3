/*
 * Declares the shared enumerations for the workflow service (objects, tasks, instances,
 * conditions, contacts, licensing, help, form builder and notification settings) and the
 * FilterComparison string constants used as filter operators. Members of ConditionFieldType,
 * ConditionOperator and DashBoardSearchType also carry display text through StringValue
 * attributes. Several enums take implicit numbers from their position, so their values depend on
 * declaration order. The one method, FromString, turns a text setting into an
 * EnableFileSecurityChecks value and falls back to Off when parsing fails.
 */
using System;
namespace Obvetro.Workflow.AppService
{
/// <summary>
/// Yes is declared first but numbered 1 and No is 0, so a cast from 0 or 1 gives No or Yes, and
/// default(YesNo) is No.
/// </summary>
public enum YesNo
{
Yes = 1,
No = 0
}
public enum AttachmentType
{
File = 0,
HyperLink = 1
}

/// <summary>
/// Every member has an explicit number, so reordering the lines changes no value.
/// </summary>
public enum ObjectType
{
	Unknown = 0,
	Process = 1,
	Category = 2,
	Form = 3,
	Group = 4,
	System = 5,
	Contact = 6,
	Role = 7,
	Report = 8,
	Widget = 9,
	BizTime = 10,
	Holiday = 11,
	Instance = 12,
	Tab = 13,
    DataObjectType = 14,
	DatabaseConnection = 15,
	EmailMonitor = 16,
	PowerForm = 17
}
public enum DiffObjectType
{
	Table = 0,
	View = 1
}
public enum DiffType
{
	Structure = 0,
	Column = 1,
	PrimaryKey = 2,
	ForeignKey = 3,
	Keys = 4,
	All = 5
}
public enum RecipientProcessing
{
	Single = 0,
	Sequential = 1
}
/// <summary>
/// Endpoint permissions that a restricted token grants to a plug-in calling back into the
/// services; they sit beside the EndpointAccess numbers of Obvetro.Common.Constants.
/// </summary>
public class OAuthCommand
{
	/// <summary>
	/// Nested in OAuthCommand, so callers write OAuthCommand.Command.PrefillService; the numbers
	/// start at 5, and 0 has no name.
	/// </summary>
	public enum Command
	{
		TaskService_Including_UAPs = 5,
		PrefillService = 6
	}
}
public enum LoginType
{
	Form = 0,
	Passthrough = 1
}
public enum QueryReturnType
{
	DataTable = 0,
	Reader = 1,
	Scalar = 2,
	NonQuery = 3
}
public enum FileOp
{
	Create = 0,
	Update = 1,
	Delete = 2
}

public enum AuthenticationType
{
	Database = 0,
	Windows = 1,
	ActiveDirectory = 2,
	WindowsOrAD = 3
}

public enum DateScale
{
	Minutes = 0,
	Hours = 1,
	Days = 2,
	Weeks = 3,
	Months = 4,
	Years = 5
}
public enum ActiveState
{
	Active = 0,
	Inactive = 1
}
public enum PlugInType
{
	Task = 0
}
public enum TaskExecutionMode
{
	Interactive = 0,
	System = 1,
	SystemIfNoRecips = 2,
	SystemWithRecips = 3,
	SystemWithNotification = 4,
	SystemWithRecipsAndNotification = 5
}
/// <summary>
/// Numbering starts at 1, so default(TaskQueueRank) is 0, which matches no named member.
/// </summary>
public enum TaskQueueRank
{
	Initialization = 1,
	UserRanked = 2,
	Completion = 3
}

/// <summary>
/// Completed is 0, so an unset TaskState reads as Completed rather than None, which is 11.
/// </summary>
public enum TaskState
{
	Completed = 0,
	Timed_Out = 1,
	Reassigned = 2,
	Cancelled = 3,
	Started = 4,
	Initialized = 5,
	Excluded = 6,
	Evaluated = 7,
	Failed = 8,
	Queued = 9,
	Scheduled = 10,
	None = 11,
	NA = 12,
	Assigned = 13
}
public enum TransitionType
{
	Initiating = 0,
	Cancellation = 1
}
public enum MetaDataControlType
{
	TextBox = 0,
	TextArea = 1,
	ContactLookup = 2
}
public enum MetaDataFilterType
{
	ByElementSid = 0,
	ByElementLabel = 1,
	ByValue = 2,
	All = 3
}      
public enum TaskAction
{
	Execute = 0,
	ReadOnly = 1,
	Preview = 2,
	StartRequest = 3,
	Config = 4,
    Direct = 5
} 
/// <summary>
/// Completed and Cancelled share names with TaskState but not numbers: Cancelled is 1 here and 3
/// there, so casting between the two by number mixes up states.
/// </summary>
public enum InstanceState
{
	Completed = 0,
	Cancelled = 1,
	Started = 2,
	Pending = 3
}
/// <summary>
/// Each value is a distinct bit, so permissions combine into a mask such as Edit | Run = 2 + 16 =
/// 18 and are tested bit by bit. With no Flags attribute, ToString on a combination returns the
/// number, as in "18".
/// </summary>
public enum PermissionType
{
	None = 0,
	ViewConfig = 1,
	Edit = 2,
	Create = 4,
	Delete = 8,
	Run = 16,
	Participate = 32,
	Grant = 64,
	Manage = 128,
	Monitor = 256,
	Publish = 512
}
public enum ContactSelectType
{
	ById = 0,
	NameSearch = 1,
	ByIntID = 2,
	ByIdFromInstance = 3,
	ByUsername = 4,
	ByEmail = 5,
	All = 6,
}
public enum ProcessFilterType
{
	ById = 0,
	NameSearch = 1,
	ByIntID = 2,
	ByCategorySid = 3,
	ByCategoryName = 4,
	ByDataObjectType = 5,
	All = 6
}
public enum ConditionType
{
	Recipient = 0,
	Transition = 1
}
public enum ConditionReferenceType
{
	Task = 0,
	Process = 1
}
/// <summary>
/// The numbers match DataType only up to Object = 5. From there they part: Count is 6 where
/// DataType.FileAttachment is 6, and LineItem is 8 here but 7 there.
/// </summary>
public enum ConditionDataType
{
	String = 0,
	Numeric = 1,
	DateTime = 2,
	List = 3,
	Time = 4,
	Object = 5,
	Count = 6,
	Sum = 7,
	LineItem = 8,
	// No data type given; condition matching treats it like Numeric (Instance.ConditionMatching.cs).
	UNDEFINED = 9
}
public enum DataType
{
	String = 0,
	Numeric = 1,
	DateTime = 2,
	List = 3,
	Time = 4,
	Object = 5,
	FileAttachment = 6,
	LineItem = 7,
	LineItemSum = 8,
	Unknown = 9
}
/// <summary>
/// True is 0, so a default ConditionEvalState means True.
/// </summary>
public enum ConditionEvalState
{
	True = 0,
	FalseEvalIncomplete = 1,
	FalseEvalComplete = 2
}
/// <summary>
/// The StringValue text is the label shown for each member. It can differ from the name: Task_State
/// is labelled "Status" and Task_Input is labelled "Data".
/// </summary>
public enum ConditionFieldType
{
	[StringValue("Status")]
	Task_State = 0,
	[StringValue("Data")]
	Task_Input = 1,
	[StringValue("Requester")]
	Requester = 2,
	[StringValue("Client")]
	Client = 3,
	[StringValue("Task Completer")]
	Task_Completer = 4,
	[StringValue("Task Recipient")]
	Task_Recipient = 5,
	[StringValue("Requester's Manager")]
	Requester_Manager = 6,
	[StringValue("Client's Manager")]
	Client_Manager = 7,
	[StringValue("Task Completer's Manager")]
	Task_Completer_Manager = 8,
	[StringValue("Task Recipient's Manager")]
	Task_Recipient_Manager = 9,
	[StringValue("Request")]
	Request = 10,
	[StringValue("Fixed Value")]
	Fixed_Value = 11,
	[StringValue("Process Object")]
	Process_Data_Object = 12,
	[StringValue("Instance Attribute")]
	Instance_Attribute = 13,
	[StringValue("Current Task")]
	Current_Task = 14,
	[StringValue("Prebuilt")]
	Prebuilt = 15,
	[StringValue("Current User")]
	Current_User = 16,
	[StringValue("None")]
	None = 17,
	[StringValue("Task")]
	Task = 18
}
/// <summary>
/// Begins_With is labelled "Starts With". Ends_With, at 7, sits between the greater-than and
/// less-than operators, so numeric order does not group operators by kind.
/// </summary>
public enum ConditionOperator
{
	[StringValue("Is")]
	Is = 0,
	[StringValue("Is Not")]
	Is_Not = 1,
	[StringValue("Contains")]
	Contains = 2,
	[StringValue("Does Not Contain")]
	Not_Contains = 3,
	[StringValue("Starts With")]
	Begins_With = 4,
	[StringValue("Is Greater Than")]
	Greater_Than = 5,
	[StringValue("Is Greater Than or Equal To")]
	Greater_Than_Eq_To = 6,
	[StringValue("Ends With")]
	Ends_With = 7,
	[StringValue("Is Less Than")]
	Less_Than = 8,
	[StringValue("Is Less Than Or Equal To")]
	Less_Than_Eq_To = 9,
	[StringValue("Is Empty")]
	Is_Empty = 10,
	[StringValue("Is Not Empty")]
	Is_Not_Empty = 11,
	[StringValue("Is In Date Range")]
	Range = 12,
	[StringValue("Is Majority")]
	Majority = 13
}
/// <summary>
/// These are plain string values compared as text. Most use underscores, but NotNull is "not null"
/// with a space, so a caller must match each value exactly.
/// </summary>
public static class FilterComparison
{
	public const string Like = "like";
	public const string GreaterThan = "gt";
	public const string LessThan = "lt";
	public const string EqualTo = "eq";
	public const string Contains = "contains";
	public const string NotContains = "not_contains";
	public const string Null = "null";
	public const string NotNull = "not null";
	public const string In = "in";
	public const string Bool = "bool";
	public const string BeginsWith = "begins_with";
	public const string EndsWith = "ends_with";
}

public enum ConditionBWLink
{
	AND = 0,
	OR = 1
}
public enum TimeInterval
{
	/// <summary>
	/// Numbered by position: minutes 0, hours 1, days 2, weeks 3, months 4, which lines up with the
	/// first five members of DateScale.
	/// </summary>
	minutes = 0, hours, days, weeks, months
}

/// <summary>
/// Implicit numbers from 0 up: All 0, SubmittedRequests 1, AssignedTasks 2, CompletedTasks 3.
/// </summary>
public enum DashBoardSearchType
{
	[StringValue("All Requests and Tasks")]
	All = 0,
	[StringValue("Submitted Requests")]
	SubmittedRequests,
	[StringValue("Assigned Tasks to Complete")]
	AssignedTasks,
	[StringValue("Completed Tasks")]
	CompletedTasks
}

/// <summary>
/// Only Created is numbered, so the rest follow by position and PreAuthorized is 4; adding a member
/// above it would renumber it.
/// </summary>
public enum TokenStatus
{
	Created = 0,
	Authorized,
	Exchanged,
	Rejected,
    PreAuthorized
}
public enum TokenType
{
	Request = 0,
	Access = 1
}
public enum CodeLanguage
{
	CSharp = 0,
	VBNet = 1,
	Python = 2,
	JScript = 3,
    Node = 4
}

public enum GroupSelectType
{
	All = 0,
	Dynamic = 1,
	ById = 2,
	NameSearch = 3
}
public enum UpdateLogEntryType
{
	Database = 0,
	File = 1,
	Status = 2
}
/// <summary>
/// Declaration order differs from numeric order: Dynamic (8) is listed before Role (4). The numbers
/// 3, 5 and 6 are not defined here.
/// </summary>
public enum ContactType
{
	Unresolved = 0,
	User = 1,
	Group = 2,
	Dynamic = 8,
	Role = 4,
	// The dynamic recipients below are CONTACT_DYNAMIC.DYNA_ID values; 1, 2, 4 and 5 are the
	// requester ones that Instance.CompletionAndComments.cs names by number.
	TaskRecipient = 7,
	TaskRecipientSupervisor = 9,
	Initiator = 10,
	InitiatorSupervisor = 11,
	Prefill = 12,
	TaskCompleter = 13,
	TaskCompleterSupervisor = 14,
	TaskAssigneeSupervisor = 15
}
public enum ObjectHistoryAction
{
	Insert = 0,
	Update = 1,
	Delete = 2,
	View = 3,
	All = 4
}
public enum WidgetType
{
	/// <summary>
	/// Numbering starts at 1, and the lowercase names are what ToString returns, for example
	/// "grid".
	/// </summary>
	grid = 1,
	chart = 2,
	metric = 3,
	other = 4
}
public enum SystemMessageType
{
	Announcement = 1,
	Alert = 2,
	Tip = 3
}

public enum ProcessStatType
{
	MostPopular = 0
}

public enum PublishStatus
{
	NA = 0,
	Development = 1,
	Testing = 2,
	Production = 3,
	Inactive = 4,
	Any = 5
}

public enum EmailFormat
{
	TEXT = 0,
	HTML = 1
}

public enum WSAttrType
{
	SoapAttribute = 0,
	SoapElement = 1,
	XmlAttribute = 2,
	XmlElement = 3,
	Ignore = 4
}

/// <summary>
/// All keys are explicit, from 1 to 22; the trailing comma after the last member is allowed by C#.
/// </summary>
public enum CacheSettingKey
{
	DynamicGroupMembers = 1,
	ProcessList = 2,
	ProcessStatistics = 3,
	MostPopularRequests = 4,
	TaskTypes = 5,
	UserPermissions = 6,
	UserPermissionsCacheDate = 7,
	ProcessCategoryList = 8,
	ProcessStatisticsBuild = 9,
	Consumers = 10,
	DelegateToken = 11,
	Search = 12,
	Stats = 13,
    StyleTemplates = 14,
    NotificationTemplates = 15,
    TaskFlow = 16,
    FormList = 17,
    ParentTasks = 18,
    FormAssignerSettings = 19,
    HelpList = 20,
    UserLabels = 21,
    DuplicateUserPermissions = 22,
}

    public enum PowerFormType
    {
        Standard = 0,
        Template = 1
    }
}
namespace Obvetro.Workflow.AppService.Common
{
    /// <summary>
    /// Implicit numbers: German is 0 and ChineseSimplified is 7, so inserting a language shifts
    /// every member after it.
    /// </summary>
    public enum LanguageType {
        German = 0,
        Spanish,
        French,
        Italian,
        Portuguese,
        Japanese,
        Korean,
        ChineseSimplified
    }
}
namespace Obvetro.Workflow.AppService.Licensing
{
	/// <summary>
	/// Implicit numbers: Named 0, Concurrent 1, Unlimited 2.
	/// </summary>
	public enum UserType
	{
		Named = 0,
		Concurrent,
		Unlimited
	}
	public enum LicenseLocation
	{
		Installed = 0,
		OnDemand,
		OnPremise,
		Cloud,
		PrivateCloud
	}
	/// <summary>
	/// Implicit numbers from Standard 0 through Trial 5.
	/// </summary>
	public enum LicenseType
	{
		Standard = 0,
		Enterprise,
		Demo,
		Evaluation,
		Sandbox,
		Trial
	}
}
namespace Obvetro.Workflow.AppService.Central
{
    /// <summary>
    /// Because the enum is a DataContract, only members marked EnumMember are serialized, and each
    /// goes over the wire by its lowercase name.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public enum HelpSystemType
    {
        [System.Runtime.Serialization.EnumMember]
        cloud = 0,
        [System.Runtime.Serialization.EnumMember]
        installed = 1,
        [System.Runtime.Serialization.EnumMember]
        both = 2
    }

    [System.Runtime.Serialization.DataContract]
    public enum HelpScope
    {
        [System.Runtime.Serialization.EnumMember]
        portal = 0,
        [System.Runtime.Serialization.EnumMember]
        widget = 1,
        [System.Runtime.Serialization.EnumMember]
        panel = 2,
        [System.Runtime.Serialization.EnumMember]
        element = 3
    }

    [System.Runtime.Serialization.DataContract]
    public enum HelpType
    {
        [System.Runtime.Serialization.EnumMember]
        text = 0,
        [System.Runtime.Serialization.EnumMember]
        videolink = 1,
        [System.Runtime.Serialization.EnumMember]
        helplink = 2,
        [System.Runtime.Serialization.EnumMember]
        forumlink = 3,
        [System.Runtime.Serialization.EnumMember]
        downloadlink = 4,
        [System.Runtime.Serialization.EnumMember]
        search = 5
    }
}

namespace Obvetro.Workflow.AppService.FormBuilder
{
    /// <summary>
    /// This matches ProcessFilterType except that ByMultiCategorySid is inserted at 4, so
    /// ByCategoryName here is 5 while ProcessFilterType.ByCategoryName is 4, and the two cannot be
    /// cast into each other by number.
    /// </summary>
    public enum FormFilterType
    {
        ById = 0,
        NameSearch = 1,
        ByIntID = 2,
        ByCategorySid = 3,
        ByMultiCategorySid = 4,
        ByCategoryName = 5,
        All = 6
    }

    /// <summary>
    /// Numbering starts at Calendar = 1, and each later member adds one, so ShortText is 20 and
    /// DisplayLabel is 25. The list is alphabetical up to YesNo, and inserting a member in order
    /// would renumber those after it.
    /// </summary>
    public enum QuestionType
    {
        Calendar = 1,
        ContactSearch,
        Date,
        EmailAddress,
        FileAttachment,
        Grid,
        Hidden,
        Hyperlink,
        LineItem,
        LineItemSum,
        LongText,
        MultiChoiceCheckbox,
        MultiChoiceRadioButton,
        MultiChoiceSelectList,
        MultiContactSearch,
        MultiFileAttachment,
        Number,
        Password,
        SearchBox,
        ShortText,
        Signature,
        TimeZone,
        YesNo,
        RichText,
        DisplayLabel
    }
}

namespace Obvetro.Workflow.AppService.Notification
{
    /// <summary>
    /// Off is 0, so an unset value of this type means checks are off.
    /// </summary>
    public enum EnableFileSecurityChecks
    {
        Off = 0,
        EnabledButAllowLegacyNotifications = 1,
        Enabled = 2
    }

    public static class EnableFileSecurityChecksExtensions
    {
        /// <summary>
        /// The setting's value by name or number, in any case; Off when it is empty or unknown.
        /// </summary>
        public static EnableFileSecurityChecks FromString(string value)
        {
            EnableFileSecurityChecks result;
            // The parse ignores case, so "enabled" gives Enabled and "2" gives Enabled by number.
            // A null or empty string makes TryParse return false, which yields Off.
            return Enum.TryParse(value, true, out result) ? result : EnableFileSecurityChecks.Off;
        }
    }
}
