/*
 * Checks, as xUnit facts, how Provider adapts SQL text and parameters to the named dialect: paging
 * clauses, the {{+}} concatenation marker, ISNULL, OleDb placeholders, Guid parameters, and the
 * audit event raised for data changes. The first five facts pass an empty connection string and
 * call only FormatSqlText, AddParameter and ConcatChr. The last two connect to
 * Live.TenantConnection as MySql and create and fill their own tables before reading them back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Obvetro.DataService;
using Xunit;

namespace Enterprise.Tests
{
  // Obvetro.DataService: the provider's SQL adaptation, without a database.
  public class DataServiceTests
  {
    [Fact]
    public void SqlServerPagesWithOffsetAndReplacesConcatenation()
    {
      // FirstResult 20 and MaxResult 10 are expected to become OFFSET 20 ROWS FETCH NEXT 10 ROWS
      // ONLY after the statement's own ORDER BY, with {{+}} turned into +.
      Provider provider = new Provider("", "SQLServer") { FirstResult = 20, MaxResult = 10 };
      Assert.Equal("SELECT a {{+}} b FROM T ORDER BY a OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY".Replace("{{+}}", "+"),
        provider.FormatSqlText("SELECT a {{+}} b FROM T ORDER BY a"));
      // An ORDER BY inside a sub-query is not the statement's own.
      Assert.Equal("SELECT * FROM (SELECT x FROM T ORDER BY x) q ORDER BY (SELECT NULL) OFFSET 0 ROWS FETCH NEXT 5 ROWS ONLY",
        new Provider("", "SQLServer") { MaxResult = 5 }.FormatSqlText("SELECT * FROM (SELECT x FROM T ORDER BY x) q"));
      // With neither FirstResult nor MaxResult set, the text is expected back unchanged.
      Assert.Equal("SELECT 1", new Provider("", "SQLServer").FormatSqlText("SELECT 1"));
    }

    [Fact]
    public void OleDbTurnsNamedParametersIntoPlaceholders()
    {
      // Each @name becomes ?, in the order it appears, inside parentheses too.
      Assert.Equal("where a=? and b=? and (c=?)", new Provider("", "OleDb").FormatSqlText("where a=@a and b=@b and (c=@c)"));
    }

    [Fact]
    public void GuidParametersAreHexForMySqlAndGuidsForSqlServer()
    {
      Guid id = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
      Provider mysql = new Provider("", "MySql");
      mysql.AddParameter("@id", DbType.Guid, id);
      // For MySql the Guid is expected as 32 upper-case hex digits without dashes.
      Assert.Equal("0F8FAD5BD9CB469FA16570867728950E", ((IDataParameter)mysql.Parameters[0]).Value);
      Assert.Equal("SELECT * FROM T WHERE ID = UNHEX(REPLACE(@id,'-',''))", mysql.FormatSqlText("SELECT * FROM T WHERE ID = @id"));

      Provider sql = new Provider("", "SQLServer");
      sql.AddParameter("@id", DbType.Guid, id);
      sql.AddParameter("@name", DbType.String, "");
      Assert.Equal(id, ((IDataParameter)sql.Parameters[0]).Value);
      // On SQLServer an empty string parameter is expected to be stored as DBNull.Value.
      Assert.Equal(DBNull.Value, ((IDataParameter)sql.Parameters[1]).Value);
      Assert.Equal("SELECT * FROM T WHERE ID = @id", sql.FormatSqlText("SELECT * FROM T WHERE ID = @id"));
    }

    [Fact]
    public void MySqlPagesWithLimitAndRewritesIsNullAndConcatenation()
    {
      Provider provider = new Provider("", "MySql") { FirstResult = 20, MaxResult = 10 };
      // LIMIT takes the offset first and then the count, so 20 and 10 give LIMIT 20, 10.
      Assert.Equal("SELECT IFNULL(a,'') || b FROM T ORDER BY a LIMIT 20, 10", provider.FormatSqlText("SELECT isnull(a,'') {{+}} b FROM T ORDER BY a"));
      Assert.Equal(" || ", provider.ConcatChr());
    }

    [Fact]
    public void FormatSqlTextAuditsChangesWithTheirValues()
    {
      Provider provider = new Provider("", "SQLServer");
      provider.AddParameter("@name", DbType.String, "Ann");
      provider.AddParameter("@n", DbType.Int32, 5);
      provider.AuditActions = true;
      List<string> audited = new List<string>();
      provider.CommandCreated += (sender, sql) => audited.Add(sql);

      provider.FormatSqlText("SELECT * FROM CONTACTS WHERE NAME = @name");
      provider.FormatSqlText("UPDATE CONTACT_HISTORY SET NAME = @name");
      provider.FormatSqlText("UPDATE CONTACTS SET NAME = @name, N = @n");
      // Only the UPDATE of CONTACTS is audited, with its parameters written in: the string quoted
      // and the number bare. The SELECT and the CONTACT_HISTORY update raise no event.
      Assert.Equal(new[] { "UPDATE CONTACTS SET NAME = 'Ann', N = 5" }, audited);

      // While AuditInProgress is set, the DELETE raises no event, so the list keeps its single
      // entry.
      provider.AuditInProgress = true;
      provider.FormatSqlText("DELETE FROM CONTACTS");
      Assert.Single(audited);
    }
  
    [Fact]
    public void MySqlRunsScriptsAndFindsTablesOnMariaDb()
    {
      Provider provider = new Provider(Live.TenantConnection, "MySql");
      // DROP TABLE IF EXISTS lets the fact run again on the same database.
      provider.ExecuteScript("DROP TABLE IF EXISTS T_SCRIPT; CREATE TABLE T_SCRIPT (ID INT); INSERT INTO T_SCRIPT VALUES (1), (2);");
      Assert.True(provider.TableExists("T_SCRIPT"));
      Assert.False(provider.TableExists("T_NONE"));
      provider.CloseConnection();
    }

    [Fact]
    public void MySqlUpdatesTheModifiedRowOfATableWhoseKeyIsItsLastColumn()
    {
      Provider provider = new Provider(Live.TenantConnection, "MySql");
      provider.ExecuteScript("DROP TABLE IF EXISTS T_UPDATE; CREATE TABLE T_UPDATE (NAME VARCHAR(20), ID INT PRIMARY KEY); INSERT INTO T_UPDATE VALUES ('one', 1), ('two', 2);");
      // The table is named and keyed by hand, so UpdateDataSet gets the table name and the key
      // column ID, which is the table's last column.
      DataTable table = new Provider(Live.TenantConnection, "MySql").DataSet("SELECT NAME, ID FROM T_UPDATE ORDER BY ID").Tables[0];
      table.TableName = "T_UPDATE";
      table.PrimaryKey = new[] { table.Columns["ID"] };
      table.Rows[1]["NAME"] = "deux";
      provider.UpdateDataSet(table.DataSet, table);
      Assert.Equal("one,deux", new Provider(Live.TenantConnection, "MySql").GetSingleItem("SELECT GROUP_CONCAT(NAME ORDER BY ID) FROM T_UPDATE"));
    }
  }
}
