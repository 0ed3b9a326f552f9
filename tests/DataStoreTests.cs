using System;
using System.IO;
using System.Linq;
using Xunit;
using net.welvevel.DataStore;
using net.welvevel.Encryption;
using net.welvevel.WebPassProCore;

public class DataStoreTests : IDisposable
{
    static readonly SimpleEncryptionRoutine bb = new SimpleEncryptionRoutine("store key");
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    string Dat => Path.Combine(dir, "profile.dat");

    public void Dispose() => Directory.Delete(dir, true);

    static Profile Written()
    {
        Profile p = WebPassPro2DataFactory.CreateWebPassProData("blue", "ann", "aunt", "bob", "mint", "rex", "1234", "5550100", "smith");
        p.SetPinNbr("4321");
        p.SetTotalUses(3);
        return p;
    }

    // TheVaultDataStore checks a domain it never saves, so its caller sets it on the profile.
    static Profile Reader()
    {
        Profile p = new Profile();
        p.SetDomain(Environment.UserDomainName);
        return p;
    }

    static dynamic Store(Type kind, params object[] datAndProfile) => Activator.CreateInstance(kind, new object[] { bb }.Concat(datAndProfile).ToArray());

    // One record as the stores write it: tag, count, then each char encoded as an int.
    static byte[] Record(int tag, string value) => new[] { tag, value.Length }
        .Concat(value.Select(c => BitConverter.ToInt32(bb.Encode(BitConverter.GetBytes((int)c)), 0)))
        .SelectMany(BitConverter.GetBytes).ToArray();

    [Theory]
    [InlineData(typeof(TheVaultDataStore))]
    [InlineData(typeof(TheVault2DataStore))]
    [InlineData(typeof(WppDataStore))]
    [InlineData(typeof(Wpp2DataStore))]
    public void StoreRoundTripsItsFileAndBytesAndRejectsAnotherUserOrMachine(Type kind)
    {
        Profile written = Written(), read = Reader(), set = Reader();
        dynamic writer = Store(kind, Dat, written);
        writer.WriteDataStore();
        dynamic reader = Store(kind, Dat, read);
        Assert.True((bool)reader.ReadDataStore(), (string)reader.GetMessage());
        Assert.Equal(written.GetData(), read.GetData());
        Assert.Equal(written.GetCheckSum(), read.GetCheckSum());
        Assert.Equal(3, read.GetTotalUses());
        // Only the vault stores save the PIN.
        Assert.Equal(kind.Name.StartsWith("TheVault") ? "4321" : "", read.GetPinNbr());

        Assert.True((bool)Store(kind, set).SetDataStore((byte[])writer.GetDataStore()));
        Assert.Equal(written.GetData(), set.GetData());
        Assert.Equal(written.GetCheckSum(), set.GetCheckSum());

        // A save or conversion whose new file cannot be written (a full disk) leaves the file as it was.
        byte[] file = File.ReadAllBytes(Dat);
        System.Diagnostics.Process.Start("ln", "-s /dev/full " + Dat + ".tmp").WaitForExit();
        Assert.IsAssignableFrom<IOException>(Xunit.Record.Exception(() => { writer.WriteDataStore(); }));
        Assert.Equal(file, File.ReadAllBytes(Dat));

        // A later record overrides an earlier one: as if written by another user, or on another machine.
        File.WriteAllBytes(Dat, file.Concat(Record((int)DatStore.Username, "someone")).ToArray());
        reader = Store(kind, Dat, Reader());
        Assert.False((bool)reader.ReadDataStore());
        Assert.Equal("Username does not match.", (string)reader.GetMessage());
        dynamic other = Store(kind, Reader());
        Assert.False((bool)other.SetDataStore(file.Concat(Record((int)DatStore.MacAddress, "001122334455")).ToArray()));
        Assert.Equal("MAC Address does not match.", (string)other.GetMessage());

        // The old format: every value as 8 bytes, so the first tag reads as a zero long.
        File.WriteAllBytes(Dat, Enumerable.Range(0, file.Length / 4).SelectMany(i => BitConverter.GetBytes((long)BitConverter.ToInt32(file, 4 * i))).ToArray());
        dynamic old = Store(kind, Dat, Reader());
        byte[] oldFile = File.ReadAllBytes(Dat);
        System.Diagnostics.Process.Start("ln", "-s /dev/full " + Dat + ".new").WaitForExit();
        Assert.IsAssignableFrom<IOException>(Xunit.Record.Exception(() => { old.ConvertDatFile(); }));
        Assert.Equal(oldFile, File.ReadAllBytes(Dat));
        File.Delete(Dat + ".new");
        Assert.True((bool)old.ConversionNeeded());
        Assert.True((bool)old.ConvertDatFile());
        Assert.Equal(file, File.ReadAllBytes(Dat));
        Assert.False((bool)old.ConversionNeeded());
    }

    [Theory]
    [InlineData(typeof(TheVaultDataStore))]
    [InlineData(typeof(TheVault2DataStore))]
    [InlineData(typeof(Wpp2DataStore))]
    public void CheckLastModifiedTimeMatchesOnlyTheMinuteTheFileWasWritten(Type kind)
    {
        Store(kind, Dat, Written()).WriteDataStore();
        DateTime modified = File.GetLastWriteTime(Dat);
        Profile read = Reader();
        // Wpp2DataStore never saves the stamp (day, then two-digit month, hour, minute), so its caller keeps it.
        if (kind == typeof(Wpp2DataStore))
            read.SetDateWritten(int.Parse(modified.ToString("dMMHHmm")));
        dynamic reader = Store(kind, Dat, read);
        Assert.True((bool)reader.ReadDataStore());
        Assert.True((bool)reader.CheckLastModifiedTime(modified));
        Assert.False((bool)reader.CheckLastModifiedTime(modified.AddMinutes(1)));
    }
}
