/*
 * Plain data holders that describe a database schema. An AppTable groups its AppColumn entries,
 * Index and ForeignKey records and, optionally, row contents in a DataTable. AppView, AppFunction
 * and AppProcedure each carry a script, a dependency count and a list of dependents. None of the
 * types validate or link their values: a column's table or a key's referenced column is kept as a
 * plain string. Yes/no style attributes such as PrimaryKey, Clustered, Unique and Null are strings
 * too, so callers compare text rather than booleans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService
{
/// <summary>
/// Every field starts as an empty string rather than null, so a read returns null only after a
/// caller assigns one.
/// </summary>
public class Index
{
    private string _primarykey = string.Empty;
    private string _constraint = string.Empty;
    private string _clustered = string.Empty;
    private string _column = string.Empty;
    private string _name = string.Empty;
    private string _table = string.Empty;
    private string _unique = string.Empty;
    private string _originalname = String.Empty;

    public string PrimaryKey
    {
        get { return _primarykey; }
        set { _primarykey = value; }
    }

    public string Constraint
    {
        get { return _constraint; }
        set { _constraint = value; }
    }

    public string Clustered
    {
        get { return _clustered; }
        set { _clustered = value; }
    }

    public string Column
    {
        get { return _column; }
        set { _column = value; }
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string OriginalName
    {
        get { return _originalname; }
        set { _originalname = value; }
    }

    public string Table
    {
        get { return _table; }
        set { _table = value; }
    }

    public string Unique
    {
        get { return _unique; }
        set { _unique = value; }
    }
}
/// <summary>
/// Unlike Index and AppColumn, every field here starts null.
/// </summary>
public class ForeignKey
{
    private string _name;
    private string _table;
    private string _column;
    private string _refcolumn;
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }
    public string Table
    {
        get { return _table; }
        set { _table = value; }
    }
    public string Column
    {
        get { return _column; }
        set { _column = value; }
    }
    public string ReferenceColumn
    {
        get { return _refcolumn; }
        set { _refcolumn = value; }
    }
}
/// <summary>
/// Only Owner has a default; Columns, Data, DependentKeys and Indexes stay null until assigned, so
/// callers must create the lists before adding to them.
/// </summary>
public class AppTable
{
    string _name;
    /// <summary>
    /// Defaults to the SQL Server dbo schema when no owner is set.
    /// </summary>
    string _owner = "dbo";
    List<AppColumn> _columns;

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string Owner
    {
        get { return _owner; }
        set { _owner = value; }
    }

    public List<AppColumn> Columns
    {
        get { return _columns; }
        set { _columns = value; }
    }
    public DataTable Data { get; set; }
    public List<ForeignKey> DependentKeys { get; set; }
    public List<Index> Indexes { get; set; }
}
/// <summary>
/// DependentViews is an untyped ArrayList, so entries need a cast when read; it starts null, while
/// DependencyCnt starts at zero.
/// </summary>
public class AppView
{
    int _viewdependencies = 0;
    ArrayList _dependentviews;

    public string Name { get; set; }
    public string Script { get; set; }
    public int DependencyCnt
    {
        get { return _viewdependencies; }
        set { _viewdependencies = value; }
    }
    public ArrayList DependentViews
    {
        get { return _dependentviews; }
        set { _dependentviews = value; }
    }

}
/// <summary>
/// Same shape as AppView and AppProcedure but with a typed List&lt;string&gt; of dependents; the
/// auto-property DependencyCnt starts at zero and DependentFunctions starts null.
/// </summary>
public class AppFunction
{
    public string Name { get; set; }
    public string Script { get; set; }
    public int DependencyCnt { get; set; }
    public List<string> DependentFunctions { get; set; }
}
public class AppProcedure
{
    public string Name { get; set; }
    public string Script { get; set; }
    public int DependencyCnt { get; set; }
    public List<string> DependentProcs { get; set; }
}
/// <summary>
/// Name, DataType and Length start null while the other text fields start empty; Length is a
/// string, so a size such as 50 is kept as the text "50".
/// </summary>
public class AppColumn
{
    string _name;
    string _null = String.Empty;
    string _datatype;
    string _len;
    string _pkeyname = String.Empty;
    string _fkeyname = String.Empty;
    string _fkeytable = String.Empty;
    string _fkeycol = String.Empty;
    string _tablename = String.Empty;
    string _default = String.Empty;
    string _defaultname = String.Empty;

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string TableName
    {
        get { return _tablename; }
        set { _tablename = value; }
    }

    public string DataType
    {
        get { return _datatype; }
        set { _datatype = value; }
    }

    public string Length
    {
        get { return _len; }
        set { _len = value; }
    }

    public string Null
    {
        get { return _null; }
        set { _null = value; }
    }

    public string Default
    {
        get { return _default; }
        set { _default = value; }
    }

    public string DefaultName
    {
        get { return _defaultname; }
        set { _defaultname = value; }
    }

    public string PrimaryKeyName
    {
        get { return _pkeyname; }
        set { _pkeyname = value; }
    }

    public string ForeignKeyName
    {
        get { return _fkeyname; }
        set { _fkeyname = value; }
    }

    public string ForeignKeyTable
    {
        get { return _fkeytable; }
        set { _fkeytable = value; }
    }

    public string ForeignKeyColumn
    {
        get { return _fkeycol; }
        set { _fkeycol = value; }
    }

}
}
