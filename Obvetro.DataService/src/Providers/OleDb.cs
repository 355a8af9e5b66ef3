using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Text.RegularExpressions;

namespace Obvetro.DataService.Providers
{
	/// <summary>
	/// Implements the methods from the IProviderFactory interface to interface with OleDb provider.
	/// </summary>
	internal class OleDb: IProviderFactory
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public OleDb()
		{
		}

		/// <summary>
		/// Overloaded method to create an ole db connection object.
		/// </summary>
		/// <returns>An ole db connection object.</returns>
		public IDbConnection CreateConnection()
		{
			return new OleDbConnection();
		}


		/// <summary>
		/// Overloaded method to create an ole db connection object from a given connection string
		/// </summary>
		/// <param name="connectionString">The connection string used to initialize the conncetion object</param>
		/// <returns>An ole db connection object.</returns>
		public IDbConnection CreateConnection(string connectionString)
		{
			return new OleDbConnection(connectionString);
		}

  
		/// <summary>
		/// Overloaded method to create an ole db command object
		/// </summary>
		/// <returns>An ole db command object.</returns>
		public IDbCommand CreateCommand()
		{
			return new OleDbCommand();
		}


		/// <summary>
		/// Overloaded method to create an ole db command object from a given command string
		/// </summary>
		/// <param name="cmdText">The command string used to initialize the command object</param>
		/// <returns>An ole db command object.</returns>
		public IDbCommand CreateCommand(string cmdText)
		{
			// Already adapted text passes through again; with no "@" left this second pass changes
			// nothing.
			return new OleDbCommand(this.AdaptSqlStatement(cmdText));
		}


		/// <summary>
		/// Overloaded method to create an ole db command object from a given query string and connection
		/// </summary>
		/// <param name="cmdText">The query string used to initialize the command object</param>
		/// <param name="connection">An ole db connection object</param>
		/// <returns>An ole db command object</returns>
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection)
		{
			return new OleDbCommand(this.AdaptSqlStatement(cmdText), (OleDbConnection)connection);
		}

		/// <summary>
		/// Overloaded method to create an ole db command object from a given command string, connection, and 
		/// </summary>
		/// <param name="cmdText">The command string used to initialize the command object</param>
		/// <param name="connection">An ole db connection object</param>
		/// <param name="transaction">An ole db transaction object</param>
		/// <returns>An ole db command object</returns>
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction)
		{
			return new OleDbCommand(this.AdaptSqlStatement(cmdText), (OleDbConnection)connection, (OleDbTransaction)transaction);
		}

		/// <summary>
		/// Create a data adapter object
		/// </summary>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter()
		{
			return new OleDbDataAdapter();
		}

		/// <summary>
		/// Create a data adapter object from a command
		/// </summary>
		/// <param name="selectCommand"></param>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
		{
			return new OleDbDataAdapter((OleDbCommand)selectCommand);
		}

		/// <summary>
		/// Create a data adapter object from a clause and connection string
		/// </summary>
		/// <param name="selectCommandText"></param>
		/// <param name="selectConnectionString"></param>
		/// <returns></returns>
		public IDbDataAdapter CreateDataAdapter(string selectCommandText, string selectConnectionString)
		{
			return new OleDbDataAdapter(selectCommandText, selectConnectionString);
		}

		/// <summary>
		/// Overloaded method that creates a new empty data parameter
		/// </summary>
		/// <returns></returns>
		public IDbDataParameter CreateDataParameter()
		{
			return new OleDbParameter();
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
			
			if (param != null)
			{
				param.ParameterName = parameterName;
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
			return new OleDbParameter(parameterName, value);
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

		}


    /// <summary>
    /// Apply formatting changes to an sql statement that is to be sent to the database
    /// </summary>
    /// <param name="sqlString"></param>
    public string AdaptSqlStatement(string sqlString)
    {
      return this.AdaptSqlStatement(sqlString, 0, null);
    }

    public string AdaptSqlStatement(string sqlString, int maxResult, ArrayList guidparams)
    {
      return AdaptSqlStatement(sqlString, 0, maxResult, guidparams);
    }

    public string AdaptSqlStatement(string sqlString, int startResult, int maxResult, ArrayList guidparams)
    {

      string newSql = sqlString;
      string sqlparam;
      string conv;

      // A name matches only when followed by whitespace, end of text, a comma or ")". E.g. "where
      // a=@a and b=@b" becomes "where a=? and b=?", but "@a;" keeps its "@".
      Regex regex = new Regex(@"[@]\w+(?=\s|$|[,]|[)])");
      if (regex.IsMatch(sqlString))
      {

        foreach (Match val in regex.Matches(sqlString))
        {
          sqlparam = val.Groups[0].ToString();
          conv = "?";
          // Replace changes every occurrence of the name, so a name that is a prefix of another
          // also alters the longer one.
          newSql = sqlString.Replace(sqlparam, conv);
          sqlString = newSql;
        }

      }

      return newSql;
    }

    public string TableExistsQuery
    {
      get
      {
        throw new Exception("Not yet implemented");
      }
    }


    public object ExecuteScript(string sSqlScript)
    {
      throw new Exception("Not yet implemented");
    }

  }
}
