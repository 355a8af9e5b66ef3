/*
 * Builds SQL Server connections, commands, adapters and parameters for IProviderFactory callers,
 * and rewrites neutral SQL text for this dialect. CreateConnection keeps the connection it returns
 * in m_oConnection, and ExecuteScript later runs its batches on that field. A script therefore
 * needs a connection to have been created, and opened by the caller, before it runs, and a later
 * CreateConnection redirects it. AdaptSqlStatement turns the {{+}} placeholder into + and, when a
 * count is given, appends OFFSET/FETCH paging.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Text.RegularExpressions;

namespace Obvetro.DataService.Providers
{
	/// <summary>
	/// Implements the methods from the IProviderFactory interface to interface with SQL Server provider.
	/// </summary>
	internal class SQLServer: IProviderFactory
	{
		/// <summary>
		/// The last connection created, on which ExecuteScript runs its batches.
		/// </summary>
		private SqlConnection m_oConnection;

		public SQLServer()
		{
		}

		public IDbConnection CreateConnection()
		{
			return m_oConnection = new SqlConnection();
		}

		public IDbConnection CreateConnection(string connectionString)
		{
			return m_oConnection = new SqlConnection(connectionString);
		}

		public IDbCommand CreateCommand()
		{
			return new SqlCommand();
		}

		public IDbCommand CreateCommand(string cmdText)
		{
			return new SqlCommand(cmdText);
		}

		public IDbCommand CreateCommand(string cmdText, IDbConnection connection)
		{
			// The casts throw InvalidCastException when given a connection or transaction from
			// another provider.
			return new SqlCommand(cmdText, (SqlConnection)connection);
		}

		public IDbCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction)
		{
			return new SqlCommand(cmdText, (SqlConnection)connection, (SqlTransaction)transaction);
		}

		public IDbDataAdapter CreateDataAdapter()
		{
			return new SqlDataAdapter();
		}

		public IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
		{
			return new SqlDataAdapter((SqlCommand)selectCommand);
		}

		public IDbDataAdapter CreateDataAdapter(string selectCommandText, string selectConnectionString)
		{
			return new SqlDataAdapter(selectCommandText, selectConnectionString);
		}

		public IDbDataParameter CreateDataParameter()
		{
			IDbDataParameter oDataParam = new SqlParameter();
			// Input is set explicitly here. The overloads taking a name and DbType build on this
			// one, while the name-and-value overload creates its own SqlParameter and lets it
			// infer the type from the value.
			oDataParam.Direction = ParameterDirection.Input;
			return oDataParam;
		}

		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType)
		{
			IDbDataParameter param = CreateDataParameter();
			param.ParameterName = parameterName;
			param.DbType = dataType;
			return param;
		}

		public IDbDataParameter CreateDataParameter(string parameterName, Object value)
		{
			return new SqlParameter(parameterName, value);
		}

		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size)
		{
			IDbDataParameter param = CreateDataParameter(parameterName, dataType);
			param.Size = size;
			return param;
		}

		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size, string sourceColumn)
		{
			IDbDataParameter param = CreateDataParameter(parameterName, dataType, size);
			param.SourceColumn = sourceColumn;
			return param;
		}

		public void DisposeParameters(IDbCommand cmd)
		{
			cmd.Parameters.Clear();
		}

    public string AdaptSqlStatement(string sqlString)
    {
      // A count of 0 means no paging, so only the {{+}} replacement applies.
      return this.AdaptSqlStatement(sqlString, 0, null);
    }

    public string AdaptSqlStatement(string sqlString, int count, ArrayList guidparams)
    {
      return AdaptSqlStatement(sqlString, 0, count, guidparams);
    }

    public string AdaptSqlStatement(string sqlString, int start, int count, ArrayList guidparams)
    {
      // The {{+}} placeholder is SQL Server's string concatenation.
      sqlString = sqlString.Replace("{{+}}", "+");

      // Pages with OFFSET/FETCH, which needs an ORDER BY; a statement without a top-level one is
      // ordered by nothing. E.g. start 20, count 10 keeps rows 21 to 30.
      if (count != 0)
      {
        int orderBy = sqlString.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
        // An ORDER BY that is followed by a ')' sits inside a subquery or function call and does
        // not order the outer statement. For example, "SELECT * FROM (SELECT a FROM t ORDER BY a)
        // x" gets ORDER BY (SELECT NULL) appended before the OFFSET.
        if (orderBy < 0 || sqlString.IndexOf(')', orderBy) >= 0)
        {
          sqlString += " ORDER BY (SELECT NULL)";
        }
        sqlString += " OFFSET " + start.ToString() + " ROWS FETCH NEXT " + count.ToString() + " ROWS ONLY";
      }
      return sqlString;
    }

    public string TableExistsQuery
    {
      get
      {
        return "SELECT COUNT(*) FROM sys.objects WHERE object_id = OBJECT_ID(N'{0}') AND type in (N'U')";
      }
    }

    /// <summary>
    /// Runs a script on the last connection created, one batch per GO line.
    /// </summary>
    public object ExecuteScript(string sSqlScript)
    {
      int iRows = 0;
      // Multiline makes ^ and $ match at each line, so only a line holding GO alone splits
      // batches; GO inside other text stays in its batch.
      foreach (string sBatch in Regex.Split(sSqlScript, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
      {
        if (sBatch.Trim().Length > 0)
        {
          // Each non-blank batch runs as its own command, and the result is the sum of
          // ExecuteNonQuery's counts, which are -1 for statements that report no rows.
          iRows += new SqlCommand(sBatch, m_oConnection).ExecuteNonQuery();
        }
      }
      return iRows;
    }
  }
}
