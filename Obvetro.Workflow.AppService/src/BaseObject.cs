using System;
using System.Globalization;
using System.Xml.Serialization;
using TimeZoneConverter;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Base of every entity: its SID (a GUID, made when first read if none was given) and ID (a
    /// number from the named sequence _seqcolumn, taken when first read by an object that has a
    /// token), the token it was loaded or created with, the created, modified and deleted stamps,
    /// and the helpers the entities share for GUIDs, dates, enums and bit masks.
    /// </summary>
    public class BaseObject
    {
        protected internal Token _token;
        /// <summary>
        /// Set by the constructors that build a new object with a token: saving such an object
        /// inserts it.
        /// </summary>
        protected internal bool tv;
        protected internal string _seqcolumn;
        protected internal string _sid;
        protected internal int _id;
        protected internal DateTime _createddate = DateTime.MinValue;
        protected internal DateTime _modifieddate = DateTime.MinValue;
        protected internal DateTime _deleteddate = DateTime.MinValue;
        protected internal string _createdby;
        protected internal string _modifiedby;
        protected internal string _deletedby;
        protected internal string _historyName;

        /// <summary>
        /// A new GUID when none was ever given (null); a SID set empty stays empty.
        /// </summary>
        public string SID
        {
            get
            {
                if (_sid == null)
                {
                    _sid = NewGuid();
                }
                return _sid;
            }
            set { _sid = value; }
        }

        public int ID
        {
            get
            {
                if (_id == 0 && _token != null && !string.IsNullOrEmpty(_seqcolumn))
                {
                    _id = GetID(_seqcolumn);
                }
                return _id;
            }
            set { _id = value; }
        }

        [XmlIgnore]
        public Token Token
        {
            get { return _token; }
            set { _token = value; }
        }

        public DateTime CreatedDate
        {
            get { return StampUTC(_createddate); }
            set { _createddate = value; }
        }

        public DateTime ModifiedDate
        {
            get { return StampUTC(_modifieddate); }
            set { _modifieddate = value; }
        }

        public DateTime DeletedDate
        {
            get { return StampUTC(_deleteddate); }
            set { _deleteddate = value; }
        }

        public string CreatedDateF
        {
            get { return CultureFormat(_createddate); }
        }

        public string ModifiedDateF
        {
            get { return CultureFormat(_modifieddate); }
        }

        public string DeletedDateF
        {
            get { return CultureFormat(_deleteddate); }
        }

        public string CreatedBy
        {
            get { return _createdby; }
            set { _createdby = value; }
        }

        public string ModifiedBy
        {
            get { return _modifiedby; }
            set { _modifiedby = value; }
        }

        public string DeletedBy
        {
            get { return _deletedby; }
            set { _deletedby = value; }
        }

        public string CreatedByName { get; set; }

        public string ModifiedByName { get; set; }

        /// <summary>
        /// The name written to the object's history records.
        /// </summary>
        public string HistoryName
        {
            get { return _historyName; }
            set { _historyName = value; }
        }

        /// <summary>
        /// The user's permissions on this object, a PermissionType bit mask.
        /// </summary>
        public int ObjectPermissions { get; set; }

        [XmlIgnore]
        public Exception Exception { get; set; }

        public MetaDataValueList MetaData { get; set; }

        /// <summary>
        /// The next number of the named sequence (SEQUENCES through proc_newid).
        /// </summary>
        public int GetID(string seqcol)
        {
            return new TaskEngine(_token).GetNextSequence(seqcol);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public BaseObject GetCopy()
        {
            return (BaseObject)MemberwiseClone();
        }

        /// <summary>
        /// A copy to insert as a new object: it gets a new SID. With createNewLocalIds it also
        /// takes a new ID from its sequence; without, it keeps the ID (a new version of the same
        /// object).
        /// </summary>
        public BaseObject GetCopyForInsert(bool createNewLocalIds = false)
        {
            BaseObject copy = GetCopy();
            copy.tv = true;
            copy._sid = NewGuid();
            if (createNewLocalIds)
            {
                copy._id = 0;
            }
            copy._modifieddate = DateTime.MinValue;
            copy._deleteddate = DateTime.MinValue;
            return copy;
        }

        /// <summary>
        /// Dates are stored in UTC: marks a stored date as UTC. The unset values MinValue and
        /// MaxValue stay as they are.
        /// </summary>
        public DateTime StampUTC(DateTime date)
        {
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
            {
                return date;
            }
            return DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        /// <summary>
        /// The date as UTC, converting a local date.
        /// </summary>
        public DateTime UniversalDate(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : StampUTC(date);
        }

        /// <summary>
        /// A stored UTC date as text in the user's time zone and culture, with the tenant's global
        /// date format when one is set; empty for an unset date.
        /// </summary>
        public string CultureFormat(DateTime date)
        {
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
            {
                return string.Empty;
            }

            DateTime local = DateTime.SpecifyKind(date, DateTimeKind.Utc);
            CultureInfo culture = CultureInfo.CurrentCulture;
            if (_token != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_token.TimeZone))
                        local = TimeZoneInfo.ConvertTimeFromUtc(local, TZConvert.GetTimeZoneInfo(_token.TimeZone));
                    if (!string.IsNullOrEmpty(_token.Culture))
                        culture = CultureInfo.GetCultureInfo(_token.Culture);
                }
                catch (Exception)
                {
                }
            }

            string format = AppDomain.CurrentDomain.GetData("globaldateformat") as string;
            return string.IsNullOrEmpty(format) ? local.ToString(culture) : local.ToString(format, culture);
        }

        /// <summary>
        /// True when the bit (a power of two) is set in the mask.
        /// </summary>
        public bool GetBitMaskVal(int mask, int bit)
        {
            return (mask & bit) == bit;
        }

        /// <summary>
        /// The mask with the bit set or cleared.
        /// </summary>
        public int ToggleBitMaskVal(int mask, int bit, bool value)
        {
            return value ? (mask | bit) : (mask & ~bit);
        }

        /// <summary>
        /// The enum member named or numbered by the value, or null when it names none.
        /// </summary>
        public static Nullable<E> ParseToEnum<E>(Object val) where E : struct
        {
            if (val == null || val == DBNull.Value)
            {
                return null;
            }
            E result;
            if (Enum.TryParse<E>(val.ToString(), true, out result))
            {
                return result;
            }
            return null;
        }

        public static string NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A new GUID whose leading bytes follow the clock, so GUIDs made later sort later.
        /// </summary>
        public static string NewSeqGuid()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            byte[] ticks = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            Array.Reverse(ticks);
            Array.Copy(ticks, 0, bytes, 0, 8);
            return ParseGuid(bytes);
        }

        /// <summary>
        /// A GUID as text (lower case, as Guid.ToString gives it), from a Guid, a string, or the 16 bytes of a BINARY(16) column
        /// (in textual order); empty for null, DBNull or anything that is not a GUID.
        /// </summary>
        public static string ParseGuid(Object val)
        {
            Guid? guid = ParseToGuid(val);
            return guid.HasValue ? guid.Value.ToString() : string.Empty;
        }

        public static Guid? ParseToGuid(Object val)
        {
            if (val == null || val == DBNull.Value)
            {
                return null;
            }
            if (val is Guid)
            {
                return (Guid)val;
            }
            byte[] bytes = val as byte[];
            if (bytes != null)
            {
                if (bytes.Length != 16)
                {
                    return null;
                }
                return new Guid(BitConverter.ToString(bytes).Replace("-", ""));
            }
            Guid parsed;
            if (Guid.TryParse(val.ToString(), out parsed))
            {
                return parsed;
            }
            return null;
        }

        public static bool IsGuid(string val)
        {
            Guid parsed;
            return !string.IsNullOrEmpty(val) && Guid.TryParse(val, out parsed);
        }
    }
}
