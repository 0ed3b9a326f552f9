using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MainLibrary;
using Xunit;

public class GetMssqlDataTests
{
    [Fact]
    public void SelectReturnsRowsAndColumnsAndSeesAnUpdate()
    {
        using (SqlServerStandIn sql = new SqlServerStandIn())
        {
            GetMssqlData md = new GetMssqlData { connStr = sql.ConnStr };
            md.getMssqlData("INSERT INTO USERS (zz_row_id, username, account_type) VALUES (1, 'ann', 'gold'); "
                + "INSERT INTO USERS (zz_row_id, username) VALUES (2, 'bob')");
            DataTable t = md.getMssqlData("SELECT zz_row_id, username, account_type FROM USERS ORDER BY zz_row_id").Tables[0];
            Assert.Equal(new[] { "zz_row_id", "username", "account_type" }, t.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "1", "ann", "gold" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "2", "bob", DBNull.Value }, t.Rows[1].ItemArray);

            md.getMssqlData("UPDATE USERS SET account_type = 'silver' WHERE zz_row_id = 2");
            Assert.Equal("silver", md.getMssqlData("SELECT account_type FROM USERS WHERE zz_row_id = 2").Tables[0].Rows[0][0]);
            Assert.False(md.error);
        }
    }

    [Fact]
    public void LoginsQuotedJoinAndSumStatementsRun()
    {
        using (SqlServerStandIn sql = new SqlServerStandIn())
        {
            sql.Insert("ACCOUNT_TYPES", 1, "gold", 5000);
            sql.Insert("USERS (zz_row_id, username, account_type)", 7, "ann", "gold");
            sql.Insert("DEPOSITED_FILES", 7, 100, 1);
            sql.Insert("DEPOSITED_FILES", 7, 50, 1);
            sql.Insert("DEPOSITED_FILES", 7, 999, 0);
            GetMssqlData md = new GetMssqlData { connStr = sql.ConnStr };

            DataTable t = md.getMssqlData("SELECT * FROM \"ACCOUNT_TYPES\" WHERE \"type\"='gold'").Tables[0];
            Assert.Equal(new object[] { "1", "gold", "5000" }, t.Rows.Cast<DataRow>().Single().ItemArray);
            Assert.Equal("5000", md.getMssqlData("SELECT ACCOUNT_TYPES.storage_limit FROM USERS INNER JOIN ACCOUNT_TYPES ON "
                + "USERS.account_type = ACCOUNT_TYPES.type WHERE USERS.zz_row_id = '7'").Tables[0].Rows[0]["storage_limit"]);
            Assert.Equal("150", md.getMssqlData("SELECT SUM(DEPOSITED_FILES.file_size) AS total_size FROM DEPOSITED_FILES "
                + "WHERE DEPOSITED_FILES.user_id = '7' and active = '1'").Tables[0].Rows[0]["total_size"]);
        }
    }

    [Fact]
    public void BadSqlSetsErrorAndLastErrorAndThrows()
    {
        using (SqlServerStandIn sql = new SqlServerStandIn())
        {
            GetMssqlData md = new GetMssqlData { connStr = sql.ConnStr };
            SqlException ex = Assert.Throws<SqlException>(() => md.getMssqlData("SELECT * FROM NO_SUCH_TABLE"));
            Assert.Contains("no such table: NO_SUCH_TABLE", ex.Message);
            Assert.True(md.error);
            Assert.Same(ex, md.lastError);
        }
    }
}
