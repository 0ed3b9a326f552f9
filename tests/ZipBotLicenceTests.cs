using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZipBotDll;

// ZipBotLib's trial and licence check, its .zip association and PurchaseDialog, against the
// current user's registry (under Mono, files in ~/.mono/registry). Each test starts without the
// keys it touches and puts back what was there before.
public class ZipBotLicenceTests : IDisposable
{
    const string ZipBotKey = "SOFTWARE\\WELVEVEL\\ZipBot";
    readonly SavedKey[] saved;
    readonly Boxes boxes = new Boxes();

    public ZipBotLicenceTests()
    {
        // Windows always has these; a new Mono registry may not.
        Registry.CurrentUser.CreateSubKey("SOFTWARE").Close();
        Registry.CurrentUser.CreateSubKey("Software\\Classes").Close();
        saved = new[] { "SOFTWARE\\WELVEVEL", "Software\\Classes\\.zip", "Software\\Classes\\ZipBot_File" }
            .Select(p => new SavedKey(p)).ToArray();
    }

    public void Dispose()
    {
        boxes.Dispose();
        foreach (SavedKey k in saved)
            k.Restore();
    }

    [Fact]
    public void CheckTrialStartsAtFiftyAndCountsDownToTrialOverWhileCheckTrialTrimOnlyReads()
    {
        ZipBotLib zip = new ZipBotLib();
        zip.CheckTrial();
        Assert.True(zip.trial);
        Assert.Equal(50, zip.uses);
        for (int left = 49; left >= 0; left--)
        {
            zip.CheckTrial();
            Assert.Equal(left, zip.uses);
            Assert.False(zip.trialover);
            if (left == 25)
            {
                ZipBotLib other = new ZipBotLib();
                other.CheckTrialTrim();
                other.CheckTrialTrim();
                Assert.Equal(25, other.uses);
            }
        }
        zip.CheckTrial();
        Assert.True(zip.trialover);
        Assert.Empty(boxes.Texts);
    }

    [Fact]
    public void BlankAndWrongLicenceKeysLeaveTheTrialOn()
    {
        ZipBotLib zip = new ZipBotLib();
        zip.CheckTrial();
        foreach (string key in new[] { "  ", "QUJDRC0xMjM0" })
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ZipBotKey, true))
                k.SetValue("SKEY", key);
            zip.trial = false;
            zip.CheckTrial();
            Assert.True(zip.trial);
        }
    }

    [Fact]
    public void CheckRegistryAssociatesZipFilesAndReplacesAnotherHandler()
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(ZipBotLib).Assembly.Location), "ZipBot.exe");
        new ZipBotLib().CheckRegistry();
        Assert.Equal("ZipBot_File", Value("Software\\Classes\\.zip"));
        Assert.Equal("\"" + exe + "\" \"%1\"", Value("Software\\Classes\\ZipBot_File\\shell\\open\\command"));
        Assert.Equal(exe + ",0", Value("Software\\Classes\\ZipBot_File\\DefaultIcon"));

        using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.zip", true))
            k.SetValue("", "OtherZip");
        new ZipBotLib().CheckRegistry();
        Assert.Equal("ZipBot_File", Value("Software\\Classes\\.zip"));
    }

    [Fact]
    public void PurchaseDialogSavesAKeyRefusesAnEmptyOneAndOpensTheStore()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root);
        string log = Path.GetTempFileName();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "iexplore") + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("IEXPLORE_LOG", log);
        try
        {
            ZipBotLib zip = new ZipBotLib();
            zip.CheckTrial();
            boxes.Steps(d => d.Press("Purchase"), d => d.Press("Save Key"), d => d.Press("Ignore"));
            using (PurchaseDialog dialog = new PurchaseDialog(zip))
                dialog.ShowDialog();
            Assert.Equal(new[] { "You have only (50) ZipBot uses left !!", "The license key is empty." }, boxes.Texts);
            Assert.Null(Value(ZipBotKey, "SKEY"));
            TestDirs.WaitFor(() => new FileInfo(log).Length > 0);
            Assert.Equal("http://www.welvevel.example/zipbot.html\n", File.ReadAllText(log));

            boxes.Steps(d => d.Controls[0].Controls.OfType<TextBox>().Single().Text = "ABCD-1234", d => d.Press("Save Key"));
            using (PurchaseDialog dialog = new PurchaseDialog(zip))
                dialog.ShowDialog();
            Assert.DoesNotContain("timed out", boxes.Texts);
            Assert.Equal("ABCD-1234", Value(ZipBotKey, "SKEY"));
            Assert.True(zip.trial);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", null);
            File.Delete(log);
        }
    }

    static object Value(string key, string name = "")
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            return k?.GetValue(name);
    }
}

static class DialogSteps
{
    public static void Press(this Form dialog, string button)
    {
        dialog.Controls[0].Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
    }
}

// Closes every message box the code under test shows, noting its text: a WinForms timer on the
// test thread ticks inside their modal loops. Between boxes it posts the next step to the open
// PurchaseDialog.
sealed class Boxes : IDisposable
{
    public readonly List<string> Texts = new List<string>();
    readonly Queue<Action<Form>> steps = new Queue<Action<Form>>();
    readonly Timer timer = new Timer { Interval = 100 };
    int ticks;

    public Boxes()
    {
        timer.Tick += (s, e) =>
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is PurchaseDialog));
            Form dialog = Application.OpenForms.OfType<PurchaseDialog>().FirstOrDefault(f => f.Visible);
            if (++ticks > 100)
            {
                // Ten seconds without an end: close everything so the test fails instead of hanging.
                Texts.Add("timed out");
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    f.Close();
            }
            else if (box != null)
            {
                FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Texts.Add(text == null ? box.Text : (string)text.GetValue(box));
                box.Close();
            }
            else if (dialog != null && steps.Count > 0)
            {
                Action<Form> step = steps.Dequeue();
                dialog.BeginInvoke((Action)(() => step(dialog)));
            }
        };
        timer.Start();
    }

    public void Steps(params Action<Form>[] next)
    {
        Texts.Clear();
        ticks = 0;
        foreach (Action<Form> step in next)
            steps.Enqueue(step);
    }

    public void Dispose()
    {
        timer.Dispose();
    }
}

// A key's values and subkeys, taken away before a test and written back after it.
sealed class SavedKey
{
    readonly string path;
    readonly Node node;

    public SavedKey(string path)
    {
        this.path = path;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path))
            node = k == null ? null : new Node(k);
        Registry.CurrentUser.DeleteSubKeyTree(path, false);
    }

    public void Restore()
    {
        Registry.CurrentUser.DeleteSubKeyTree(path, false);
        if (node != null)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
                node.Write(k);
    }

    sealed class Node
    {
        readonly Dictionary<string, Tuple<object, RegistryValueKind>> values = new Dictionary<string, Tuple<object, RegistryValueKind>>();
        readonly Dictionary<string, Node> subkeys = new Dictionary<string, Node>();

        public Node(RegistryKey k)
        {
            foreach (string name in k.GetValueNames())
                values[name] = Tuple.Create(k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), k.GetValueKind(name));
            foreach (string name in k.GetSubKeyNames())
                using (RegistryKey sub = k.OpenSubKey(name))
                    subkeys[name] = new Node(sub);
        }

        public void Write(RegistryKey k)
        {
            foreach (var v in values)
                k.SetValue(v.Key, v.Value.Item1, v.Value.Item2);
            foreach (var s in subkeys)
                using (RegistryKey sub = k.CreateSubKey(s.Key))
                    s.Value.Write(sub);
        }
    }
}
