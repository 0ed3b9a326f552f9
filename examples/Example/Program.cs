using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;

namespace Example
{
    /// <summary>
    /// A caller of each library, picked by the first argument.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "empty":
                    Console.WriteLine(UtilsLibrary.IsEmpty.IsStringEmpty(rest.Length > 0 ? rest[0] : null) ? "empty" : "not empty");
                    return 0;
                case "zip":
                    // zip DEST FILE_OR_FOLDER...
                    return Report(new MainLibrary.ZipBotInterface(rest[0]).zipBotLib, z => z.Compress(rest.Skip(1).ToArray()));
                case "unzip":
                    // unzip DEST ARCHIVE.zip...
                    return Report(new MainLibrary.ZipBotInterface(rest[0]).zipBotLib, z => z.DeCompress(rest.Skip(1).ToArray()));
                case "dbprofiles":
                    foreach (WebLibrary.DbProfile p in WebLibrary.WebLibrary.LoadXmlDataArray(rest[0]) ?? new WebLibrary.DbProfile[0])
                        Console.WriteLine(p.dbType + ": " + p.connStr);
                    return 0;
                case "webpass":
                    net.welvevel.DataStore.Profile profile = net.welvevel.WebPassProCore.WebPassPro2DataFactory.CreateWebPassProData(
                        rest[0], rest[1], rest[2], rest[3], rest[4], rest[5], rest[6], rest[7], rest[8]);
                    Console.WriteLine("check sum: " + profile.GetCheckSum());
                    return 0;
                case "store":
                    // store FILE.dat PIN ANSWER x9: write the profile with TheVault2DataStore, read it back
                    string[] a = rest.Skip(2).ToArray();
                    net.welvevel.DataStore.Profile written = net.welvevel.WebPassProCore.WebPassPro2DataFactory.CreateWebPassProData(
                        a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8]), read = new net.welvevel.DataStore.Profile();
                    written.SetPinNbr(rest[1]);
                    net.welvevel.Encryption.SimpleEncryptionRoutine key = new net.welvevel.Encryption.SimpleEncryptionRoutine("Example");
                    new net.welvevel.DataStore.TheVault2DataStore(key, rest[0], written).WriteDataStore();
                    net.welvevel.DataStore.TheVault2DataStore store = new net.welvevel.DataStore.TheVault2DataStore(key, rest[0], read);
                    bool ok = store.ReadDataStore();
                    Console.WriteLine("read: " + ok + " " + store.GetMessage());
                    Console.WriteLine("check sum: " + read.GetCheckSum() + ", pin: " + read.GetPinNbr());
                    return ok ? 0 : 1;
                case "login":
                    // login CONNSTR.OCX USERNAME: the user's vault started, then stopped
                    Hashtable hash = new Hashtable();
                    MainLibrary.Login.loadStaticData(hash, new StreamReader(rest[0]));
                    DataSet user = ((MainLibrary.GetMssqlData)hash["getmssqldata"]).getMssqlData("SELECT * FROM \"USERS\"");
                    foreach (DataRow row in user.Tables[0].Select())
                        if (row["username"].ToString() != rest[1])
                            row.Delete();
                    user.AcceptChanges();
                    int done = MainLibrary.Login.processUserInfo(user, hash, new Hashtable());
                    Console.WriteLine("processUserInfo: " + done);
                    Console.WriteLine("vault pid: " + (hash["spr"] as MainLibrary.SpawnProcessResult)?.pid);
                    Console.WriteLine("account_capacity: " + hash["account_capacity"]);
                    Console.WriteLine("storage_size: " + hash["storage_size"]);
                    Console.WriteLine("passwordexpired: " + hash["passwordexpired"]);
                    hash["kill_username"] = rest[1];
                    Console.WriteLine("overwriteBinFolder: " + MainLibrary.Login.overwriteBinFolder(user, hash, null, null));
                    return done == 1 ? 0 : 1;
                case "dialog":
                    // dialog: CheckTrial, then the licence prompt for that ZipBotLib (needs a display)
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE").Close();   // as on Windows
                    ZipBotDll.ZipBotLib lib = new ZipBotDll.ZipBotLib();
                    lib.CheckTrial();
                    Console.WriteLine("trial: " + lib.trial + ", uses left: " + lib.uses + ", trial over: " + lib.trialover);
                    System.Windows.Forms.Application.Run(new ZipBotDll.PurchaseDialog(lib));
                    Console.WriteLine("trial: " + lib.trial);
                    return 0;
            }
            Console.WriteLine("usage: Example empty TEXT | zip DEST FILE... | unzip DEST ARCHIVE.zip... | dbprofiles FILE.xml | webpass ANSWER x9 | store FILE.dat PIN ANSWER x9 | login CONNSTR.OCX USERNAME | dialog");
            return 1;
        }

        private static int Report(ZipBotDll.ZipBotLib zip, Func<ZipBotDll.ZipBotLib, int> run)
        {
            zip.OnCompIncrement += (s, e) => Console.WriteLine("  " + e.step + " " + e.itemName);
            zip.OnDcompIncrement += (s, e) => Console.WriteLine("  " + e.step + " " + e.itemName);
            int result = run(zip);
            Console.WriteLine("result: " + result);
            return result == 1 ? 0 : 1;
        }
    }
}
