using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
  /// <summary>
  /// Field mapping list
  /// </summary>
  [XmlType("fms")]
  public class FieldMappingList : List<FieldMapping>
  {
  }

  /// <summary>
  /// Description of fieldmapping.
  /// </summary>
  [XmlType("fm")]
  public class FieldMapping : ICloneable
  {
    private DbType _dbtype = DbType.String;
    private string _valtype;

    #region properties

    /// <summary>
    /// Gets or sets the name of the column.
    /// </summary>
    /// <value>The name of the column.</value>
    [XmlAttribute("col")]
    public string ColumnName { get; set; }

    /// <summary>
    /// Gets or sets the name of the table.
    /// </summary>
    /// <value>The name of the table.</value>
    [XmlAttribute("tbl")]
    public string TableName { get; set; }

    /// <summary>
    /// Gets or sets the table alias.
    /// </summary>
    /// <value>The table alias.</value>
    [XmlAttribute("tblalias")]
    public string TableAlias { get; set; }

    /// <summary>
    /// Gets or sets the column alias.
    /// </summary>
    /// <value>The column alias.</value>
    [XmlAttribute("colalias")]
    public string ColAlias { get; set; }

    /// <summary>
    /// Gets or sets the alias.
    /// </summary>
    /// <value>The alias.</value>
    [XmlAttribute("alias")]
    public string Alias
    {
      // Throws when no alias was ever assigned, because AliasMatches is then null, and reads only
      // the first entry when the setter split a comma list.
      get
      {
        return this.AliasMatches[0];
      }
      set
      {
        // The setter appends rather than replaces, so XML deserialization of "alias" and of the
        // "aliases" array both accumulate into one list. Assigning twice keeps the old entries.
        this.AliasMatches = this.AliasMatches ?? new List<string>();
        // Splitting on commas lets one attribute carry several aliases, e.g. "name,title" gives
        // ["name","title"]. No trimming is done, so "name, title" yields " title".
        if (value.IndexOf(',') != -1)
          this.AliasMatches.AddRange((IEnumerable<string>) value.Split(','));
        else
          this.AliasMatches.Add(value);
      }
    }

    /// <summary>
    /// Gets or sets the column's type
    /// </summary>
    /// <value>The column's type</value>
    [XmlAttribute("dbtype")]
    public DbType DbType
    {
      get
      {
        return this._dbtype;
      }
      set
      {
        this._dbtype = value;
      }
    }

    /// <summary>
    /// Gets or sets the val type.
    /// </summary>
    /// <value>The type of the val.</value>
    [XmlAttribute("type")]
    public string ValType
    {
      // Falls back to the lower-cased DbType name when no explicit type is set, and reports
      // "int32" as "numeric". For example, DbType.Int32 gives "numeric" and DbType.String gives
      // "string".
      get
      {
        return ((this._valtype ?? this.DbType.ToString().ToLower()) == "int32" ? (object) "numeric" : (object) (this._valtype ?? this.DbType.ToString().ToLower())).ToString();
      }
      set
      {
        this._valtype = value;
      }
    }

    /// <summary>
    /// Gets or sets the parent.
    /// </summary>
    /// <value>The parent.</value>
    [XmlAttribute("parent")]
    public string Parent { get; set; }

    /// <summary>
    /// Gets or sets the default val.
    /// </summary>
    /// <value>The default val.</value>
    [XmlAttribute("defaultval")]
    public string DefaultVal { get; set; }

    /// <summary>
    /// Gets or sets the type of the join.
    /// </summary>
    /// <value>The type of the join.</value>
    [XmlAttribute("jointype")]
    public string JoinType { get; set; }

    /// <summary>
    /// Gets or sets the name of the join col.
    /// </summary>
    /// <value>The name of the join col.</value>
    [XmlAttribute("joincol")]
    public string JoinCol { get; set; }

    /// <summary>
    /// Gets or sets the join expression.
    /// </summary>
    /// <value>The join expression.</value>
    [XmlAttribute("joinexp")]
    public string JoinExpression { get; set; }

    /// <summary>
    /// Gets or sets the name of the join table.
    /// </summary>
    /// <value>The name of the join table.</value>
    [XmlAttribute("jointbl")]
    public string JoinTable { get; set; }

    /// <summary>
    /// Gets or sets the name of the join table alias.
    /// </summary>
    /// <value>The name of the join table alias.</value>
    [XmlAttribute("jointblalias")]
    public string JoinTableAlias { get; set; }

    /// <summary>
    /// Gets or sets the join rank.
    /// </summary>
    /// <value>The join rank.</value>
    [XmlAttribute("joinrank")]
    public string JoinRank { get; set; }

    /// <summary>
    /// Gets or sets the aliases.
    /// </summary>
    /// <value>The aliases.</value>
    [XmlArray("aliases")]
    public List<string> AliasMatches { get; set; }

    /// <summary>
    /// Gets or sets the aggregate.
    /// </summary>
    /// <value>The aggregate.</value>
    [XmlAttribute("aggregate")]
    public bool IsAggregate { get; set; }

    /// <summary>
    /// Gets or sets the computed.
    /// </summary>
    /// <value>The computed.</value>
    [XmlAttribute("computed")]
    public bool IsComputed { get; set; }

    /// <summary>
    /// Gets or sets the outer ref.
    /// </summary>
    /// <value>The outer ref.</value>
    [XmlAttribute("outerref")]
    public bool OuterRef { get; set; }

    /// <summary>
    /// Gets or sets the eval format.
    /// </summary>
    /// <value>The eval format.</value>
    [XmlAttribute("evalformat")]
    public string EvalFormat { get; set; }

    [XmlAttribute("applyformat")]
    public bool ApplyFormat { get; set; }

    /// <summary>
    /// Gets or sets the reuse param.
    /// </summary>
    /// <value>The reuse param.</value>
    [XmlAttribute("reuseparam")]
    public bool ReuseParam { get; set; }

    /// <summary>
    /// Gets or sets the source columns.
    /// </summary>
    /// <value>The source columns.</value>
    [XmlAttribute("srccols")]
    public string SourceColumns { get; set; }

    public object[] AdditionalData { get; set; }

    public string OverrideAlias { get; set; }

    public string OverrideColumn { get; set; }

    /// <summary>
    /// Gets the table w alias.
    /// </summary>
    /// <value>The table w alias.</value>
    public string TableWAlias
    {
      get
      {
        // A null alias yields the bare table name. An empty alias still appends a trailing space.
        if (this.TableAlias == null)
          return this.TableName;
        else
          return this.TableName + " " + this.TableAlias;
      }
    }
    #endregion

    /// <summary>
    /// The copy is shallow, so AliasMatches and AdditionalData stay shared with the source. Adding
    /// an alias to the clone also changes the original.
    /// </summary>
    public object Clone()
    {
      return this.MemberwiseClone();
    }
  }

  /// <summary>
  /// Desription of FieldMappingEntry.
  /// </summary>
  public class FieldMappingEntry
  {
    /// <summary>
    /// Gets or sets the name of the object.
    /// </summary>
    /// <value>The name of the object.</value>
    public string ObjectName { get; set; }

    /// <summary>
    /// Gets or sets the mappings.
    /// </summary>
    /// <value>The mappings.</value>
    public List<FieldMapping> Mappings { get; set; }
  }

  /// <summary>
  /// Class for mapping aliases to columns
  /// Field Maps are located in the resource dir
  /// </summary>
  public class FieldMapper
  {
    public static bool IsCached { get; set; }

    public static List<FieldMappingEntry> MappingObjects { get; set; }

    /// <summary>
    /// Gets the mapping entry.
    /// </summary>
    /// <param name="objectType">Name of the object.</param>
    /// <returns></returns>
    internal static FieldMappingEntry GetMappingEntry(string objectType)
    {
      FileStream fileStream = (FileStream) null;
      // Reloads when the flag is unset or the cache is empty, so a cache with no embedded maps is
      // rebuilt on every call. There is no locking around this static state.
      if (!FieldMapper.IsCached || System.Linq.Enumerable.Count<FieldMappingEntry>((IEnumerable<FieldMappingEntry>) FieldMapper.MappingObjects) == 0)
      {
        FieldMapper.CacheMappings();
        FieldMapper.IsCached = true;
      }
      // A null or "open" object type gets an empty entry rather than a lookup, so callers never
      // see null for these.
      if (objectType == null || objectType.Equals("open"))
        return new FieldMappingEntry()
        {
          ObjectName = objectType,
          Mappings = new List<FieldMapping>()
        };
      try
      {
        FieldMappingEntry fieldMappingEntry1 = System.Linq.Enumerable.FirstOrDefault<FieldMappingEntry>((IEnumerable<FieldMappingEntry>) FieldMapper.MappingObjects.Where<FieldMappingEntry>((Func<FieldMappingEntry, bool>) (mp => mp.ObjectName == objectType)));
        // An object type containing a backslash that matches no embedded map is treated as a file
        // path and read on each call. File entries are not cached.
        if (fieldMappingEntry1 == null && objectType.IndexOf('\\') != -1)
        {
          fileStream = System.IO.File.OpenRead(objectType);
          List<FieldMapping> mappingsFromStream = FieldMapper.GetMappingsFromStream((Stream) fileStream);
          fileStream.Close();
          fileStream.Dispose();
          FieldMappingEntry fieldMappingEntry2 = new FieldMappingEntry()
          {
            Mappings = mappingsFromStream,
            ObjectName = objectType
          };
          return fieldMappingEntry2;
        }
        else
          return fieldMappingEntry1;
      }
      catch (Exception)
      {
        if (fileStream != null)
        {
          fileStream.Close();
          fileStream.Dispose();
        }
        return (FieldMappingEntry) null;
      }
    }

    /// <summary>
    /// Gets the mapping for the specified alias (ignore case)
    /// </summary>
    /// <param name="objectType">Name of the object.</param>
    /// <param name="alias">The alias.</param>
    /// <returns></returns>
    public static FieldMapping GetMatch(string objectType, string alias)
    {
      FieldMappingEntry mappingEntry = FieldMapper.GetMappingEntry(objectType);
      if (mappingEntry != null)
        return mappingEntry.Mappings.Where<FieldMapping>((Func<FieldMapping, bool>) (fp =>
        {
          // The alias list is compared case-insensitively, but the column-name fallback is
          // case-sensitive. Mappings without aliases throw here because AliasMatches is null.
          if (!fp.AliasMatches.Exists((Predicate<string>) (s => s.Equals(alias, StringComparison.OrdinalIgnoreCase))))
            return fp.ColumnName.Equals(alias);
          else
            return true;
        })).FirstOrDefault<FieldMapping>();
      else
        return (FieldMapping) null;
    }

    /// <summary>
    /// Gets the matches.
    /// </summary>
    /// <param name="objectType">Name of the object.</param>
    /// <param name="parent">The parent.</param>
    /// <param name="alias">The alias.</param>
    /// <returns></returns>
    public static FieldMapping GetMatch(string objectType, string parent, string alias)
    {
      FieldMappingEntry mappingEntry = FieldMapper.GetMappingEntry(objectType);
      if (mappingEntry != null)
        return mappingEntry.Mappings.Where<FieldMapping>((Func<FieldMapping, bool>) (fp =>
        {
          // A mapping with no Parent is treated as parent "*", so it matches only when the caller
          // passes "*".
          if ((fp.Parent ?? "*").Equals(parent, StringComparison.OrdinalIgnoreCase))
            return fp.AliasMatches.Exists((Predicate<string>) (s => s.Equals(alias, StringComparison.OrdinalIgnoreCase))) || fp.ColumnName.Equals(alias);
          else
            return false;
        })).FirstOrDefault<FieldMapping>();
      else
        return (FieldMapping) null;
    }

    /// <summary>
    /// Gets the matches by parent.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    /// <param name="parent">The parent.</param>
    /// <returns></returns>
    public static IEnumerable<FieldMapping> GetMatchesByParent(string objectType, string parent)
    {
      FieldMappingEntry mappingEntry = FieldMapper.GetMappingEntry(objectType);
      // "*" returns every mapping. Other values skip mappings whose Parent is null, and a null
      // entry from GetMappingEntry throws as well.
      if (parent == "*")
        return (IEnumerable<FieldMapping>) mappingEntry.Mappings;
      else
        return mappingEntry.Mappings.Where<FieldMapping>((Func<FieldMapping, bool>) (fp => string.Equals(fp.Parent, parent, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Gets the matches.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    /// <param name="aliases">The aliases.</param>
    /// <returns></returns>
    public static IEnumerable<FieldMapping> GetMatches(string objectType, string[] aliases)
    {
      // Aliases here are compared case-sensitively, unlike GetMatch. Distinct removes repeated
      // references only, since FieldMapping does not override equality.
      return FieldMapper.GetMappingEntry(objectType).Mappings.Where<FieldMapping>((Func<FieldMapping, bool>) (fp =>
      {
        if (!fp.AliasMatches.Exists((Predicate<string>) (s => ((IEnumerable<string>) aliases).Contains<string>(s))))
          return ((IEnumerable<string>) aliases).Contains<string>(fp.ColumnName);
        else
          return true;
      })).Distinct<FieldMapping>();
    }

    /// <summary>
    /// Constructs the mapping entry.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    /// <param name="aliasValPairs">The alias val pairs.</param>
    /// <returns></returns>
    public IEnumerable<FieldMapping> ConstructMappingEntries(string objectType, Dictionary<string, object> aliasValPairs)
    {
      // The sequence is lazy, so entries are built again on each enumeration and yield new
      // instances each time.
      return System.Linq.Enumerable.Select(aliasValPairs, a => ConstructMappingEntry(objectType, a.Key, a.Value));
    }

    /// <summary>
    /// Constructs the mapping entry.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    /// <param name="aliases">The aliases.</param>
    /// <returns></returns>
    public IEnumerable<FieldMapping> ConstructMappingEntries(string objectType, params string[] aliases)
    {
      return aliases.Select<string, FieldMapping>((Func<string, FieldMapping>) (a => this.ConstructMappingEntry(objectType, a, (object) null)));
    }

    /// <summary>
    /// Builds an ad-hoc mapping in which alias and column are the same key. The DbType is inferred
    /// from the sample value, and a null value is passed for alias-only calls.
    /// </summary>
    public FieldMapping ConstructMappingEntry(string objectType, string key, object value)
    {
      return new FieldMapping()
      {
        Alias = key,
        ColumnName = key,
        TableName = objectType,
        DbType = Obvetro.ObjConversionService.DiscreteFunctions.AssumeDbTypeFromVal(value)
      };
    }

    /// <summary>
    /// Gets the matches (non distinct)
    /// </summary>
    /// <param name="objectType">Name of the object.</param>
    /// <param name="aliases">The aliases.</param>
    /// <returns></returns>
    public static IEnumerable<FieldMapping> GetNonDistinctMatches(string objectType, string[] aliases)
    {
      FieldMappingEntry entry = FieldMapper.GetMappingEntry(objectType);
      // Returns one mapping per requested alias in request order, repeats included. First throws
      // if any alias has no mapping.
      return aliases.Select<string, FieldMapping>((Func<string, FieldMapping>) (a => entry.Mappings.First<FieldMapping>((Func<FieldMapping, bool>) (m => { if (!m.AliasMatches.Exists((Predicate<string>) (am => am.Equals(a, StringComparison.OrdinalIgnoreCase))))
          return m.ColumnName.Equals(a, StringComparison.OrdinalIgnoreCase);
        else
          return true; }))));
    }

    public static void CacheMappings()
    {
      // Replaces the list before it is filled, so a concurrent reader can see a partial cache.
      FieldMapper.MappingObjects = new List<FieldMappingEntry>();
      Assembly executingAssembly = Assembly.GetExecutingAssembly();
      ((System.Collections.Generic.IEnumerable<string>) ((System.Collections.Generic.IEnumerable<string>) executingAssembly.GetManifestResourceNames()).Where<string>((Func<string, bool>) (fileName => fileName.Contains("FieldMappings.")))).ToList<string>().ForEach((Action<string>) (fileName =>
      {
        List<FieldMapping> mappingsFromStream = FieldMapper.GetMappingsFromStream(executingAssembly.GetManifestResourceStream(fileName));
        // The object name is the second-to-last dot segment of the resource name, e.g.
        // "X.FieldMappings.Invoice.xml" gives "Invoice".
        string[] strArray = fileName.Split('.');
        string str = strArray[strArray.Length - 2];
        FieldMappingEntry fieldMappingEntry = new FieldMappingEntry()
        {
          Mappings = mappingsFromStream,
          ObjectName = str
        };
        FieldMapper.MappingObjects.Add(fieldMappingEntry);
      }));
    }

    /// <summary>
    /// Gets the mappings from stream.
    /// </summary>
    /// <param name="s">The s.</param>
    /// <returns></returns>
    private static List<FieldMapping> GetMappingsFromStream(Stream s)
    {
      var fieldmaps = BaseService.Deserialize((object) s, typeof (FieldMappingList), (Type) null);
      var list = fieldmaps as List<FieldMapping>;
      // Throws on an empty map. The first entry seeds the carried-forward table.
      string lastTbl = list[0].TableName;
      string lastTblAlias = list[0].TableAlias;
      // Entries without a table inherit the table and alias of the closest earlier entry that
      // named one, so in the file a table name applies to the entries that follow it.
      list.ForEach((m =>
      {
        if (m.TableName == null)
        {
          m.TableName = lastTbl;
          m.TableAlias = lastTblAlias;
        }
        else
        {
          lastTbl = m.TableName;
          lastTblAlias = m.TableAlias;
        }
      }));
      return list;
    }
  }
}
