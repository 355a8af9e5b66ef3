/*
 * Stores custom fields defined per object type, and the values that owning objects hold for them,
 * in METADATA_ELEMENT and METADATA_VALUE. MetaDataService reads through a LEFT OUTER JOIN from
 * element to value, so each live element yields a MetaDataValue even without a value row, and
 * GetMetaDataValueFromRow marks such items IsNew. SaveMetaData sends new items to Insert and the
 * rest to Update. Insert first turns the value into text with CovertMetaDataValueToString and
 * skips empty values. Deletes only stamp DELETED_DATE and DELETED_BY, and reads filter on
 * DELETED_DATE IS NULL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
  /// <summary>
  /// Skeleton for a MetaData Element
  /// </summary>
  public class MetaDataElement : BaseObject
  {
    private DataType _datatype;
    private ObjectType _objecttype;
    private MetaDataControlType _controltype;
    private string _label;
    private bool _display;
    private int _ordinal;
    bool _isSystem;

    /// <summary>
    /// Starts true so that a value built in code is inserted by SaveMetaData;
    /// GetMetaDataValueFromRow resets it from whether a stored value row exists.
    /// </summary>
    bool _isnew = true;

    #region properties
    /// <summary>
    /// Gets or sets the type of the data.
    /// </summary>
    /// <value>The type of the database.</value>
    public DataType DataType
    {
      get { return this._datatype; }
      set { this._datatype = value; }
    }
    /// <summary>
    /// Gets or sets the type of the object.
    /// </summary>
    /// <value>The type of the object.</value>
    public ObjectType ObjectType
    {
      get { return this._objecttype; }
      set { this._objecttype = value; }
    }
    /// <summary>
    /// Gets or sets the type of the control.
    /// </summary>
    /// <value>The type of the control.</value>
    public MetaDataControlType ControlType
    {
      get { return this._controltype; }
      set { this._controltype = value; }
    }
    /// <summary>
    /// Gets or sets the label.
    /// </summary>
    /// <value>The label.</value>
    public string Label
    {
      get { return this._label; }
      set { this._label = value; }
    }
    /// <summary>
    /// Gets or sets the ordinal.
    /// </summary>
    /// <value>The ordinal.</value>
    public int Ordinal
    {
      get { return this._ordinal; }
      set { this._ordinal = value; }
    }
    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="MetaDataElement"/> is display.
    /// </summary>
    /// <value><c>true</c> if display; otherwise, <c>false</c>.</value>
    public bool Display
    {
      get { return this._display; }
      set { this._display = value; }
    }
    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="MetaDataElement"/> is new.
    /// </summary>
    /// <value><c>true</c> if this instance is new; otherwise, <c>false</c>.</value>
    public bool IsNew
    {
      get { return this._isnew; }
      set { this._isnew = value; }
    }

    public bool IsSystem
    {
      get { return _isSystem; }
      set { _isSystem = value; }
    }
    #endregion
  }

  /// <summary>
  /// Skeleton for a meta value
  /// </summary>
  public class MetaDataValue : MetaDataElement
  {
    /// <summary>
    /// ElementSid holds the METADATA_ELEMENT_GUID of the element this value fills and OwnerSid the
    /// object it belongs to, while the inherited SID is the METADATA_VALUE_GUID of the value row
    /// itself.
    /// </summary>
    private string _ownersid;
    private string _elementsid;
    private object _value;

    #region properties
    /// <summary>
    /// Gets or sets the element sid.
    /// </summary>
    /// <value>The element sid.</value>
    public string ElementSid
    {
      get { return this._elementsid; }
      set { this._elementsid = value; }
    }
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>The value.</value>
    public object Value
    {
      get { return this._value; }
      set { this._value = value; }
    }
    /// <summary>
    /// Gets or sets the owner sid.
    /// </summary>
    /// <value>The owner sid.</value>
    public string OwnerSid
    {
      get { return this._ownersid; }
      set { this._ownersid = value; }
    }
    #endregion
  }

  /// <summary>
  /// List of MetaData Elements
  /// </summary>
  public class MetaDataElementList : List<MetaDataElement>
  {
  }

  /// <summary>
  /// List of meta values
  /// </summary>
  public class MetaDataValueList : List<MetaDataValue>
  {
  }

  /// <summary>
  /// Meta data service class
  /// </summary>
  public class MetaDataService : BaseService
  {
    /// <summary>
    /// Each query builds its DataService from _token and writes its UserID into the CREATED_BY,
    /// MODIFIED_BY or DELETED_BY column.
    /// </summary>
    public MetaDataService(Token t)
      : base(t)
    {
    }

    /// <summary>
    /// Returns one item per live value of the element across all owners, since no owner is filtered
    /// on. A live element of that type with no values still yields one item with IsNew true. Rows
    /// are not ordered.
    /// </summary>
    public MetaDataValueList List(ObjectType objecttype, string metadataElementGuid)
    {
      DataService ds = new DataService(this._token);

      var q = @"SELECT METADATA_VALUE.METADATA_VALUE_GUID, METADATA_ELEMENT.METADATA_ELEMENT_GUID, METADATA_ELEMENT.LABEL, 
                      METADATA_ELEMENT.OWNER_OBJECT_TYPE, METADATA_ELEMENT.DATATYPE, METADATA_ELEMENT.CONTROLTYPE, 
                      METADATA_ELEMENT.CREATED_DATE, METADATA_ELEMENT.CREATED_BY, METADATA_ELEMENT.MODIFIED_DATE, 
                      METADATA_ELEMENT.MODIFIED_BY, 
                    METADATA_VALUE.VALUE,
                    METADATA_ELEMENT.ORDINAL, 
                      METADATA_VALUE.CREATED_DATE AS VALUE_CREATED_DATE, METADATA_VALUE.CREATED_BY AS VALUE_CREATED_BY, 
                      METADATA_VALUE.MODIFIED_DATE AS VALUE_MODIFIED_DATE, METADATA_VALUE.MODIFIED_BY AS VALUE_MODIFIED_BY, 
                      METADATA_VALUE.OWNER_SID
                    FROM         METADATA_ELEMENT LEFT OUTER JOIN
                                          METADATA_VALUE 
					                    ON METADATA_ELEMENT.METADATA_ELEMENT_GUID = METADATA_VALUE.METADATA_ELEMENT_GUID AND METADATA_VALUE.DELETED_DATE IS NULL
			      WHERE     (METADATA_ELEMENT.DELETED_DATE IS NULL) and METADATA_ELEMENT.owner_object_type = @objecttype";

      ds.Provider.AddParameter("@objecttype", DbType.String, objecttype);

      // The element filter is always appended, so only rows of that one element come back.
      q += " and METADATA_ELEMENT.METADATA_ELEMENT_GUID = @filter";
      ds.Provider.AddParameter("@filter", DbType.Guid, metadataElementGuid);        

      var t = ds.Provider.DataTable(q);

      var mdvl = new MetaDataValueList();
      foreach (DataRow r in t.Rows)
      {
        MetaDataValue m = GetMetaDataValueFromRow(r);
        mdvl.Add(m);
      }
      return mdvl;
    }


    public MetaDataValueList Select(string ownerSid, ObjectType objecttype, MetaDataFilterType filterType, string filter, bool includeData, bool systemOnly)
    {

      DataService ds = new DataService(this._token);

      // The owner condition sits in the join's ON clause rather than WHERE, so every live element
      // of the object type is returned, with null value columns when this owner has no value for
      // it.
      var q = @"SELECT METADATA_VALUE.METADATA_VALUE_GUID, METADATA_ELEMENT.METADATA_ELEMENT_GUID, METADATA_ELEMENT.LABEL, 
                      METADATA_ELEMENT.OWNER_OBJECT_TYPE, METADATA_ELEMENT.DATATYPE, METADATA_ELEMENT.CONTROLTYPE, 
                      METADATA_ELEMENT.CREATED_DATE, METADATA_ELEMENT.CREATED_BY, METADATA_ELEMENT.MODIFIED_DATE, 
                      METADATA_ELEMENT.MODIFIED_BY, ";
      // When includeData is false the VALUE column is left out, which GetMetaDataValueFromRow
      // detects through Columns.IndexOf and then leaves Value null.
      if(includeData)
        q+="METADATA_VALUE.VALUE,";
      q+=@"METADATA_ELEMENT.ORDINAL, 
                      METADATA_VALUE.CREATED_DATE AS VALUE_CREATED_DATE, METADATA_VALUE.CREATED_BY AS VALUE_CREATED_BY, 
                      METADATA_VALUE.MODIFIED_DATE AS VALUE_MODIFIED_DATE, METADATA_VALUE.MODIFIED_BY AS VALUE_MODIFIED_BY, 
                      METADATA_VALUE.OWNER_SID
                    FROM         METADATA_ELEMENT LEFT OUTER JOIN
                                          METADATA_VALUE 
					                    ON METADATA_ELEMENT.METADATA_ELEMENT_GUID = METADATA_VALUE.METADATA_ELEMENT_GUID
					                    and METADATA_VALUE.owner_sID = @ownersid AND METADATA_VALUE.DELETED_DATE IS NULL
                    WHERE     (METADATA_ELEMENT.DELETED_DATE IS NULL) and METADATA_ELEMENT.owner_object_type = @objecttype";

      ds.Provider.AddParameter("@ownersid", DbType.Guid, ownerSid);
      ds.Provider.AddParameter("@objecttype", DbType.String, objecttype);

      // System and non-system elements are never returned together: systemOnly picks IS_SYSTEM 1,
      // otherwise only 0.
      if (systemOnly)
      {
        q += " and METADATA_ELEMENT.IS_SYSTEM = 1";
      }
      else
      {
        q += " and METADATA_ELEMENT.IS_SYSTEM = 0";
      }     

      switch (filterType)
      {
        case MetaDataFilterType.ByElementSid:
          q += " and METADATA_ELEMENT.METADATA_ELEMENT_GUID = @filter";
          ds.Provider.AddParameter("@filter", DbType.Guid, filter);
          break;
        case MetaDataFilterType.ByElementLabel:
          q += " and METADATA_ELEMENT.LABEL = @filter";
          ds.Provider.AddParameter("@filter", DbType.String, filter);
          break;
        case MetaDataFilterType.ByValue:
          // Filtering by value needs the joined VALUE column, so without includeData this case
          // adds no condition and behaves like All.
          if (includeData)
          {
            q += " and METADATA_VALUE.VALUE = @filter";
            ds.Provider.AddParameter("@filter", DbType.String, filter);
          }
          break;
        case MetaDataFilterType.All:
          break;
      }
      
      // Items come back sorted by the element's ORDINAL.
      q+=" order by ordinal";

      var t = ds.Provider.DataTable(q);

      var mdvl = new MetaDataValueList();
      foreach (DataRow r in t.Rows)
      {
        MetaDataValue m = GetMetaDataValueFromRow(r);
        // Each item takes the requested owner, including elements whose joined OWNER_SID is null
        // because no value exists yet, so a later Insert writes it under this owner.
        m.OwnerSid = ownerSid;
        mdvl.Add(m);
      }
      return mdvl;
    }

    public MetaDataValueList EmptyValueList(string ownerSid, ObjectType objecttype, bool systemOnly)
    {
      // With includeData false every item has a null Value, while IsNew and the value SID still
      // reflect any stored value row.
      MetaDataValueList mdvl = Select(ownerSid, objecttype, MetaDataFilterType.All, string.Empty, false, systemOnly);
      if (mdvl == null) mdvl = new MetaDataValueList();
      return mdvl;
    }

    public MetaDataValueList ValueList(string ownerSid, ObjectType objecttype, bool systemOnly)
    {
      // Same query with the stored values loaded.
      return Select(ownerSid, objecttype, MetaDataFilterType.All, string.Empty, true, systemOnly);
    }



    public MetaDataElement InsertElement(MetaDataElement m)
    {
      try
      {
        string q = @"insert into metadata_element (
                        METADATA_ELEMENT_GUID, LABEL, OWNER_OBJECT_TYPE, DATATYPE, ORDINAL, CONTROLTYPE, CREATED_DATE, CREATED_BY, IS_SYSTEM) 
                        values (
                        @METADATA_ELEMENT_GUID, @LABEL, @OWNER_OBJECT_TYPE, @DATATYPE, @ORDINAL, @CONTROLTYPE, @CREATED_DATE, @CREATED_BY, @IS_SYSTEM)";
        DataService ds = new DataService(this._token);

        // m.SID must already hold the new element's GUID, as no key is generated here.
        ds.Provider.AddParameter("@METADATA_ELEMENT_GUID", DbType.Guid, m.SID);
        ds.Provider.AddParameter("@LABEL", DbType.String, m.Label);
        ds.Provider.AddParameter("@OWNER_OBJECT_TYPE", DbType.String, m.ObjectType);
        ds.Provider.AddParameter("@DATATYPE", DbType.String, m.DataType);
        // Ordinal and ControlType of m are not read: every element is stored with ordinal 0 and
        // the TextBox control type, and CREATED_DATE is taken in UTC.
        ds.Provider.AddParameter("@ORDINAL", DbType.Int32, 0);
        ds.Provider.AddParameter("@CONTROLTYPE", DbType.String, MetaDataControlType.TextBox.ToString());
        ds.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
        ds.Provider.AddParameter("@CREATED_BY", DbType.Guid, this._token.UserID);
        ds.Provider.AddParameter("@IS_SYSTEM", DbType.Int16, m.IsSystem);

        ds.Provider.ExecuteNonQuery(q);
      }
      catch (Exception ex)
      {
        // Failures are logged and thrown again, so no element is returned as if inserted.
        this.LogError(ex);
        throw;
      }
      return m;
    }

    public MetaDataValue Insert(MetaDataValue m)
    {
      // Conversion comes first so that a DateTime equal to DateTime.MinValue becomes an empty
      // string and is not stored; the string cast below needs Value to be text by then.
      CovertMetaDataValueToString(m);
      if (m.Value != null && (string)m.Value != string.Empty)
      {
        string q = @"insert into metadata_value 
                (METADATA_VALUE_GUID, METADATA_ELEMENT_GUID, OWNER_SID, VALUE, CREATED_DATE, CREATED_BY)
                values (@METADATA_VALUE_GUID, @METADATA_ELEMENT_GUID, @OWNER_SID, @VALUE,@CREATED_DATE, @CREATED_BY)";
        DataService ds = new DataService(this._token);

        // A fresh GUID is assigned only when a row is written, so an empty value leaves m.SID as
        // it was.
        m.SID = Guid.NewGuid().ToString();

        ds.Provider.AddParameter("@METADATA_VALUE_GUID", DbType.Guid, m.SID);
        ds.Provider.AddParameter("@METADATA_ELEMENT_GUID", DbType.Guid, m.ElementSid);
        ds.Provider.AddParameter("@OWNER_SID", DbType.Guid, m.OwnerSid);
        ds.Provider.AddParameter("@VALUE", DbType.String, m.Value);
        ds.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
        ds.Provider.AddParameter("@CREATED_BY", DbType.Guid, this._token.UserID);

        ds.Provider.ExecuteNonQuery(q);
      }
      return m;
    }

    /// <summary>
    /// Rewrites Value in place as text: Numeric through ToString, for example 42 becomes "42", and
    /// DateTime and Time through ToString in the current culture unless equal to DateTime.MinValue,
    /// which becomes an empty string. String, List, Object, FileAttachment and any other DataType
    /// stay untouched, and a null Value stays null. DateTime and Time values must be boxed
    /// DateTime, or the cast throws.
    /// </summary>
    public void CovertMetaDataValueToString(MetaDataValue mdv)
    {
      if (mdv.Value != null)
      {
        switch (mdv.DataType)
        {
          case DataType.String:
          case DataType.List:
          case DataType.Object:
          case DataType.FileAttachment:
            break;
          case DataType.Numeric:
            mdv.Value = mdv.Value.ToString();
            break;
          case DataType.DateTime:
            if ((DateTime)mdv.Value != DateTime.MinValue)
            {
              mdv.Value = mdv.Value.ToString();
            }
            else
            {
              mdv.Value = string.Empty;
            }
            break;
          case DataType.Time:
            if ((DateTime)mdv.Value != DateTime.MinValue)
            {
              mdv.Value = mdv.Value.ToString();
            }
            else
            {
              mdv.Value = string.Empty;
            }
            break;
        }
      }  
    }



    /// <summary>
    /// Matches the value row by m.SID and writes Value as given, without the text conversion Insert
    /// applies; the CREATED columns are left alone.
    /// </summary>
    public MetaDataValue Update(MetaDataValue m)
    {
      string q = @"update metadata_value set 
                VALUE = @VALUE, 
                MODIFIED_DATE = @MODIFIED_DATE, 
                MODIFIED_BY = @MODIFIED_BY 
                where METADATA_VALUE_GUID = @METADATA_VALUE_GUID";
      DataService ds = new DataService(this._token);

      ds.Provider.AddParameter("@METADATA_VALUE_GUID", DbType.Guid, m.SID);
      ds.Provider.AddParameter("@VALUE", DbType.String, m.Value);
      ds.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
      ds.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, this._token.UserID);

      ds.Provider.ExecuteNonQuery(q);
      return m;
    }

    /// <summary>
    /// Soft-deletes every value row of the owner across all elements; the elements themselves are
    /// untouched and reads skip the stamped rows.
    /// </summary>
    public void Delete(string owner_sid)
    {
      string q = @"update metadata_value set 
                DELETED_DATE = @DELETED_DATE, 
                DELETED_BY = @DELETED_BY 
                where OWNER_SID = @OWNER_SID";
      DataService ds = new DataService(this._token);

      ds.Provider.AddParameter("@OWNER_SID", DbType.Guid, owner_sid);
      ds.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, System.DateTime.UtcNow);
      ds.Provider.AddParameter("@DELETED_BY", DbType.Guid, this._token.UserID);

      ds.Provider.ExecuteNonQuery(q);
    }


    /// <summary>
    /// Soft-deletes only the value row whose GUID is m.SID.
    /// </summary>
    public void Delete(MetaDataValue m)
    {
      string q = @"update metadata_value set 
                DELETED_DATE = @DELETED_DATE, 
                DELETED_BY = @DELETED_BY 
                where METADATA_VALUE_GUID = @METADATA_VALUE_GUID";
      DataService ds = new DataService(this._token);

      ds.Provider.AddParameter("@METADATA_VALUE_GUID", DbType.Guid, m.SID);
      ds.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, System.DateTime.UtcNow);
      ds.Provider.AddParameter("@DELETED_BY", DbType.Guid, this._token.UserID);

      ds.Provider.ExecuteNonQuery(q);
    }

    /// <summary>
    /// Saves the meta data.  Calls an insert if the object doesn't exist or an update.
    /// </summary>
    /// <param name="obj">Object to save metadata for</param>
    public void SaveMetaData(BaseObject obj)
    {
      MetaDataValueList mdvl = obj.MetaData;
      // Without loaded metadata, only system elements for the owner are fetched, with their stored
      // values, so new ones insert nothing and existing ones are written back with the values read.
      if (mdvl == null) mdvl = this.ValueList(obj.SID, this.ObjectTypeFromTypeString(obj.GetType().ToString()), true);
      foreach (MetaDataValue m in mdvl)
      {
        try
        {
          // New items go to Insert and the others to Update, which relies on m.SID holding the
          // value row's GUID as loaded by GetMetaDataValueFromRow.
          if (m.IsNew)
          {
            this.Insert(m);
            // An empty value is not stored, so it stays new until a value is inserted.
            m.IsNew = m.Value == null || (string)m.Value == string.Empty;
          }
          else this.Update(m);
        }
        catch (Exception ex)
        {
          // The error is logged and rethrown, so items after the failing one in the list are not
          // saved.
          BaseService b = new BaseService(this._token);
          b.LogError(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// Gets the meta data value from row.
    /// </summary>
    /// <param name="r">The r.</param>
    /// <returns></returns>
    private MetaDataValue GetMetaDataValueFromRow(DataRow r)
    {
      MetaDataValue m = new MetaDataValue();
      // Without a value row the SID keeps its default from the new MetaDataValue.
      m.SID = r["METADATA_VALUE_GUID"] != DBNull.Value ? this.ParseGuid(r["METADATA_VALUE_GUID"]) : m.SID;
      // Enum.Parse accepts the stored text only as a member name or number of each enum and throws
      // on anything else, including an empty string.
      m.DataType = (DataType)Enum.Parse(typeof(DataType), r["datatype"].ToString());
      m.ObjectType = (ObjectType)Enum.Parse(typeof(ObjectType), r["OWNER_OBJECT_TYPE"].ToString());
      m.ControlType = (MetaDataControlType)Enum.Parse(typeof(MetaDataControlType), r["controltype"].ToString());
      // Both queries select OWNER_SID and the column lookup ignores case, so this runs for them;
      // Select then overwrites it with the requested owner.
      if (r.Table.Columns.Contains("owner_sid")) m.OwnerSid = this.ParseGuid(r["owner_sid"]);
      m.Label = r["label"].ToString();
      m.ElementSid = this.ParseGuid(r["metadata_element_guid"]);
      // String values are loaded, and the stored text of other types, so that a save writes them
      // back. IndexOf > 0 relies on VALUE never being the first column, which both queries satisfy.
      if (r.Table.Columns.IndexOf("value") > 0 && (m.DataType == DataType.String || r["value"] != DBNull.Value))
        m.Value = r["value"].ToString();

      // A null VALUE_CREATED_DATE means the LEFT JOIN found no value row, so the item is new and
      // SaveMetaData will insert it.
      m.IsNew = r["value_created_Date"] == DBNull.Value;
      // These dates come from the value row, not the element, and fall back to default(DateTime)
      // when absent.
      m.CreatedDate = r["value_Created_Date"] != DBNull.Value ? (DateTime)r["value_Created_Date"] : default(DateTime);
      m.ModifiedDate = r["value_Modified_Date"] != DBNull.Value ? (DateTime)r["value_Modified_Date"] : default(DateTime);
      return m;
    }


  }
}
