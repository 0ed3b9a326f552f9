using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using MainLibrary;
using Xunit;
using ZipBotDll;

public class ZipBotTests
{
    [Fact]
    public void ZipBotInterfaceWritesArchivesToItsFolder()
    {
        string src = TestDirs.New(), dest = TestDirs.New();
        File.WriteAllText(Path.Combine(src, "report.txt"), "r");

        ZipBotInterface zbi = new ZipBotInterface(dest);
        Assert.Equal(1, zbi.zipBotLib.Compress(new[] { Path.Combine(src, "report.txt") }));
        Assert.Equal(1, zbi.zipBotLib.Compress(new[] { Path.Combine(src, "report.txt") }));

        Assert.True(File.Exists(Path.Combine(dest, "report.zip")));
        Assert.True(File.Exists(Path.Combine(dest, "report (2).zip")));
    }

    [Fact]
    public void CompressCountsFilesOfFoldersAndStopsOnCancel()
    {
        string src = TestDirs.New(), dest = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(src, "docs", "sub"));
        File.WriteAllText(Path.Combine(src, "docs", "a.txt"), "aaa");
        File.WriteAllText(Path.Combine(src, "docs", "sub", "b.txt"), "bbb");
        File.WriteAllText(Path.Combine(src, "c.txt"), "ccc");

        ZipBotLib zip = new ZipBotLib { replaceDir = dest };
        int max = -1, end = -2;
        List<string> steps = new List<string>();
        zip.OnCompStart += (s, e) => max = e.maxValue;
        zip.OnCompIncrement += (s, e) => steps.Add(e.step + " " + e.itemName);
        zip.OnCompEnd += (s, e) => end = e;
        Assert.Equal(1, zip.Compress(new[] { Path.Combine(src, "docs"), Path.Combine(src, "c.txt") }));
        Assert.Equal(3, max);
        Assert.Equal(3, steps.Count);
        Assert.Equal("3 c.txt", steps[2]);
        Assert.Equal(1, end);

        List<string> names = new List<string>();
        using (ZipInputStream zin = new ZipInputStream(File.OpenRead(Path.Combine(dest, "docs.zip"))))
            for (ZipEntry e = zin.GetNextEntry(); e != null; e = zin.GetNextEntry())
                names.Add(e.Name);
        Assert.Contains("docs/a.txt", names);
        Assert.Contains("docs/sub/b.txt", names);
        Assert.Contains("c.txt", names);

        // A cancel during the first file ends the run with 0 and removes the partial archive.
        ZipBotLib cancelled = new ZipBotLib { replaceDir = dest, CompressZipName = "part" };
        cancelled.OnCompIncrement += (s, e) => cancelled.delOnCompCancel();
        cancelled.OnCompEnd += (s, e) => end = e;
        Assert.Equal(0, cancelled.Compress(new[] { Path.Combine(src, "docs") }));
        Assert.Equal(0, end);
        Assert.False(File.Exists(Path.Combine(dest, "part.zip")));
    }

    [Fact]
    public void DeCompressExtractsIntoANewFolderSkipsEscapingEntriesAndStopsOnCancel()
    {
        string dir = TestDirs.New(), dest = TestDirs.New();
        string archive = Path.Combine(dir, "pack.zip");
        using (ZipOutputStream zout = new ZipOutputStream(File.Create(archive)))
            foreach (string name in new[] { "a.txt", "sub/b.txt", "../evil.txt" })
            {
                zout.PutNextEntry(new ZipEntry(name));
                byte[] data = Encoding.ASCII.GetBytes(name);
                zout.Write(data, 0, data.Length);
            }

        ZipBotLib zip = new ZipBotLib { replaceDir = dest };
        int max = -1, end = -2;
        List<string> steps = new List<string>();
        zip.OnDcompStart += (s, e) => max = e.maxValue;
        zip.OnDcompIncrement += (s, e) => steps.Add(e.step + " " + e.itemName);
        zip.OnDcompEnd += (s, e) => end = e;
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not an archive");
        Assert.Equal(1, zip.DeCompress(new[] { archive, Path.Combine(dir, "notes.txt") }));
        Assert.Equal(3, max);
        Assert.Equal(new[] { "1 a.txt", "2 b.txt" }, steps);
        Assert.Equal(1, end);
        Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(dest, "pack", "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(dest, "evil.txt")));

        // A second run goes to "pack (2)"; a cancel after the first entry stops it there.
        zip.OnDcompIncrement += (s, e) => zip.delOnDcompCancel();
        Assert.Equal(0, zip.DeCompress(new[] { archive }));
        Assert.Equal(0, end);
        Assert.True(File.Exists(Path.Combine(dest, "pack (2)", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(dest, "pack (2)", "sub")));

        // A missing archive among others is an error; with nothing to extract the result is 0.
        Assert.Equal(-1, new ZipBotLib { replaceDir = dest }.DeCompress(new[] { Path.Combine(dir, "missing.zip"), archive }));
        Assert.Equal(0, new ZipBotLib { replaceDir = dest }.DeCompress(new[] { Path.Combine(dir, "missing.zip") }));
    }
}
