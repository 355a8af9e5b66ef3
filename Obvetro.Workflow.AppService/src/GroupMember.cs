/*
 * Holds one member of a group for JSON exchange and maps each property to a snake_case name
 * through Newtonsoft.Json attributes. SortName, Removable and Contact carry JsonIgnore and stay
 * out of serialized output. The identifier strings default to empty, while the name starts null.
 */
namespace Obvetro.Workflow.AppService
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Summary description for GroupMember
    /// </summary>
    public class GroupMember : BaseObject
    {
        /// <summary>
        /// Starts null, unlike the other strings, so reading SortName before Name is set calls
        /// LastIndexOf on null and throws a NullReferenceException.
        /// </summary>
        string _name = null;
        string _basesid = string.Empty;
        string _refobjsid = string.Empty;
        ContactType _contacttype = ContactType.Unresolved;
        /// <summary>
        /// New members are removable until a caller clears this.
        /// </summary>
        bool _removable = true;
        string _ownsersid = string.Empty;
        string _roleguid = string.Empty;
        string _scopeguid = string.Empty;
        string _scopeobject = string.Empty;
        string _categoryLevel = string.Empty;
        string _nodeLevel = string.Empty;
        int _ordinal = 0;
        Contact _contact = null;

        public GroupMember()
        {

        }

        [JsonProperty("name")]
        public string Name
        {
            // Also copies the value into _historyName, declared in BaseObject, so each assignment
            // here keeps both in step.
            set {
                _name = value;
                _historyName = value;
            }
            get { return _name; }
        }

        [JsonProperty("base_object_sid")]
        public string BaseObjectSID
        {
            set { _basesid = value; }
            get { return _basesid; }
        }

        [JsonProperty("owner_sid")]
        public string OwnerSID
        {
            set { _ownsersid = value; }
            get { return _ownsersid; }
        }

        [JsonProperty("reference_obj_sid")]
        public string ReferenceObjectSID
        {
            set { _refobjsid = value; }
            get { return _refobjsid; }
        }

        [JsonProperty("role_guid")]
        public string RoleGuid
        {
            set { _roleguid = value; }
            get { return _roleguid; }
        }

        [JsonProperty("scope_guid")]
        public string ScopeGuid
        {
            set { _scopeguid = value; }
            get { return _scopeguid; }
        }

        [JsonProperty("scope_object")]
        public string ScopeObject
        {
            set { _scopeobject = value; }
            get { return _scopeobject; }
        }

        [JsonProperty("category_level")]
        public string CategoryLevel
        {
            set { _categoryLevel = value; }
            get { return _categoryLevel; }
        }

        [JsonProperty("node_level")]
        public string NodeLevel
        {
            set { _nodeLevel = value; }
            get { return _nodeLevel; }
        }

        /// <summary>
        /// Stays ContactType.Unresolved until it is set or deserialized.
        /// </summary>
        [JsonProperty("type")]
        public ContactType ContactType
        {
            get { return _contacttype; }
            set { _contacttype = value; }
        }

        [JsonIgnore]
        public string SortName
        {
            // Takes the text after the last space, so "Team Lead Alpha" gives "Alpha". A name
            // without a space is returned whole, and a trailing space yields an empty string.
            get {
                int idx = _name.LastIndexOf(' ');
                if (idx != -1) return _name.Substring(idx + 1);
                else return _name;
            }
        }
    
        [JsonIgnore]
        public bool Removable
        {
            get { return _removable; }
            set { _removable = value; }
        }

        [JsonProperty("ordinal")]
        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        [JsonIgnore]
        public Contact Contact
        {
            get { return _contact; }
            set { _contact = value; }
        }

        /// <summary>
        /// As an auto-property with no initializer it stays null unless it is set or read from
        /// assigned_group_sid.
        /// </summary>
        [JsonProperty("assigned_group_sid")]
        public string AssignedGroupSID { get; set; }
    }
}
