/*
 * Enumerations shared by the service contracts. Each is a [DataContract] whose members carry
 * [EnumMember], so the data contract serializer writes them by member name. Most take implicit
 * values counting up from 0 in declaration order, while some fix explicit values. The converters
 * in Task, UserPermission and Widget cast between these and the Obvetro.Workflow.AppService enums
 * by numeric value, so reordering or inserting members changes what a cast maps to.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public enum ActiveState
    {
        [EnumMember]Active,
        [EnumMember]Inactive
    }

    [DataContract]
    public enum CodeLanguage
    {
        [EnumMember]CSharp,
        [EnumMember]VBNet,
        [EnumMember]Python,
        [EnumMember]JScript
    }

    [DataContract]
    public enum ConditionBWLink
    {
        [EnumMember]AND,
        [EnumMember]OR
    }

    /// <summary>
    /// The first six members match DataType below in name and value (String 0 through Object 5).
    /// After that the two diverge: here Count is 6 and Sum is 7, while in DataType FileAttachment
    /// is 6.
    /// </summary>
    [DataContract]
    public enum ConditionDataType
    {
        [EnumMember]String,
        [EnumMember]Numeric,
        [EnumMember]DateTime,
        [EnumMember]List,
        [EnumMember]Time,
        [EnumMember]Object,
        [EnumMember]Count,
        [EnumMember]Sum
    }

    [DataContract]
    public enum ConditionOperator
    {
        [EnumMember]Is,
        [EnumMember]Is_Not,
        [EnumMember]Contains,
        [EnumMember]Not_Contains,
        [EnumMember]Begins_With,
        [EnumMember]Greater_Than,
        [EnumMember]Greater_Than_Eq_To,
        [EnumMember]Ends_With,
        [EnumMember]Less_Than,
        [EnumMember]Less_Than_Eq_To,
        [EnumMember]Is_Empty,
        [EnumMember]Is_Not_Empty,
        [EnumMember]Range,
        /// <summary>
        /// The trailing comma after the last member is legal C# and adds no member.
        /// </summary>
        [EnumMember]Majority,
    }

    [DataContract]
    public enum ConditionReferenceType
    {
        [EnumMember]Task,
        [EnumMember]Process
    }

    [DataContract]
    public enum ConditionType
    {
        [EnumMember]Recipient,
        [EnumMember]Transition
    }

    /// <summary>
    /// The explicit values are powers of two, declared out of numeric order: Role (4) is listed
    /// after Dynamic (8). Moving a member does not change its value, but changing a number does.
    /// </summary>
    [DataContract]
    public enum ContactType
    {
        [EnumMember]User = 1,
        [EnumMember]Group = 2,
        [EnumMember]Dynamic = 8,
        [EnumMember]Role = 4
    }

    /// <summary>
    /// The values run implicitly from String = 0 to Unknown = 9, so Unknown is not the default
    /// value; the default is String.
    /// </summary>
    [DataContract]
    public enum DataType
    {
        [EnumMember]String,
        [EnumMember]Numeric,
        [EnumMember]DateTime,
        [EnumMember]List,
        [EnumMember]Time,
        [EnumMember]Object,
        [EnumMember]FileAttachment,
        [EnumMember]LineItem,
        [EnumMember]LineItemSum,
        [EnumMember]Unknown
    }

    [DataContract]
    public enum InstanceState
    {
        [EnumMember]Completed,
        [EnumMember]Cancelled,
        [EnumMember]Started,
        [EnumMember]Pending
    }

    [DataContract]
    public enum ObjectHistoryAction
    {
        [EnumMember]Insert,
        [EnumMember]Update,
        [EnumMember]Delete,
        [EnumMember]View,
        [EnumMember]All
    }

    /// <summary>
    /// Unknown is fixed at 0 and every later member counts up by one (Process 1, Category 2 …
    /// PowerForm 17). UserPermission casts these to and from the AppService ObjectType by number,
    /// so new members belong at the end.
    /// </summary>
    [DataContract]
    public enum ObjectType
    {
        [EnumMember]Unknown = 0,
        [EnumMember]Process,
        [EnumMember]Category,
        [EnumMember]Form,
        [EnumMember]Group,
        [EnumMember]System,
        [EnumMember]Contact,
        [EnumMember]Role,
        [EnumMember]Report,
        [EnumMember]Widget,
        [EnumMember]BizTime,
        [EnumMember]Holiday,
        [EnumMember]Instance,
        [EnumMember]Tab,
        [EnumMember]DataObjectType,
        [EnumMember]DatabaseConnection,
        [EnumMember]EmailMonitor,
        [EnumMember]PowerForm
    }

    /// <summary>
    /// Each member other than None is a single bit, and UserPermission.Permissions stores a
    /// combination of them as an int. For example, Edit | Run = 2 | 16 = 18. The enum has no
    /// [Flags] attribute, so UserPermission.PermissionsF builds the names of a combined value
    /// itself.
    /// </summary>
    [DataContract]
    public enum PermissionType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        ViewConfig = 1 << 0,
        [EnumMember]
        Edit = 1 << 1,
        [EnumMember]
        Create = 1 << 2,
        [EnumMember]
        Delete = 1 << 3,
        [EnumMember]
        Run = 1 << 4,
        [EnumMember]
        Participate = 1 << 5,
        [EnumMember]
        Grant = 1 << 6,
        [EnumMember]
        Manage = 1 << 7,
        [EnumMember]
        Monitor = 1 << 8,
        [EnumMember]
        Publish = 1 << 9,
    }

    [DataContract]
    public enum PowerFormType
    {
        [EnumMember]Standard,
        [EnumMember]Template
    }

    /// <summary>
    /// UserPermission.ModeF serializes Mode through ToString, so the member names here are what
    /// appears on the wire.
    /// </summary>
    [DataContract]
    public enum PublishStatus
    {
        [EnumMember]NA,
        [EnumMember]Development,
        [EnumMember]Testing,
        [EnumMember]Production,
        [EnumMember]Inactive,
        [EnumMember]Any
    }

    /// <summary>
    /// Calendar starts at 1 and each following member adds one, ending at DisplayLabel = 25. A zero
    /// value has no name.
    /// </summary>
    [DataContract]
    public enum QuestionType
    {
        [EnumMember]Calendar = 1,
        [EnumMember]ContactSearch,
        [EnumMember]Date,
        [EnumMember]EmailAddress,
        [EnumMember]FileAttachment,
        [EnumMember]Grid,
        [EnumMember]Hidden,
        [EnumMember]Hyperlink,
        [EnumMember]LineItem,
        [EnumMember]LineItemSum,
        [EnumMember]LongText,
        [EnumMember]MultiChoiceCheckbox,
        [EnumMember]MultiChoiceRadioButton,
        [EnumMember]MultiChoiceSelectList,
        [EnumMember]MultiContactSearch,
        [EnumMember]MultiFileAttachment,
        [EnumMember]Number,
        [EnumMember]Password,
        [EnumMember]SearchBox,
        [EnumMember]ShortText,
        [EnumMember]Signature,
        [EnumMember]TimeZone,
        [EnumMember]YesNo,
        [EnumMember]RichText,
        [EnumMember]DisplayLabel
    }

    [DataContract]
    public enum ReportDataType
    {
        [EnumMember]Request,
        [EnumMember]Task,
        [EnumMember]Custom
    }

    [DataContract]
    public enum ReportType
    {
        [EnumMember]Process,
        [EnumMember]Queue,
        [EnumMember]Custom
    }

    /// <summary>
    /// The values are fixed at 1 to 3, so default(SystemMessageType), which is 0, matches no
    /// member.
    /// </summary>
    [DataContract]
    public enum SystemMessageType
    {
        [EnumMember]
        Announcement = 1,
        [EnumMember]
        Alert = 2,
        [EnumMember]
        Tip = 3
    }

    [DataContract]
    public enum SystemProcessType
    {
        [EnumMember]Feedback,
        [EnumMember]ProfileUpdate,
        [EnumMember]PasswordChange,
        [EnumMember]UserRegistration,
        [EnumMember]ObvetroOrientation,
        [EnumMember]Delegation
    }

    /// <summary>
    /// Initialization is 1, UserRanked 2 and Completion 3. Task.Converter.Import casts the source
    /// rank directly, so these numbers must line up with the source enum.
    /// </summary>
    [DataContract]
    public enum TaskQueueRank
    {
        [EnumMember]Initialization = 1,
        [EnumMember]UserRanked,
        [EnumMember]Completion
    }

    /// <summary>
    /// The values are implicit, from Completed = 0 to Scheduled = 10.
    /// </summary>
    [DataContract]
    public enum TaskState
    {
        [EnumMember]Completed,
        [EnumMember]Timed_Out,
        [EnumMember]Reassigned,
        [EnumMember]Cancelled,
        [EnumMember]Started,
        [EnumMember]Initialized,
        [EnumMember]Excluded,
        [EnumMember]Evaluated,
        [EnumMember]Failed,
        [EnumMember]Queued,
        [EnumMember]Scheduled
    }

    [DataContract]
    public enum TimeInterval
    {
        [EnumMember]minutes,
        [EnumMember]hours,
        [EnumMember]days,
        [EnumMember]weeks,
        [EnumMember]months
    }

    [DataContract]
    public enum TransitionType
    {
        [EnumMember]Initiating,
        [EnumMember]Cancellation
    }

    /// <summary>
    /// grid is 1, chart 2, metric 3 and other 4. Widget.TypeF exposes these lowercase names through
    /// ToString.
    /// </summary>
    [DataContract]
    public enum WidgetType
    {
        [EnumMember]grid = 1,
        [EnumMember]chart,
        [EnumMember]metric,
        [EnumMember]other
    }
}
