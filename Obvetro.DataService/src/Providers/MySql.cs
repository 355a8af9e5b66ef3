using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace Obvetro.DataService.Providers
{
	/// <summary>
	/// Implements the methods from the IProviderFactory interface to interface with MySql provider.
	/// </summary>
	internal class MySql: IProviderFactory
	{
		/// <summary>
		/// The last connection created, on which ExecuteScript runs.
		/// </summary>
		private MySqlConnection m_oConnection;

		/// <summary>
		/// Constructor.
		/// </summary>
		public MySql()
		{
		}

		/// <summary>
		/// Overloaded method to create a MySql connection object.
		/// </summary>
		/// <returns>A MySql connection object.</returns>
		public IDbConnection CreateConnection()
		{
			return m_oConnection = new MySqlConnection();
		}

		/// <summary>
		/// Overloaded method to create a MySql connection object from a given connection string
		/// </summary>
		/// <param name="connectionString">The connection string used to initialize the conncetion object</param>
		/// <returns>A MySql connection object.</returns>
		public IDbConnection CreateConnection(string connectionString)
		{
			return m_oConnection = new MySqlConnection(connectionString);
		}
  
		/// <summary>
		/// Overloaded method to create a MySql command object
		/// </summary>
		/// <returns>A MySql command object.</returns>
		public System.Data.IDbCommand CreateCommand()
		{
			return new MySqlCommand();
		}

		/// <summary>
		/// Overloaded method to create a MySql command object from a given command string
		/// </summary>
		/// <param name="cmdText">The command string used to initialize the command object</param>
		/// <returns>A MySql command object.</returns>
		public IDbCommand CreateCommand(string cmdText)
		{
			return new MySqlCommand(cmdText);
		}

		/// <summary>
		/// Overloaded method to create a MySql command object from a given query string and connection
		/// </summary>
		/// <param name="cmdText">The query string used to initialize the command object</param>
		/// <param name="connection">A MySql connection object</param>
		/// <returns>A MySql command object</returns>
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection)
		{
			return new MySqlCommand(cmdText, (MySqlConnection)connection);
		}

		/// <summary>
		/// Overloaded method to create a MySql command object from a given command string, connection, and 
		/// </summary>
		/// <param name="cmdText">The command string used to initialize the command object</param>
		/// <param name="connection">A MySql connection object</param>
		/// <param name="transaction">A MySql transaction object</param>
		/// <returns>A MySql command object</returns>
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction)
		{
			return new MySqlCommand(cmdText, (MySqlConnection)connection, (MySqlTransaction)transaction);
		}

		/// <summary>
		/// Create a data adapter object
		/// </summary>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter()
		{
			return new MySqlDataAdapter();
		}

		/// <summary>
		/// Create a data adapter object from a command
		/// </summary>
		/// <param name="selectCommand"></param>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
		{
			return new MySqlDataAdapter((MySqlCommand)selectCommand);
		}


		/// <summary>
		/// Create a data adapter object from a clause and connection string
		/// </summary>
		/// <param name="selectCommandText"></param>
		/// <param name="selectConnectionString"></param>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter(string selectCommandText, string selectConnectionString)
		{
			return new MySqlDataAdapter(selectCommandText, selectConnectionString);
		}

		/// <summary>
		/// Overloaded method that creates a new empty data parameter
		/// </summary>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter()
		{
			IDbDataParameter oDataParam = new MySqlParameter();
			oDataParam.Direction = ParameterDirection.Input;
			// Returns a new parameter with default settings rather than the one configured above.
			return new MySqlParameter();
		}

		/// <summary>
		/// Overloaded method that creates a new data parameter given the name and type
		/// </summary>
		/// <param name="parameterName"></param>
		/// <param name="dataType"></param>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType)
		{
			IDbDataParameter param = CreateDataParameter();
			param.ParameterName = parameterName;
      // MySql gets GUIDs as strings; together with the UNHEX rewrite below, the hex text is stored
      // as binary.
      if (dataType == System.Data.DbType.Guid)
      {
        param.DbType = System.Data.DbType.String;
      }
      else
      {
        param.DbType = dataType;
      }

			return param;
		}

		/// <summary>
		/// Overloaded method that creates a new data parameter given the name and value
		/// </summary>
		/// <param name="parameterName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter(string parameterName, Object value)
		{
			return new MySqlParameter(parameterName, value);
		}

		/// <summary>
		/// Creates a new data parameter given the name, type, and size
		/// </summary>
		/// <param name="parameterName"></param>
		/// <param name="dataType"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size)
		{
			IDbDataParameter param = CreateDataParameter();

			if (param != null) 
			{
				param.ParameterName = parameterName;
				param.DbType = dataType;
				param.Size = size;
			}

			return param;
		}

		/// <summary>
		/// Overloaded method that creates a new data parameter given the name, type, size, and query source name
		/// </summary>
		/// <param name="parameterName"></param>
		/// <param name="dataType"></param>
		/// <param name="size"></param>
		/// <param name="sourceColumn"></param>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size, string sourceColumn)
		{
			IDbDataParameter param = CreateDataParameter();

			if (param != null)
			{
				param.ParameterName = parameterName;
				param.DbType = dataType;
				param.Size = size;
				param.SourceColumn = sourceColumn;
			}

			return param;
		}

		/// <summary>
		/// Dispose of parameters in command object
		/// </summary>
		/// <param name="cmd"></param>
		public void DisposeParameters(IDbCommand cmd)
		{
			cmd.Parameters.Clear();
		}


    /// <summary>
    /// Apply formatting changes to an sql statement that is to be sent to the database
    /// </summary>
    /// <param name="sqlString"></param>
    public string AdaptSqlStatement(string sqlString)
    {
      return this.AdaptSqlStatement(sqlString, 0, null);
    }

    public string AdaptSqlStatement(string sqlString, int count, ArrayList guidparams)
    {
      // The two-argument form always starts at row 0.
      return AdaptSqlStatement(sqlString, 0, count, guidparams);
    }

    public string AdaptSqlStatement(string sqlString, int start, int count, ArrayList guidparams)
    {
      // Pages with LIMIT. E.g. start 20, count 10 keeps rows 21 to 30.
      if (count != 0)
      {
        sqlString = sqlString + " LIMIT " + start.ToString() + ", " + count.ToString();
      }

      // ISNULL(a, b) in any case becomes IFNULL, and the {{+}} placeholder becomes the || that
      // the server's PIPES_AS_CONCAT mode reads as concatenation.
      sqlString = Regex.Replace(sqlString, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
      sqlString = sqlString.Replace("{{+}}", "||");

      if(guidparams != null)
      {
        // Each recorded GUID placeholder is wrapped, e.g. @id becomes UNHEX(REPLACE(@id,'-','')),
        // so a value set later with its hyphens still matches. Only whole names are replaced,
        // once each whatever their case, so @id leaves @idx alone.
        for (int i = 0; i < guidparams.Count; i++)
        {
          if (guidparams.IndexOf(guidparams[i]) != i) continue;
          sqlString = Regex.Replace(sqlString, Regex.Escape((string)guidparams[i]) + @"(?!\w)", "UNHEX(REPLACE(" + (string)guidparams[i] + ",'-',''))", RegexOptions.IgnoreCase);
        }
      }
      return sqlString;
    }

    public string TableExistsQuery
    {
      get
      {
        return "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = '{0}'";
      }
    }


    /// <summary>
    /// Runs a script of statements separated by semicolons on the last connection created.
    /// </summary>
    public object ExecuteScript(string sSqlScript)
    {
      return new MySqlScript(m_oConnection, sSqlScript).Execute();
    }
  }
}
