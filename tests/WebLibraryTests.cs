using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web.UI;
using net.welvevel.Encryption;
using WebLibrary;
using Xunit;
using DatabaseTypes = MainLibrary.Utility.DatabaseTypes;

public class WebLibraryTests
{
    const string Profiles = @"<profiles>
  <profile><database>vault</database><server>db01</server><username>sa</username><password>pw</password>
    <instance>SQLEXPRESS</instance><type> SQL Server 2005 Express </type></profile>
  <profile><database>logs</database><server>db02</server><username>u</username><password>p</password>
    <instance></instance><type>Oracle</type></profile>
</profiles>";

    [Fact]
    public void LoadXmlDataReadsDatabaseProfiles()
    {
        string file = Path.Combine(TestDirs.New(), "profiles.xml");
        File.WriteAllText(file, Profiles);

        DbProfile[] all = WebLibrary.WebLibrary.LoadXmlDataArray(file);
        Assert.Equal(2, all.Length);
        Assert.Equal(DatabaseTypes.SqlServer2005Express, all[0].dbType);
        Assert.Equal("DATA SOURCE=db01\\SQLEXPRESS;User ID=sa;Password=pw;DATABASE=vault;", all[0].connStr);
        Assert.Equal(DatabaseTypes.SqlServer2000, all[1].dbType);
        Assert.Equal("DATA SOURCE=db02;User ID=u;Password=p;DATABASE=logs;", all[1].connStr);

        DbProfile first = WebLibrary.WebLibrary.LoadXmlData(file);
        Assert.Equal(all[0].connStr, first.connStr);

        File.WriteAllText(file, "<profiles></profiles>");
        Assert.Null(WebLibrary.WebLibrary.LoadXmlDataArray(file));
        Assert.Equal("", WebLibrary.WebLibrary.LoadXmlData(file).connStr);
    }

    [Fact]
    public void WebUtilityEncodesFormatsAndChecksCardDates()
    {
        AesComplex aes = new AesComplex(Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef"));
        string secret = "card 4111-1111 ü";
        string encoded = WebUtility.Encode(secret, aes);
        Assert.NotEqual(secret, WebUtility.Base64Decode(encoded));
        Assert.Equal(secret, WebUtility.Decode(encoded, aes));
        Assert.Equal("Grüße", WebUtility.Base64Decode(WebUtility.Base64Encode("Grüße")));

        Assert.Equal(new DateTime(2026, 12, 13).ToShortDateString(), WebUtility.FormatDate("2026-12-13 17:30"));

        Assert.Equal("12.50", WebUtility.FormatCurrency("12.5"));
        Assert.Equal("12.34", WebUtility.FormatCurrency("12.345"));
        Assert.Equal("12.00", WebUtility.FormatCurrency("12.00"));
        Assert.Equal("1234", WebUtility.FormatCurrency("1234"));
        Assert.Equal("5", WebUtility.FormatCurrency("5"));
        Assert.Equal("0.00", WebUtility.FormatCurrency(""));

        Assert.True(WebUtility.CheckExpirationDateMMYY("1/27"));
        Assert.True(WebUtility.CheckExpirationDateMMYY("01/2027"));
        Assert.False(WebUtility.CheckExpirationDateMMYY("0127"));
        Assert.False(WebUtility.CheckExpirationDateMMYY("01/207"));
        Assert.False(WebUtility.CheckExpirationDateMMYY("13/27"));

        Assert.Equal("01/27", WebUtility.FormatExpirationDateMMYY("1/27", true));
        Assert.Equal("0127", WebUtility.FormatExpirationDateMMYY("1/27", false));
        Assert.Equal("", WebUtility.FormatExpirationDateMMYY("01/2027", true));
        Assert.Equal("", WebUtility.FormatExpirationDateMMYY("0127", true));
    }

    [Fact]
    public void PagePropertyAndEmptyDataSets()
    {
        Page page = new Page();
        Assert.Equal(page.ToString() + "_state", WebLibrary.WebLibrary.GetPageProperty("state", page));
        Assert.Equal("unknown", WebLibrary.WebLibrary.GetPageProperty("color", page));

        DataSet data = new DataSet();
        Assert.True(WebLibrary.IsEmpty.IsDataSetEmpty(null));
        Assert.True(WebLibrary.IsEmpty.IsDataSetEmpty(data));
        DataTable table = data.Tables.Add();
        table.Columns.Add("x");
        Assert.True(WebLibrary.IsEmpty.IsDataSetEmpty(data));
        table.Rows.Add("1");
        Assert.False(WebLibrary.IsEmpty.IsDataSetEmpty(data));
    }
}
