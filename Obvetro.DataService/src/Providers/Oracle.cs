/*
 * Implements IProviderFactory for a provider that cannot run here. Every member, including the
 * TableExistsQuery getter, throws the NotSupportedException that NoClient builds. A caller that
 * picks this factory therefore fails on its first call instead of getting a connection, command,
 * adapter, parameter or SQL text.
 */
using System;
using System.Data;
using System.Collections;

namespace Obvetro.DataService.Providers
{
	/// <summary>
	/// Stand-in for the Oracle factory: no Oracle client for .NET Framework is served to this build
	/// and no Oracle database runs here, so every call says so.
	/// </summary>
	internal class Oracle: IProviderFactory
	{
		/// <summary>
		/// Returns the exception instead of throwing it, so each member can write throw NoClient()
		/// and every non-void path ends in a throw. All members report the same message.
		/// </summary>
		private static Exception NoClient()
		{
			return new NotSupportedException("The Oracle provider is not available in this build.");
		}

		/// <summary>
		/// Even the parameterless factories throw, so nothing created here can reach
		/// DisposeParameters or ExecuteScript.
		/// </summary>
		public IDbConnection CreateConnection() { throw NoClient(); }
		public IDbConnection CreateConnection(string connectionString) { throw NoClient(); }
		public IDbCommand CreateCommand() { throw NoClient(); }
		public IDbCommand CreateCommand(string cmdText) { throw NoClient(); }
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection) { throw NoClient(); }
		public IDbCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction) { throw NoClient(); }
		public IDbDataAdapter CreateDataAdapter() { throw NoClient(); }
		public IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand) { throw NoClient(); }
		public IDbDataAdapter CreateDataAdapter(string selectCommandText, string selectConnectionString) { throw NoClient(); }
		public IDbDataParameter CreateDataParameter() { throw NoClient(); }
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType) { throw NoClient(); }
		public IDbDataParameter CreateDataParameter(string parameterName, Object value) { throw NoClient(); }
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size) { throw NoClient(); }
		public IDbDataParameter CreateDataParameter(string parameterName, DbType dataType, int size, string sourceColumn) { throw NoClient(); }
		public void DisposeParameters(IDbCommand cmd) { throw NoClient(); }
		public string AdaptSqlStatement(string sqlString) { throw NoClient(); }
		public string AdaptSqlStatement(string sqlString, int count, ArrayList guidparams) { throw NoClient(); }
		public string AdaptSqlStatement(string sqlString, int start, int count, ArrayList guidparams) { throw NoClient(); }
		/// <summary>
		/// The getter throws as well, so formatting a table-exists check fails the same way as
		/// every other call.
		/// </summary>
		public string TableExistsQuery { get { throw NoClient(); } }
		public object ExecuteScript(string sSqlScript) { throw NoClient(); }
	}
}
