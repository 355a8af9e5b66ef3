/*
 * Holds the data for route conditions and does no work of its own beyond storing values.
 * ConditionField carries a field's name, type, object key and data type for use when a condition
 * is built. Condition carries one comparison (field, operator, value, reference and link) together
 * with the route it leads to (recipient, destination task and action), its ordinal, its grouping
 * strings and a link to a matched condition. ConditionList is a plain List of Condition. The
 * constructors that take a Token attach the caller's token from BaseObject.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Obvetro.Workflow.AppService;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{    
    /// <summary>
    /// Contains field information needed for condition building. NOT the object definition for the Obvetro.Workflow.AppService.Field class.
    /// </summary>
    public class ConditionField
    {
        /// <summary>
        /// Plain backing stores for the four properties below. Nothing validates or defaults them,
        /// so the strings start as null and DataType starts at its type's default value.
        /// </summary>
        private string _name;
        private string _type;
        private string _objectkey;
        private ConditionDataType _datatype;

        public string Name { get { return _name; } set { _name = value; } }
        public string Type { get { return _type; } set { _type = value; } }
        public string ObjectKey { get { return _objectkey; } set { _objectkey = value; } }
        public ConditionDataType DataType { get { return _datatype; } set { _datatype = value; } }
    }

    /// <summary>
    /// Inherits from BaseObject. 
    /// Holds a condition for the routes of a given process.
    /// </summary>
    public class Condition : BaseObject
    {

        /// <summary>
        /// Some field names differ from the properties they back: _sourcerefid backs ParentRefID,
        /// _destinationtaskid backs DestinationTaskSID and _type backs FieldType.
        /// </summary>
        private string _sourcerefid;
        private string _destinationtaskid;
        private string _recipientsid;
        private TransitionType _destinationaction;

        private string _field;
        private string _value;
        private string _refid;

        private int _ordinal;

        private ConditionDataType _datatype;
        private ConditionReferenceType _reftype;
        private ConditionOperator _operator;
        private ConditionBWLink _bwlink;

        private string _type;

        private ConditionType _conditiontype;

        /// <summary>
        /// MatchGuid, MatchOrder and MatchCondition are stored on their own. Setting MatchCondition
        /// does not fill in MatchGuid or MatchOrder, and setting those does not fill it in.
        /// </summary>
        private string _matchguid;
        private int _matchorder;
        private Condition _matchCondition;

        private int _percentage;

        /// <summary>
        /// The other string fields start as null, but the grouping strings start empty. Reading
        /// GroupStart or GroupEnd on a new Condition gives "" rather than null.
        /// </summary>
        private string _groupstart = (""), _groupend = ("");

        public Condition()
        {
        }

        /// <summary>
        /// Stores the caller's token and sets tv. The parameterless constructor leaves both at
        /// their defaults.
        /// </summary>
        public Condition(Token t)
        {
            _token = t;
            tv = true;
        }
        public Condition(Token t, string sid)
        {
            _token = t;
        }

        public ConditionType ConditionType { get { return _conditiontype; } set { _conditiontype = value; } }
        public string Field { get { return _field; } set { _field = value; } }
        public string ParentRefID { get { return _sourcerefid; } set { _sourcerefid = value; } }
        public string FieldType { get { return _type; } set { _type = value; } }
        public ConditionDataType DataType { get { return _datatype; } set { _datatype = value; } }
        public ConditionOperator Operator { get { return _operator; } set { _operator = value; } }
        public ConditionReferenceType ReferenceType { get { return _reftype; } set { _reftype = value; } }
        public string ReferenceID { get { return _refid; } set { _refid = value; } }
        public ConditionBWLink BWLink { get { return _bwlink; } set { _bwlink = value; } }
        public string Value { get { return _value; } set { _value = value; } }
        public int Percentage { get { return _percentage; } set { _percentage = value; } }


        /// <summary>
        /// The recipient and the destination task of a route.
        /// </summary>
        public string RecipientSID { get { return _recipientsid; } set { _recipientsid = value; } }
        public string DestinationTaskSID { get { return _destinationtaskid; } set { _destinationtaskid = value; } }
        public TransitionType DestinationAction { get { return _destinationaction; } set { _destinationaction = value; } }

        public int Ordinal { get { return _ordinal; } set { _ordinal = value; } }

        public string GroupStart { get { return _groupstart; } set { _groupstart = value; } }
        public string GroupEnd { get { return _groupend; } set { _groupend = value; } }
        public string MatchGuid { get { return _matchguid; } set { _matchguid = value; } }
        public int MatchOrder { get { return _matchorder; } set { _matchorder = value; } }
        public Condition MatchCondition { get { return _matchCondition; } set { _matchCondition = value; } }
        /// <summary>
        /// Shown by the rule designer's rule list (MelreTix.Service ListRules). No column stores them, so they
        /// hold only what a caller sets on this object.
        /// </summary>
        public string AddtValueType { get; set; }
        public string PrefillType { get; set; }
        public bool ApplyNot { get; set; }
        public string SourceName { get; set; }
        public string MSRecipient { get; set; }
        
    }
    // The conditions for a route
    public class ConditionList : List<Condition>
    {
        /// <summary>
        /// Adds nothing to List&lt;Condition&gt;. It does not sort by Ordinal, so conditions stay
        /// in the order they were added.
        /// </summary>
        public ConditionList()
        {
        }
    }
}
