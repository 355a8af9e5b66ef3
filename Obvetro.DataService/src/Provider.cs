using System;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Text;
using System.IO;

namespace Obvetro.DataService
{
  public class Provider
  {
    /// <summary>
    /// MySql has no member here, so an enum-built Provider cannot select it; use the string
    /// constructor or Name instead. Oracle is 3, so cast integers with care.
    /// </summary>
    public enum enuProviders
    {
      SQLServer = 0,
      OleDb = 1,
      Oracle = 3
    }

    /// <summary>
    /// Interface to provider that implements the creation of sql objects from .Net assembly.
    /// </summary>
    internal IProviderFactory m_oIProviderFactory;

    /// <summary>
    /// Interface to data transaction object.
    /// </summary>
    protected IDbTransaction m_oITransaction;

    /// <summary>
    /// Interface to data connection object.
    /// </summary>
    protected IDbConnection m_oIConnection;

    /// <summary>
    /// Interface to data command object.
    /// </summary>
    protected IDbCommand m_oICommand;

    /// <summary>
    /// Interface to data parameter object
    /// </summary>
    protected IDbDataParameter m_oIDataParameter;

    /// <summary>
    /// Interface to data reader object.
    /// </summary>
    protected IDataReader m_oIDataReader;

    /// <summary>
    /// Interface to the data command object.
    /// </summary>
    protected IDbDataAdapter m_OIDataAdapter;

    /// <summary>
    /// Limits the number of result set. A value of 0 means no limit.
    /// </summary>
    protected int m_iMaxResult;

    /// <summary>
    /// Tells the starting record number for the result set
    /// </summary>
    protected int m_iFirstResult;

    /// <summary>
    /// The connection string that the provider/registra application will use.
    /// </summary>
    protected string m_sConnectionString = string.Empty;

    /// <summary>
    /// The provider name. This could be: Oracle, SQLServer, OleDb or MySql.
    /// </summary>
    protected string m_sProviderName = string.Empty;

    /// <summary>
    /// Audit column and GUID lists are per instance and live across commands until cleared.
    /// </summary>
    protected ArrayList m_AryAuditColumnParam;


    /// <summary>
    /// Names of GUID parameters added for Oracle or MySql. AdaptSqlStatement receives them to
    /// rewrite those placeholders, so they must stay in step with the command's parameters.
    /// </summary>
    protected ArrayList m_GuidParamNames;

    /// <summary>
    /// m_bAuditInProgress stops the audit insert from raising CommandCreated again.
    /// </summary>
    protected bool m_bAudit;
    protected bool m_bAuditInProgress;
    protected bool m_bDisposeParams = true;

    public event CommandCreatedHandler CommandCreated;

    public void Dispose()
    {

    }


    /// <summary>
    /// Finalizer closes the connection in case the caller never did. Errors are swallowed because
    /// throwing from a finalizer would end the process.
    /// </summary>
    ~Provider()
    {

      try
      {
        if (m_oIConnection != null)
        {
          m_oIConnection.Close();
          m_oIConnection.Dispose();
          m_oIConnection = null;
        }
      }
      catch
      {

      }
    }


    /// <summary>
    /// Initialization code for the provider class. This method is called by the class constructor.
    /// </summary>
    public Provider()
    {
      // Without a provider name, Initialize leaves the factory null, and any later call that needs
      // it fails until Name is set.
      Initialize();
    }

    /// <summary>
    /// Provider Constructor that uses the connection strings passed in.
    /// </summary>
    /// <param name="sConnectionString">Connection string to connect to the application's database</param>
    public Provider(string sConnectionString)
    {
      this.ConnectionString = sConnectionString;
      Initialize();
    }


    /// <summary>
    /// Provider Constructor that uses the connection and provider passed in.
    /// </summary>
    /// <param name="sConnectionString">Connection to connect to the application's database</param>
    /// <param name="iaProviders">Provider type used to connect to the application's database</param>
    public Provider(string sConnectionString, enuProviders iaProviders)
    {
      this.ConnectionString = sConnectionString;
      switch (iaProviders)
      {
        case enuProviders.SQLServer:
          this.m_sProviderName = Globals.ValidProviders.SQLServer;
          break;
        case enuProviders.OleDb:
          this.m_sProviderName = Globals.ValidProviders.OleDb;
          break;

        case enuProviders.Oracle:
          this.m_sProviderName = Globals.ValidProviders.Oracle;
          break;

      }
      // For an enum value with no case, the name stays empty and no factory is created.
      Initialize();
    }

    /// <summary>
    /// Provider Constructor that uses the connection and provider passed in.
    /// </summary>
    /// <param name="sConnectionString">Connection to connect to the application's database</param>
    /// <param name="sProvider">Provider name</param>
    public Provider(string sConnectionString, string sProvider)
    {
      this.ConnectionString = sConnectionString;
      m_sProviderName = sProvider;
      Initialize();
    }

    /// <summary>
    /// Initializes a Provider class instance.
    /// </summary>
    /// <returns>True or False depending on whether the assembly was created correctly or not.</returns>
    private bool Initialize()
    {
      try
      {
        // Returns false only for a null name. An unrecognised name still returns true but leaves
        // the factory as it was (null on a new instance). Names match case-insensitively.
        if (this.m_sProviderName != null)
        {
          if (this.m_sProviderName.Equals(Globals.ValidProviders.SQLServer, StringComparison.OrdinalIgnoreCase))
          {
            this.m_oIProviderFactory = new Obvetro.DataService.Providers.SQLServer();
          }
          else if (this.m_sProviderName.Equals(Globals.ValidProviders.Oracle, StringComparison.OrdinalIgnoreCase))
          {
            this.m_oIProviderFactory = new Obvetro.DataService.Providers.Oracle();
          }
          else if (this.m_sProviderName.Equals(Globals.ValidProviders.OleDb, StringComparison.OrdinalIgnoreCase))
          {
            this.m_oIProviderFactory = new Obvetro.DataService.Providers.OleDb();
          }
          else if (this.m_sProviderName.Equals(Globals.ValidProviders.MySql, StringComparison.OrdinalIgnoreCase))
          {
            this.m_oIProviderFactory = new Obvetro.DataService.Providers.MySql();
          }

          return true;
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }

      return false;
    }


    /// <summary>
    /// Writable connection string property used by the data controller to connect to applications
    /// database.
    /// </summary>
    public string ConnectionString
    {
      get
      {
        return this.m_sConnectionString;
      }
      set
      {
        this.m_sConnectionString = value;
      }
    }


    /// <summary>
    /// Writable provider property of the application
    /// </summary>
    public string Name
    {
      get
      {
        return this.m_sProviderName;
      }

      set
      {
        this.m_sProviderName = value;
        // Setting Name replaces the factory, so set it before creating commands; objects already
        // built keep the old provider's types.
        Initialize();
      }

    }


    /// <summary>
    /// Read only Property for accessing the the internal command.
    /// </summary>
    public IDbCommand DbCommand
    {
      get
      {
        return this.m_oICommand;
      }
    }


    /// <summary>
    /// Read only Property for accessing the the internal data reader.
    /// </summary>
    public IDataReader DataReader
    {
      get
      {
        return this.m_oIDataReader;
      }
    }


    /// <summary>
    /// Read only Property for accessing the the internal data adapter.
    /// </summary>
    public IDbDataAdapter DataAdapter
    {
      get
      {
        return this.m_OIDataAdapter;
      }
    }


    /// <summary>
    /// The property is used to mark the controller to audit any changes (IUD) to the 
    /// database while the controller attribute is true. This property is typically used when 
    /// a controller class is changing the transaction log while the controller calls 
    /// Provider object to update a table with transaction records.
    /// </summary>
    public bool AuditActions
    {
      get
      {
        return this.m_bAudit;
      }
      set
      {
        this.m_bAudit = value;
      }
    }

    /// <summary>
    /// This propterty indicates that an audit is currently in progress
    /// </summary>
    public bool AuditInProgress
    {
      get
      {
        return this.m_bAuditInProgress;
      }
      set
      {
        this.m_bAuditInProgress = value;
      }
    }

    /// <summary>
    /// Maximum number of results to return in an operation.
    /// </summary>
    public int MaxResult
    {
      get
      {
        return this.m_iMaxResult;
      }
      // Negative values clamp to 0, which means no limit.
      set
      {
        if (value >= 0)
        {
          this.m_iMaxResult = value;
        }
        else
        {
          this.m_iMaxResult = 0;
        }
      }
    }


    /// <summary>
    /// The first record number in the results to return. The default is #1.
    /// </summary>
    public int FirstResult
    {
      get
      {
        return this.m_iFirstResult;
      }
      // Negative values clamp to 0. AdaptSqlStatement pages only when this is above 0.
      set
      {
        if (value >= 0)
        {
          this.m_iFirstResult = value;
        }
        else
        {
          this.m_iFirstResult = 0;
        }
      }
    }

    /// <summary>
    /// Returns a collection that represents the variables parameters for the query.
    /// </summary>
    public IDataParameterCollection Parameters
    {
      // Throws if no command exists yet; AddParameter or CreateCommand creates one.
      get { return this.m_oICommand.Parameters; }
    }

    /// <summary>
    /// When false, CloseConnection keeps the parameters and GUID names, so the next call on the
    /// same command reuses them.
    /// </summary>
    public bool DisposeParameters
    {
      get { return this.m_bDisposeParams; }
      set { this.m_bDisposeParams = value; }
    }

    /// <summary>
    /// Connect to the database
    /// </summary>
    public void Connect()
    {
      // A failure to create the connection is swallowed here, so the State check below then fails
      // on a null connection instead.
      if (this.m_oIConnection == null)
      {
        try
        {
          this.m_oIConnection = this.m_oIProviderFactory.CreateConnection(this.m_sConnectionString);
        }
        catch (Exception ex)
        {
          string sz_test = ex.Message;
        }
      }

      if (this.m_oIConnection.State != System.Data.ConnectionState.Open)
      {
        this.m_oIConnection.Open();
      }
 
      // The command is only attached if it has no connection, so a command built before Connect
      // picks up this connection.
      if (this.m_oICommand != null && m_oICommand.Connection == null)
      {
        if (this.m_oICommand.Connection == null)
          this.m_oICommand.Connection = this.m_oIConnection;
      }
    }


    /// <summary>
    /// Close the database connection
    /// </summary>
    public void CloseConnection()
    {
      if (this.m_oIConnection != null)
      {
        if (this.m_oIConnection.State == System.Data.ConnectionState.Open)
        {
          // Dispose the parameters collection
          if (m_bDisposeParams == true)
          {
            //Clear Guidparamnames because the next query will not 
            //construct the guidparamnames if there are parameters in the command collection.
            this.m_GuidParamNames = null;
            this.m_oIProviderFactory.DisposeParameters(this.m_oICommand);
          }

          try
          {
            this.m_oIConnection.Close();
          }
          catch (Exception ex)
          {
            try
            {
              // The log goes to the base directory lower-cased with "\bin" stripped, e.g.
              // "c:\app\bin\" becomes "c:\app\". Any failure while logging is ignored so close
              // errors never propagate.
              using( StreamWriter writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.ToLower().Replace(@"\bin",""), "_connection_exceptions.log"), true)){
                writer.WriteLine(DateTime.Now.ToString());
                writer.WriteLine(ex.Message);
                writer.WriteLine(ex.Source);
                writer.WriteLine(ex.StackTrace);
                Exception iex = ex.InnerException;
                while (iex != null)
                {
                  writer.WriteLine("---inner--");
                  writer.WriteLine(iex.Message);
                  writer.WriteLine(iex.Source);
                  writer.WriteLine(iex.StackTrace);
                  iex = iex.InnerException;
                }
                writer.WriteLine();
                writer.Close();
              }
            }
            catch {} //ignore exception when not able to write log file
          }
        }
      }
    }


    /// <summary>
    /// Begin a transaction
    /// </summary>
    public void BeginTran()
    {
      // Requires Connect first. Commands created afterwards are enlisted through CreateCommand; a
      // command that already exists is not.
      this.m_oITransaction = this.m_oIConnection.BeginTransaction();
    }

    /// <summary>
    /// Commit the transaction
    /// </summary>
    public void CommitTran()
    {
      if (this.m_oITransaction != null)
      {
        this.m_oITransaction.Commit();
        this.m_oITransaction = null;
        if (this.m_oICommand != null)
        {
          this.m_oICommand.Transaction = null;
        }
      }
    }

    /// <summary>
    /// Roll back the transaction
    /// </summary>
    public void RollBackTrans()
    {
      if (this.m_oITransaction != null)
      {
        this.m_oITransaction.Rollback();
        this.m_oITransaction = null;
        if (this.m_oICommand != null)
        {
          this.m_oICommand.Transaction = null;
        }
      }
    }


    /// <summary>
    /// Get an instance of the provider data adapter
    /// </summary>
    /// <returns></returns>
    public DbDataAdapter GetDBDataAdapter(string sql)
    {
      // Adapter built from text and connection string, so it opens its own connection and ignores
      // this instance's connection, transaction and parameters.
      return (DbDataAdapter) this.m_oIProviderFactory.CreateDataAdapter(sql, this.m_sConnectionString);
    }


    /// <summary>
    /// Create a DataAdapter from a sql string.
    /// </summary>
    /// <param name="sql"></param>
    internal void CreateDataAdapter(string sql)
    {
      this.m_OIDataAdapter = this.m_oIProviderFactory.CreateDataAdapter(sql, this.m_sConnectionString);
    }


    /// <summary>
    /// Create a DataAdapter from an IDbCommand object.
    /// </summary>
    /// <param name="cmd"></param>
    internal void CreateDataAdapter(IDbCommand cmd)
    {
      this.m_OIDataAdapter = this.m_oIProviderFactory.CreateDataAdapter(cmd);
    }


    /// <summary>
    /// Create a DataAdapter object.
    /// </summary>
    internal void CreateDataAdapter()
    {
      this.m_OIDataAdapter = this.m_oIProviderFactory.CreateDataAdapter();
    }


    /// <summary>
    /// Disposes the data adapter.
    /// </summary>
    private void DisponseDataAdapter()
    {

    }


    /// <summary>
    /// Creates a command from a query string. 
    /// This method is only called by methods which need to dispose 
    /// of the data adapter and command after each call.
    /// </summary>
    /// <param name="cmdText"></param>
    public void CreateCommand()
    {
      CreateCommand(string.Empty);
    }

    public void CreateCommand(string cmdText)
    {
      if (m_oITransaction == null)
      {
        // Paging and GUID rewriting are applied once, here. The audit event below gets the
        // unadapted text and fires for every command kind, unlike FormatSqlText.
        m_oICommand = m_oIProviderFactory.CreateCommand(m_oIProviderFactory.AdaptSqlStatement(cmdText, m_iFirstResult, m_iMaxResult, m_GuidParamNames), m_oIConnection);
      }
      else
      {
        m_oICommand = m_oIProviderFactory.CreateCommand(m_oIProviderFactory.AdaptSqlStatement(cmdText, m_iFirstResult, m_iMaxResult, m_GuidParamNames), m_oIConnection, m_oITransaction);
      }

      if (AuditActions && !AuditInProgress)
      {
        if (this.CommandCreated != null)
        {
          this.CommandCreated(this, cmdText);
        }
      }
    }

    public string FormatSqlText(string cmdText)
    {
      // Used when an existing command is reused: only the text changes, parameters stay.
      string sFormatedText = this.m_oIProviderFactory.AdaptSqlStatement(cmdText, m_iFirstResult, m_iMaxResult, m_GuidParamNames);

      if (AuditActions && !AuditInProgress)
      {
        string sz_cmdTextLower = cmdText.Trim().ToLower();

        // Audits only statements starting with update, insert or delete. Tables whose names
        // contain the listed fragments are skipped so log writes do not audit themselves.
        if (sz_cmdTextLower.StartsWith("update") || sz_cmdTextLower.StartsWith("insert") || sz_cmdTextLower.StartsWith("delete"))
        {
          if(!sz_cmdTextLower.Contains("_history") && !sz_cmdTextLower.Contains("_activity") && !sz_cmdTextLower.Contains("_logger") && !sz_cmdTextLower.Contains("concurrent_logins") && !sz_cmdTextLower.Contains("update sequences"))
          {
            if (this.CommandCreated != null)
            {
              // The event receives SQL with parameter values inlined, for logging only; it is
              // never executed.
              this.CommandCreated(this, printSQL(sFormatedText));
            }
          }
        }
      }

      return sFormatedText;
    }

    /// <summary>
    /// Replaces each placeholder with its value: "@" names for SQL Server, ":" names otherwise.
    /// Only the first occurrence is replaced per match. A parameter that cannot be resolved is left
    /// as is.
    /// </summary>
    private string printSQL(string sql)
    {
      string szNewSql = sql;

      if (this.m_oICommand.Parameters.Count > 0)
      {
        Regex pattern = new Regex((this.Name == Globals.ValidProviders.SQLServer || this.Name == "SqlServer") ? "@" + @"[\w|\d]+\b" : ":" + @"[\w|\d]+\b");
        foreach (Match param in pattern.Matches(szNewSql))
        {
          string sz_value = string.Empty;
          try
          {
            sz_value = ((System.Data.IDataParameter)(this.m_oICommand.Parameters[param.Value])).Value.ToString();
            System.Data.DbType p = ((System.Data.IDataParameter)(this.m_oICommand.Parameters[param.Value])).DbType;

            // String and date values are quoted, and an empty string prints as NULL. E.g. Name
            // "Ann" gives 'Ann', "" gives NULL, and 5 stays 5.
            if (p == System.Data.DbType.String || p == System.Data.DbType.DateTime || p == System.Data.DbType.Date)
            {
              sz_value = "\'" + sz_value + "\'";
              if (sz_value == "\'\'")
              {
                sz_value = "NULL";
              }
            }
            int index = szNewSql.IndexOf(param.Value);
            szNewSql = szNewSql.Substring(0, index) + sz_value + szNewSql.Substring((index + param.Length));
          }
          catch
          {
            continue;
          }
        }
      }

      return szNewSql;
    }

    /// <summary>
    /// Runs the audit statement with the in-progress flag set, so FormatSqlText raises no
    /// CommandCreated for it and auditing does not recurse.
    /// </summary>
    public void Audit(string sql)
    {
      if (this.m_bAudit)
      {
        this.m_bAuditInProgress = true;
        ExecuteNonQuery(sql);
        this.m_bAuditInProgress = false;
      }
    }


    /// <summary>
    /// This method is used to create a command object
    /// </summary>
    /// <param name="cmdText"></param>
    /// <param name="isStoredProcedure"></param>
    internal void CreateCommand(string cmdText, string isStoredProcedure)
    {
      CreateCommand(cmdText);
      // Case-insensitive: "yes" and "YES" both make it a stored procedure. Any other value leaves
      // the default text type.
      if (isStoredProcedure.ToUpper() == "YES")
      {
        m_oICommand.CommandType = CommandType.StoredProcedure;
      }
    }


    /// <summary>
    /// Ends command in EndCommend method
    /// </summary>
    internal void EndCommand()
    {
      // Close and dispose the data reader
      if (this.m_oIDataReader != null)
      {
        if (!this.m_oIDataReader.IsClosed)
        {
          this.m_oIDataReader.Close();
        }
      }

      if (m_oICommand != null)
      {
        m_oICommand.Dispose();
      }
    }


    private void close()
    {
      // Dispose the data reader
      if (this.m_oIDataReader != null)
      {
        if (this.m_oIDataReader.IsClosed == false)
        {
          this.m_oIDataReader.Close();
        }
      }

      if (this.m_oIConnection.State != System.Data.ConnectionState.Closed)
      {
        this.m_oIConnection.Close();
      }
    }


    /// <summary>
    /// Run a query and return the results of the execution of a query. The results are returned as an integer.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public int ExecuteNonQuery(string sql)
    {
      return ExecuteNonQuery(sql, true);
    }

    /// <summary>
    /// Run a query and return the results of the execution of a query. The results are returned as an integer.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public int ExecuteNonQuery(string sql, bool openNewConnection)
    {
      int iRA = 0;
      try
      {
        if (openNewConnection)
        {
          this.Connect();
        }

        // A command left from an earlier call is reused with its parameters. Only the text is
        // replaced, through FormatSqlText.
        if (m_oICommand == null)
        {
          this.CreateCommand(sql);
        }
        else
        {
          m_oICommand.CommandText = FormatSqlText(sql);
        }

        iRA = this.m_oICommand.ExecuteNonQuery();

        // When openNewConnection is false the caller owns the connection, for example inside a
        // transaction, and must close it.
        if (openNewConnection)
        {
          this.CloseConnection();
        }
      }
      catch (Exception ex)
      {
        //Close connection when error occurred.
        if (openNewConnection)
        {
          this.CloseConnection();
        }
        throw ex;
      }

      return iRA;
    }


    /// <summary>
    /// Executes a query string and returns a reader. It is caller's responsiblity
    /// to invoke Close() after the data are consumed.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns>Reader that can be used to read query results.</returns>
    /// <remarks>
    /// This method is depreciated since it lets caller forget to call Close() methods
    /// after it's read all data thus holding data connections after execution.
    /// </remarks>
    public IDataReader ExecuteQuery(string sql)
    {
      //Close connection when error occurred.
      try
      {
        this.Connect();

        if (m_oICommand == null)
        {
          this.CreateCommand(sql);
        }
        else
        {
          m_oICommand.CommandText = FormatSqlText(sql);
        }

      }
      catch
      {
        this.CloseConnection();
      }

      // Runs even if setup failed and the connection was closed, so the error surfaces here. The
      // reader keeps the connection open until the caller closes it.
      return this.m_oICommand.ExecuteReader();
    }


    /// <summary>
    /// Run a query and return the first element selected in the query as a string.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public string GetSingleItem(string sql)
    {
      string sItem = string.Empty;
      this.Connect();
      if (m_oICommand == null)
      {
        CreateCommand(sql);
      }
      else
      {
        m_oICommand.CommandText = FormatSqlText(sql);
      }

      // A null or DBNull result becomes an empty string.
      sItem = Convert.ToString(m_oICommand.ExecuteScalar());
      this.CloseConnection();

      return sItem;
    }


    public object GetScalar(string sql)
    {
      object oItem = DBNull.Value;
      this.Connect();
      if (m_oICommand == null)
      {
        this.CreateCommand(sql);
      }
      else
      {
        m_oICommand.CommandText = FormatSqlText(sql);
      }

      oItem = this.m_oICommand.ExecuteScalar();

      this.CloseConnection();

      return oItem;
    }

    public bool RowsExist(string sql)
    {
      // Fills the whole result just to test for rows, so give the query its own limit for large
      // tables.
      DataTable tbl = DataTable(sql);
      bool exists = false;
      if(tbl.Rows.Count > 0)
        exists = true;

      tbl.Dispose();

      return exists;
    }


    /// <summary>
    /// Create a dataset object from a sql string.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public DataSet DataSet(string sql)
    {
      return DataSet(sql, true);
    }

    /// <summary>
    /// Create a dataset object from a sql string.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public DataSet DataSet(string sql, bool openNewConnection)
    {
      DataSet ds = new DataSet();
      if (openNewConnection)
      {
        this.Connect();
      }
      try
      {
        if (m_oICommand == null)
        {
          this.CreateCommand(sql);
        }
        else
        {
          m_oICommand.CommandText = FormatSqlText(sql);
        }

        // A new adapter is created per call. The connection stays open when openNewConnection is
        // false, because Fill leaves an open connection open.
        this.CreateDataAdapter();
        m_OIDataAdapter.SelectCommand = m_oICommand;
        m_OIDataAdapter.Fill(ds);
      }
      catch (Exception ex)
      {
        if (openNewConnection)
        {
          this.CloseConnection();
        }
        throw ex;
      }
      if (openNewConnection)
      {
        this.CloseConnection();
      }
      return ds;
    }

    /// <summary>
    /// Create a dataset object.
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public DataSet DataSet()
    {
      DataSet ds = new DataSet();
      this.Connect();
      this.CreateDataAdapter();
      this.m_OIDataAdapter.SelectCommand = this.m_oICommand;
      this.m_OIDataAdapter.Fill(ds);
      this.CloseConnection();
      return ds;
    }


    /// <summary>
    /// Create a DataSet a sql string and a DataSet object.
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="tableName"></param>
    /// <param name="sql"></param>
    /// <returns></returns>
    public DataSet TypedDataSet(DataSet ds, string tableName, string sql)
    {
      this.Connect();
      this.CreateDataAdapter(sql);
      ((DbDataAdapter) m_OIDataAdapter).Fill(ds, tableName);
      this.CloseConnection();
      return ds;
    }


    /// <summary>
    /// Create a DataSet a DataTable object.
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public DataSet TypedDataSet(DataSet ds, string tableName)
    {
      this.Connect();
      this.CreateDataAdapter();
      // With no command text yet, the whole table is read, e.g. "select * from orders".
      if (m_oICommand.CommandText == string.Empty)
      {
        m_oICommand.CommandText = "select * from " + tableName;
      }
      m_OIDataAdapter.SelectCommand = m_oICommand;
      ((DbDataAdapter) m_OIDataAdapter).Fill(ds, tableName);
      this.CloseConnection();
      return ds;
    }


    /// <summary>
    /// Retrieve a count for the number of rows in a table.
    /// </summary>
    /// <param name="tablename"></param>
    /// <returns></returns>
    public long GetCount(string tablename)
    {
      return GetCount(tablename, false);
    }


    public long GetCount(string tablename, bool includeDeleted)
    {
      string sql = "select count(*) from " + tablename;
      if (!includeDeleted)
      {
        // Rows with a deleted_date are treated as deleted and left out of the count unless
        // includeDeleted is true.
        sql += " where deleted_date is null";
      }
      // Parses the scalar text; an empty result throws.
      return long.Parse(GetSingleItem(sql));
    }


    /// <summary>
    /// Update the database with the modified data in the DataSet using only the modified rows in the DataTable
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="table"></param>
    public void UpdateDataSet(DataSet ds, DataTable table)
    {
      //Connect
      this.Connect();
      //Open a new data adapter
      CreateDataAdapter();

      //Build the update command
      StringBuilder sb = new StringBuilder("update " + table.TableName + " set ");
      // Builds the SET list from non-key columns only. E.g. columns id (key), name and age give
      // "update t set name = @name,age = @age where id = @id".
      bool bFirstSet = true;
      for (int nt = 0; nt < table.Columns.Count; nt++)
      {
        if (Array.IndexOf(table.PrimaryKey, table.Columns[nt]) < 0)
        {
          if (!bFirstSet)
          {
            sb.Append(",");
          }
          sb.Append(table.Columns[nt].ColumnName + " = @" + table.Columns[nt].ColumnName);
          bFirstSet = false;
        }
      }
      sb.Append(" where ");
      for (int np = 0; np < table.PrimaryKey.Length; np++)
      {
        sb.Append(table.PrimaryKey[np].ColumnName + " = @" + table.PrimaryKey[np].ColumnName);
        if (np < table.PrimaryKey.Length - 1)
        {
          sb.Append(" and ");
        }
      }
      CreateCommand(sb.ToString());
      // Every column, keys included, gets an "@name" parameter bound to its source column, so key
      // values fill the WHERE clause.
      for (int nt = 0; nt < table.Columns.Count; nt++)
      {
        IDbDataParameter oP = m_oICommand.CreateParameter();
        oP.ParameterName = "@" + table.Columns[nt].ColumnName;
        oP.SourceColumn = table.Columns[nt].ColumnName;
        m_oICommand.Parameters.Add(oP);
      }

      m_OIDataAdapter.UpdateCommand = m_oICommand;
      //ADO.NET will update only the modified rows ( Not the old way of updating all rows.)
      DataSet dsChanges = ds.GetChanges(DataRowState.Modified);
      if (dsChanges != null)
      {
        ((DbDataAdapter) m_OIDataAdapter).Update(dsChanges, table.TableName);
      }
            this.CloseConnection();
    }


    /// <summary>
    /// Runs a query and returns a data table that contains the result set.
    /// </summary>
    /// <param name="dbCommand"></param>
    /// <returns></returns>
    public DataTable DataTable(string sql)
    {
      return DataTable(sql, true);
    }

    public DataTable DataTable(string sql, bool openNewConnection)
    {
      // The table returned belongs to a new DataSet; null when the query returns no result set.
      DataTableCollection tables = DataSet(sql, openNewConnection).Tables;

      if (tables != null && tables.Count > 0)
      {
        return tables[0];
      }

      return null;
    }


    /// <summary>
    /// Runs a query and returns a data table that contains the result set.
    /// </summary>
    /// <param name="dbCommand"></param>
    /// <returns></returns>
    public DataTable DataTable()
    {
      DataSet ds = DataSet();
      return ds.Tables[0];
    }

    /// <summary>
    /// Returns the command string used to query the database
    /// </summary>
    public string SqlCommandString
    {
      get
      {
        if (this.m_oICommand != null)
        {
          return this.m_oICommand.CommandText;
        }

        return string.Empty;
      }
    }

    /// <summary>
    /// Adds a parameter to the parameter collection.
    /// </summary>
    /// <param name="columnName"></param>
    /// <param name="dataType"></param>
    /// <param name="objValue"></param>
    public void AddParameter(string columnName, DbType dataType, object objValue)
    {
      #region handle null, empty and mindate
      // null, "" and DateTime.MinValue are all stored as DBNull, so an empty string can never be
      // sent.
      if (objValue == null)
      {
        objValue = DBNull.Value;
      }
      else if (objValue.Equals(String.Empty) || objValue.Equals(DateTime.MinValue))
      {
        objValue = DBNull.Value;
      }
      #endregion

      if (this.m_oICommand == null)
      {
        // Creates an empty command so parameters can be added before the SQL text is set.
        this.CreateCommand();
      }
      this.m_oIDataParameter = this.m_oIProviderFactory.CreateDataParameter(columnName, dataType);

      /* Handle GUIDs *****************************/
      if (dataType == DbType.Guid)
      {
        // Oracle and MySql get GUIDs as 32 uppercase hex digits with no hyphens. E.g.
        // 0f8fad5b-d9cb-469f-a165-70867728950e becomes 0F8FAD5BD9CB469FA16570867728950E. The name
        // is recorded so the statement can be adapted.
        if (this.m_sProviderName.Equals("Oracle", System.StringComparison.OrdinalIgnoreCase) || this.m_sProviderName.Equals("MySql", System.StringComparison.OrdinalIgnoreCase))
        {
          if (this.m_GuidParamNames == null)
          {
            this.m_GuidParamNames = new ArrayList();
          }

          this.m_GuidParamNames.Add(this.m_oIDataParameter.ParameterName);

          if (objValue != DBNull.Value)
          {
            this.m_oIDataParameter.Value = objValue.ToString().Replace("-", "").ToUpperInvariant();
          }
        }
        else if (dataType == DbType.Guid && this.m_oIDataParameter.DbType == DbType.String && objValue != null && objValue is Guid)
        {
          this.m_oIDataParameter.Value = objValue.ToString();
        }
        else
        {
          this.m_oIDataParameter.Value = objValue;
        }
      }
      else
      {
        this.m_oIDataParameter.Value = objValue;
      }
      /******************************************/

      this.m_oICommand.Parameters.Add(this.m_oIDataParameter);
    }


    public void SetParameterValue(int index, object value)
    {
      object parameterValue = value;
      IDataParameter parameter = ((IDataParameter)this.m_oICommand.Parameters[index]);

      if (value == null)
      {
        parameterValue = DBNull.Value;
      }
      else if (value.Equals(String.Empty) || value.Equals(DateTime.MinValue))
      {
        parameterValue = DBNull.Value;
      }
      else if (this.m_GuidParamNames != null && this.m_GuidParamNames.Contains(parameter.ParameterName) && (this.m_sProviderName.Equals("Oracle", System.StringComparison.OrdinalIgnoreCase) || this.m_sProviderName.Equals("MySql", System.StringComparison.OrdinalIgnoreCase)))
      {
        parameterValue = value.ToString().Replace("-", "").ToUpperInvariant();
      }

      parameter.Value = parameterValue;
    }


    public void ClearParameters()
    {
      this.m_oICommand.Parameters.Clear();
    }


    /// <summary>
    /// Adds a parameter to the parameter collection using a source column
    /// </summary>
    /// <param name="columnName"></param>
    /// <param name="dataType"></param>
    /// <param name="objValue"></param>
    public void AddDataSetParameter(string columnName, DbType dataType, int size, string srcColumn)
    {
      this.m_oIDataParameter = this.m_oIProviderFactory.CreateDataParameter(columnName, dataType, size, srcColumn);
      this.m_oICommand.Parameters.Add(this.m_oIDataParameter);
    }

    /// <summary>
    /// Reverses the first three GUID fields: bytes 0-3, 4-5 and 6-7. E.g. 00 01 02 03 04 05 06 07
    /// 08... becomes 03 02 01 00 05 04 07 06 08...; the last eight bytes stay. This maps between
    /// Guid.ToByteArray order and textual byte order.
    /// </summary>
    private byte[] ShuffleBytes(byte[] bytes)
    {
      ArrayList list = new ArrayList(bytes);
      list.Reverse(0, 4);
      list.Reverse(4, 2);
      list.Reverse(6, 2);
      return (byte[]) list.ToArray(typeof(byte));
    }


    /// <summary>
    /// Indicates what provider supports to concatenate two strings together.
    /// </summary>
    /// <returns></returns>
    public string ConcatChr()
    {
      // Exact, case-sensitive compare with the constants; Oracle and MySql (in PIPES_AS_CONCAT
      // mode) get " || ", anything else " + ".
      if (Name == Globals.ValidProviders.SQLServer) {
        return " + ";
      }
      if (Name == Globals.ValidProviders.Oracle || Name == Globals.ValidProviders.MySql) {
        return " || ";
      }

      return " + ";
    }


    /// <summary>
    /// Indicates if a table exists for the provider
    /// </summary>
    /// <param name="sTableName"></param>
    /// <returns></returns>
    public bool TableExists(string sTableName)
    {
      string sSQL = string.Format(this.m_oIProviderFactory.TableExistsQuery, sTableName);
      // The provider query receives the table name as {0} and returns a count, an Int64 on MySql.
      return Convert.ToInt64(this.GetScalar(sSQL)) > 0;
    }


    /// <summary>
    /// Executes the script in the provider
    /// </summary>
    /// <param name="sSqlScript"></param>
    /// <returns></returns>
    public object ExecuteScript(string sSqlScript)
    {
      this.Connect();
      // Opens the connection first, then the factory runs the script on it. The OleDb factory
      // throws here.
      return this.m_oIProviderFactory.ExecuteScript(sSqlScript);
    }

  }
}
