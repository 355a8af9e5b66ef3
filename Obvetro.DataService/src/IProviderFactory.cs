using System;
using System.Collections;
using System.Data;

namespace Obvetro.DataService
{
  /// <summary>
  /// Raised by Provider for each command it creates, with the command's SQL text.
  /// </summary>
  public delegate void CommandCreatedHandler(object sender, string sql);

  /// <summary>
  /// Creates the ADO.NET objects of one database provider and adapts SQL text to its dialect.
  /// </summary>
  internal interface IProviderFactory
  {
    IDbConnection CreateConnection();
    IDbConnection CreateConnection(string connectionString);
    IDbCommand CreateCommand();
    IDbCommand CreateCommand(string cmdText);
    IDbCommand CreateCommand(string cmdText, IDbConnection connection);
    IDbCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction);
    IDbDataAdapter CreateDataAdapter();
    IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand);
    IDbDataAdapter CreateDataAdapter(string selectCommandText, string selectConnectionString);
    IDbDataParameter CreateDataParameter();
    IDbDataParameter CreateDataParameter(string parameterName, DbType dataType);
    IDbDataParameter CreateDataParameter(string parameterName, Object value);
    IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size);
    IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size, string sourceColumn);
    void DisposeParameters(IDbCommand cmd);
    string AdaptSqlStatement(string sqlString);
    string AdaptSqlStatement(string sqlString, int count, ArrayList guidparams);
    string AdaptSqlStatement(string sqlString, int start, int count, ArrayList guidparams);
    string TableExistsQuery { get; }
    object ExecuteScript(string sSqlScript);
  }
}
