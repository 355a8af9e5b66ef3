/*
 * Holds a user's extended contact profile on top of the inherited Contact data: phone, job and
 * organisation details, manager, postal address, custom fields, a signature attachment reference,
 * a language and a primary group. Each property with a DBColumn attribute also carries a
 * JsonProperty name and a Report label with a number, and most are marked EndUserCanUpdate. The
 * setters store values unchanged. Two getters compute their values: SignatureFile looks up the
 * stored attachment ID through the attachment service using the object's token, and LanguageID
 * fills in a fixed default when empty.
 */
using System.Linq;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// ContactProfile is a representation of a user's contact information.  The Contact class
    /// holds a lot of user the same information as ContactProfile.  The main difference is that
    /// ContactProfile extends the Contact class.
    /// </summary>
    [WebServiceExpose("ContactProfile")]
    public class ContactProfile : Contact
    {
        /// <summary>
        /// Each field backs exactly one property.
        /// </summary>
        private string _phone;
        private string _title;
        private string _department;
        private string _division;
        private string _managersid;
        /// <summary>
        /// As an int, the manager ID is 0 when never assigned, while the string fields start as
        /// null.
        /// </summary>
        private int _managerid;
        private string _managername;
        private string _location;
        private string _address1;
        private string _address2;
        private string _city;
        private string _state;
        private string _postal;
        private string _country;
        /// <summary>
        /// Written by the LanguageID getter as well as its setter, so reading the property can
        /// change this field.
        /// </summary>
        private string _languageid;
        private string _costcenter;
        private string _custom1;
        private string _custom2;
        /// <summary>
        /// Its property has JsonIgnore and no DBColumn, so neither the JSON mapping nor the column
        /// mapping includes it.
        /// </summary>
        private string _primaryGroupGuid;
        /// <summary>
        /// Holds only the attachment ID; the file name is looked up from it each time SignatureFile
        /// is read.
        /// </summary>
        private string _signatureFileSid;

        /// <summary>
        /// Sets only the sequence column; no token is assigned here.
        /// </summary>
        public ContactProfile() {
            _seqcolumn = "CONTACT_ID";
        }
        public ContactProfile(Token t)
        {
            _token = t;
            tv = true;

            _seqcolumn = "CONTACT_ID";
        }

        public ContactProfile(Token t, string id)
        {
            _token = t;
        }

        /// <summary>
        /// The number in Report varies by field: 30 for the manager IDs, 70 for the postal code,
        /// 100 for most fields and 200 for names, addresses and the signature file.
        /// </summary>
        [EndUserCanUpdate]
        [Report("Phone", 100)]
        [DBColumn("PHONE")]
        [JsonProperty("phone")]
        public string Phone
        {
            get
            {
                return this._phone;
            }
            set
            {
                this._phone = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Title", 100)]
        [DBColumn("TITLE")]
        [JsonProperty("title")]
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Department", 100)]
        [DBColumn("DEPARTMENT")]
        [JsonProperty("department")]
        public string Department
        {
            get
            {
                return this._department;
            }
            set
            {
                this._department = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Division", 100)]
        [DBColumn("DIVISION")]
        [JsonProperty("division")]
        public string Division
        {
            get
            {
                return this._division;
            }
            set
            {
                this._division = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Cost Center", 100)]
        [DBColumn("COST_CENTER")]
        [JsonProperty("cost_center")]
        public string CostCenter
        {
            get
            {
                return this._costcenter;
            }
            set
            {
                this._costcenter = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Custom Field 1", 100)]
        [DBColumn("C_FIELD_1")]
        [JsonProperty("custom_1")]
        public string Custom1
        {
            get
            {
                return this._custom1;
            }
            set
            {
                this._custom1 = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Custom Field 2", 100)]
        [DBColumn("C_FIELD_2")]
        [JsonProperty("custom_2")]
        public string Custom2
        {
            get
            {
                return this._custom2;
            }
            set
            {
                this._custom2 = value;
            }
        }

        /// <summary>
        /// Unlike ManagerName, neither manager ID property is marked EndUserCanUpdate. The column
        /// name says GUID while the JSON name says sid.
        /// </summary>
        [Report("Manager System ID", 30)]
        [DBColumn("REPORTS_TO_GUID")]
        [JsonProperty("reports_to_sid")]
        public string ManagerSID
        {
            get
            {
                return this._managersid;
            }
            set
            {
                this._managersid = value;
            }
        }

        /// <summary>
        /// An unset manager therefore serialises as 0 rather than null.
        /// </summary>
        [Report("Manager ID", 30)]
        [DBColumn("REPORTS_TO_ID")]
        [JsonProperty("reports_to_id")]
        public int ManagerID
        {
            get
            {
                return this._managerid;
            }
            set
            {
                this._managerid = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Manager Name", 200)]
        [DBColumn("REPORTS_TO_NAME")]
        [JsonProperty("reports_to_name")]
        public string ManagerName
        {
            get
            {
                return this._managername;
            }
            set
            {
                this._managername = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Signature File", 200)]
        [DBColumn("SIGNATURE_GUID")]
        [JsonProperty("signature_sid")]
        public string SignatureFileSid
        {
            get
            {
                return this._signatureFileSid;
            }
            set
            {
                this._signatureFileSid = value;
            }
        }

        /// <summary>
        /// Read-only and excluded from JSON, with no column mapping. Each read calls
        /// GetSignatureFileName and the attachment service again, because the result is not cached.
        /// </summary>
        [JsonIgnore]
        public string SignatureFile
        {
            get
            {
                return GetSignatureFileName(this._signatureFileSid);
            }
        }

        [EndUserCanUpdate]
        [Report("Location", 100)]
        [DBColumn("LOCATION")]
        [JsonProperty("location")]
        public string Location
        {
            get
            {
                return this._location;
            }
            set
            {
                this._location = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Address Line 1", 200)]
        [DBColumn("ADDRESS1")]
        [JsonProperty("address_1")]
        public string AddressLine1
        {
            get
            {
                return this._address1;
            }
            set
            {
                this._address1 = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Address Line 2", 200)]
        [DBColumn("ADDRESS2")]
        [JsonProperty("address_2")]
        public string AddressLine2
        {
            get
            {
                return this._address2;
            }
            set
            {
                this._address2 = value;
            }
        }

        [EndUserCanUpdate]
        [Report("City", 100)]
        [DBColumn("CITY")]
        [JsonProperty("city")]
        public string City
        {
            get
            {
                return this._city;
            }
            set
            {
                this._city = value;
            }
        }

        [EndUserCanUpdate]
        [Report("State", 100)]
        [DBColumn("STATE")]
        [JsonProperty("state")]
        public string State
        {
            get
            {
                return this._state;
            }
            set
            {
                this._state = value;
            }
        }

        /// <summary>
        /// The column is ZIP, but the JSON and report names use postal.
        /// </summary>
        [EndUserCanUpdate]
        [Report("Postal Code", 70)]
        [DBColumn("ZIP")]
        [JsonProperty("postal")]
        public string Postal
        {
            get
            {
                return this._postal;
            }
            set
            {
                this._postal = value;
            }
        }

        [EndUserCanUpdate]
        [Report("Country", 100)]
        [DBColumn("COUNTRY")]
        [JsonProperty("country")]
        public string Country
        {
            get
            {
                return this._country;
            }
            set
            {
                this._country = value;
            }
        }

        /// <summary>
        /// Excluded from JSON and with no DBColumn, yet marked EndUserCanUpdate.
        /// </summary>
        [EndUserCanUpdate]
        [JsonIgnore]
        public string LanguageID
        {
            get
            {
                // Both null and empty values trigger the default. Setting the property to "" and
                // then reading it returns the default, which is stored in the field from then on.
                if (string.IsNullOrEmpty(this._languageid))
                {
                    this._languageid = "2A803D80-DE6D-4ADC-A642-4E3D831F5460";
                }

                return this._languageid;
            }
            set
            {
                this._languageid = value;
            }
        }

        [JsonIgnore]
        public string PrimaryGroupGUID
        {
            get
            {
                return this._primaryGroupGuid;
            }
            set
            {
                this._primaryGroupGuid = value;
            }
        }

        /// <summary>
        /// Returns "" for a null or empty ID without calling the service. Otherwise it selects
        /// attachments by that ID and takes the first one's Name, or "" if none is found.
        /// </summary>
        private string GetSignatureFileName(string file_sid)
        {
            if (string.IsNullOrEmpty(file_sid)) { return string.Empty; }

            // A new service instance is created on every call, using this profile's token.
            Attachment.AttachmentService svc = new Attachment.AttachmentService(this._token);
            var file = svc.Select(file_sid).FirstOrDefault();
            return file == null ? string.Empty : file.Name;
        }
    }
}
