using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using MainLibrary;
using Xunit;

public class MainLibraryTests
{
    [Fact]
    public void UtilityCleansNamesFindsFilesBuildsConnectionStringsAndSizes()
    {
        Assert.Equal("it''s", Utility.Clean("it's"));
        Assert.Equal("", Utility.Clean(null));

        // The vault's 14-character stamp after the last '_' is cut; only the display form
        // breaks a name longer than 42 characters.
        Assert.Equal("report.txt", Utility.cleanVaultFileName("report_20240101123456.txt"));
        string longName = new string('a', 45) + "_20240101123456.txt";
        Assert.Equal(new string('a', 42) + " aaa.txt", Utility.cleanVaultFileName(longName));
        Assert.Equal(new string('a', 45) + ".txt", Utility.cleanVaultFileNameDl(longName));
        Assert.Equal("plain.txt", Utility.cleanVaultFileName("plain.txt"));
        Assert.Equal("a_b.txt", Utility.cleanVaultFileNameDl("a_b.txt"));

        string dir = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "12345");
        File.WriteAllText(Path.Combine(dir, "a(1).txt"), "1");
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "123");
        Assert.Equal("a(2).txt", Utility.uniqueFileName(dir, "a.txt"));
        Assert.Equal("new.txt", Utility.uniqueFileName(dir, "new.txt"));

        ArrayList files = new ArrayList();
        FileSearchData found = new FileSearchData();
        Utility.search("*.txt", dir, files, found);
        Assert.Equal(3, found.fileCount);
        Assert.Equal(9, found.totalFileSize);
        Assert.Equal(2, found.dirCount);

        ArrayList dirs = new ArrayList();
        FileSearchData top = new FileSearchData();
        Utility.searchDirs(dir, dirs, top, false);
        Assert.Equal(1, top.dirCount);
        Utility.searchDirs(dir, dirs, top, true);
        Assert.Equal(3, top.dirCount);

        Assert.Equal("DATA SOURCE=db;User ID=u;Password=p;DATABASE=d;",
            Utility.getDbConnStr(Utility.DatabaseTypes.SqlServer2000, "db", "u", "p", "d"));
        Assert.Equal("DATA SOURCE=db\\SQLEXPRESS;User ID=u;Password=p;DATABASE=d;",
            Utility.getDbConnStr(Utility.DatabaseTypes.SqlServer2008Express, "db", "u", "p", "d"));
        Assert.Equal("DATA SOURCE=db\\sqlexpress;User ID=u;Password=p;DATABASE=d;",
            Utility.getDbConnStr(Utility.DatabaseTypes.SqlServer2005Express, "db\\sqlexpress", "u", "p", "d"));

        Assert.Equal("1023 B", Utility.ConvertSize(1023));
        Assert.Equal("1.50 KB", Utility.ConvertSize(1536));
        Assert.Equal("2.00 MB", Utility.ConvertSize(2 * 1024 * 1024));
        Assert.Equal("3.00 GB", Utility.ConvertSize(3L * 1024 * 1024 * 1024));
        Assert.Equal("1.00 TB", Utility.ConvertSize(1024L * 1024 * 1024 * 1024));
        Assert.Equal("", Utility.ConvertSize("lots"));
    }

    [Fact]
    public void CsAesLibDecryptsWhatItEncrypted()
    {
        byte[] plain = Encoding.UTF8.GetBytes(new string('x', 3000) + "end");
        CsAesLib aes = new CsAesLib(CsAesLib.getDefaultKey());

        MemoryStream cipher = new MemoryStream();
        aes.setStreams(new MemoryStream(plain), cipher);
        aes.encryptStart();
        while (aes.encryptStep() > 0) { }
        aes.encryptEnd();
        Assert.Equal(plain.Length, aes.numReadTotal);
        Assert.NotEqual(plain, cipher.ToArray().Take(plain.Length).ToArray());

        MemoryStream back = new MemoryStream();
        aes.decrypt(new MemoryStream(cipher.ToArray()), back);
        Assert.Equal(plain, back.ToArray());

        MemoryStream again = new MemoryStream();
        aes.encrypt(new MemoryStream(plain), again);
        MemoryStream back2 = new MemoryStream();
        new CsAesLib(CsAesLib.getDefaultKey()).decrypt(new MemoryStream(again.ToArray()), back2);
        Assert.Equal(plain, back2.ToArray());
    }

    [Fact]
    public void EncryptionUtilsEncodesAndDecodesStrings()
    {
        MainLibrary.EncryptionUtils eu = new MainLibrary.EncryptionUtils();
        string connStr = "Data Source=127.0.0.1,1433;User ID=sa;Password=x;Initial Catalog=vault;";

        string url = eu.EncodeUrlEncodedStringB(connStr);
        Assert.True(url.Length <= 255);
        Assert.Equal(connStr, eu.DecodeUrlEncodedStringB(url));
        Assert.NotEqual(url, eu.EncodeUrlEncodedStringB(connStr));
        Assert.Equal(connStr, eu.DecodeUrlEncodedStringX(eu.EncodeUrlEncodedStringX(connStr, eu.e), eu.e));

        // EncodeString cleans the text for SQL first, so a quote comes back doubled.
        Assert.Equal("it''s", eu.DecodeStringB(eu.EncodeStringB("it's")));
        Assert.Equal("pw", eu.DecodeStringX(eu.EncodeStringX("pw", eu.c), eu.c));

        Assert.Equal("Grüße", eu.Base64Decode(eu.Base64Encode("Grüße")));
        Assert.Equal("R3LDvMOfZQ==", eu.Base64Encode("Grüße"));
    }
}
