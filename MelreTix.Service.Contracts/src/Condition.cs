/*
 * Maps routing conditions between the engine's Obvetro.Workflow.AppService.Condition and the
 * serializable Condition contract. Converter.Import copies each member into a new contract,
 * follows MatchCondition down the chain with the same method, and then hands the object to
 * BaseContract.Converter.Import for the shared base members. Converter.Export walks the same path
 * in the other direction and finishes with BaseContract.Converter.Export. Enum members are
 * converted by casting between the two enum types, and List wraps a batch of contracts for the
 * wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace MelreTix.Service.Contracts;

/// <summary>
/// Routing condition contract; MatchCondition nests another Condition, so a condition can form a
/// chain.
/// </summary>
[DataContract()]
public class Condition : BaseContract
{
    /// <summary>
    /// Backing field for Percentage, so a new Condition starts at 0. Neither the setter nor the
    /// converters check the range, so negative values or values above 100 are stored as given.
    /// </summary>
    private int _percentage = 0;

    #region properties
    /// <summary>
    /// Each DataMember here has no Name, so the serialized member name is the property name;
    /// renaming a property changes the wire shape for every client.
    /// </summary>
    [DataMember()]
    public ConditionBWLink BWLink { get; set; }
    [DataMember()]
    public ConditionType ConditionType { get; set; }
    [DataMember()]
    public ConditionDataType DataType { get; set; }
    [DataMember()]
    public TransitionType DestinationAction { get; set; }
    [DataMember()]
    public string DestinationTaskSID { get; set; }
    [DataMember()]
    public string Field { get; set; }
    [DataMember()]
    public string FieldType { get; set; }
    [DataMember()]
    public string GroupEnd { get; set; }
    [DataMember()]
    public string GroupStart { get; set; }
    /// <summary>
    /// A null MatchCondition ends the chain. Each converter builds a new object for every link, so
    /// a chain of three conditions comes out as three new objects in either direction.
    /// </summary>
    [DataMember()]
    public Condition MatchCondition { get; set; }
    [DataMember()]
    public string MatchGuid { get; set; }
    [DataMember()]
    public int MatchOrder { get; set; }
    [DataMember()]
    public ConditionOperator Operator { get; set; }
    [DataMember()]
    public int Ordinal { get; set; }
    [DataMember()]
    public string ParentRefID { get; set; }
    [DataMember()]
    public int Percentage
    {
        get { return _percentage; }
        set { _percentage = value; }
    }
    [DataMember()]
    public string RecipientSID { get; set; }
    [DataMember()]
    public string ReferenceID { get; set; }
    [DataMember()]
    public ConditionReferenceType ReferenceType { get; set; }
    [DataMember()]
    public string Value { get; set; }
    /// <summary>The field the rule reads, as the rule designer's list shows it (not sent).</summary>
    public string FormatReferences { get { return Field; } }
    #endregion

    #region Converter
    /// <summary>
    /// Import and Export each copy the same 20 members by hand, so a property added to the contract
    /// or the engine type must be added to both initializers or it is silently dropped in one
    /// direction.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Returns null for null input. MatchCondition is converted recursively, so a cyclic
        /// MatchCondition chain would recurse until the stack overflows.
        /// </summary>
        public static Condition Import(Obvetro.Workflow.AppService.Condition condition)
        {
            if (condition != null)
            {
                // Enum members are cast between different enum types, which goes by underlying
                // number rather than member name and keeps out-of-range numbers; for example, an
                // engine Operator holding 3 becomes (ConditionOperator)3 whatever that member is
                // called.
                var contract = new Condition()
                {
                    BWLink = (ConditionBWLink)condition.BWLink,
                    ConditionType = (ConditionType)condition.ConditionType,
                    DataType = (ConditionDataType)condition.DataType,
                    DestinationAction = (TransitionType)condition.DestinationAction,
                    DestinationTaskSID = condition.DestinationTaskSID,
                    Field = condition.Field,
                    FieldType = condition.FieldType,
                    GroupEnd = condition.GroupEnd,
                    GroupStart = condition.GroupStart,
                    MatchCondition = condition.MatchCondition == null ? null : Condition.Converter.Import(condition.MatchCondition),
                    MatchGuid = condition.MatchGuid,
                    MatchOrder = condition.MatchOrder,
                    Operator = (ConditionOperator)condition.Operator,
                    Ordinal = condition.Ordinal,
                    ParentRefID = condition.ParentRefID,
                    Percentage = condition.Percentage,
                    RecipientSID = condition.RecipientSID,
                    ReferenceID = condition.ReferenceID,
                    ReferenceType = (ConditionReferenceType)condition.ReferenceType,
                    Value = condition.Value
                };

                // Base identity and dates are copied after the object initializer, so they are not
                // overwritten by it.
                BaseContract.Converter.Import(condition, contract);
                return contract;
            }

            return null;
        }

        /// <summary>
        /// Mirror of Import: null in gives null out, and MatchCondition chains are exported
        /// recursively.
        /// </summary>
        public static Obvetro.Workflow.AppService.Condition Export(Condition condition)
        {
            if (condition != null)
            {
                // These casts also go by number, so each enum pair must keep the same numbering
                // for Import followed by Export to give back the original values.
                var appCondition = new Obvetro.Workflow.AppService.Condition
                {
                    BWLink = (Obvetro.Workflow.AppService.ConditionBWLink)condition.BWLink,
                    ConditionType = (Obvetro.Workflow.AppService.ConditionType)condition.ConditionType,
                    DataType = (Obvetro.Workflow.AppService.ConditionDataType)condition.DataType,
                    DestinationAction = (Obvetro.Workflow.AppService.TransitionType)condition.DestinationAction,
                    DestinationTaskSID = condition.DestinationTaskSID,
                    Field = condition.Field,
                    FieldType = condition.FieldType,
                    GroupEnd = condition.GroupEnd,
                    GroupStart = condition.GroupStart,
                    MatchCondition = condition.MatchCondition == null ? null : Condition.Converter.Export(condition.MatchCondition),
                    MatchGuid = condition.MatchGuid,
                    MatchOrder = condition.MatchOrder,
                    Operator = (Obvetro.Workflow.AppService.ConditionOperator)condition.Operator,
                    Ordinal = condition.Ordinal,
                    ParentRefID = condition.ParentRefID,
                    Percentage = condition.Percentage,
                    RecipientSID = condition.RecipientSID,
                    ReferenceID = condition.ReferenceID,
                    ReferenceType = (Obvetro.Workflow.AppService.ConditionReferenceType)condition.ReferenceType,
                    Value = condition.Value
                };

                // Only ID, SID and Token reach the engine object; audit dates set on the contract
                // are dropped.
                BaseContract.Converter.Export(condition, appCondition);
                return appCondition;
            }

            return null;
        }
    }
    #endregion

    #region Nested List class
    /// <summary>
    /// Items is not initialized, so a new List carries null until it is set; the count inherited
    /// from ObjectList is filled separately.
    /// </summary>
    [DataContract()]
    public class List : ObjectList
    {
        [DataMember()]
        public List<Condition> Items { get; set; }
    }
    #endregion
}
