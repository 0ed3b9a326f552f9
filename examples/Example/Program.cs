using System;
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
            Console.WriteLine("usage: Example empty TEXT | zip DEST FILE... | unzip DEST ARCHIVE.zip... | dbprofiles FILE.xml | webpass ANSWER x9 | dialog");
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
