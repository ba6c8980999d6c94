using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

/// <summary>
/// Runs Launcher.ApplyRelease as Check does, with a fetch that copies from a feed folder in place of HTTP.
/// </summary>
public sealed class ApplyReleaseTests : IDisposable
{
    private const string Updated = "อัปเดตเกมเรียบร้อย", Current = "ตัวเกมเป็นเวอร์ชันล่าสุด";
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<string> fetched = new List<string>();
    private string Cache { get { return Path.Combine(root, "Cache"); } }
    private string Feed { get { return Directory.CreateDirectory(Path.Combine(root, "Feed")).FullName; } }

    public void Dispose() { Directory.Delete(root, true); }

    private string Apply() { return Launcher.ApplyRelease(root, Cache, (leaf, file) => { fetched.Add(leaf); File.Copy(Path.Combine(Feed, leaf), file); }); }

    /// <summary>
    /// Publishes a new game package, named after its id, with latest.xml naming it. The id is the package's SHA-256
    /// unless one is given; without UnityPlayer.dll the package is incomplete.
    /// </summary>
    private string Publish(string id = null, bool complete = true)
    {
        string game = Directory.CreateDirectory(Path.Combine(root, "Release", Guid.NewGuid().ToString("N"))).FullName, package = game + ".zip";
        File.WriteAllText(Path.Combine(game, "JianghuStory.exe"), game);
        if (complete) File.WriteAllText(Path.Combine(game, "UnityPlayer.dll"), "");
        ZipFile.CreateFromDirectory(game, package);
        using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(package))
            id = id ?? BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        File.Copy(package, Path.Combine(Feed, id + ".zip"), true);
        File.WriteAllText(Path.Combine(Feed, "latest.xml"), "<release sha256=\"" + id + "\"/>");
        return id;
    }

    [Fact]
    public void NewReleaseIsInstalledAndThePointerSwapped()
    {
        string first = Publish();
        Assert.Equal(Updated, Apply());
        string second = Publish();
        Assert.Equal(Updated, Apply());
        Assert.True(File.Exists(Path.Combine(Cache, second, "UnityPlayer.dll")));
        Assert.Equal(second, File.ReadAllText(Path.Combine(Cache, "current.txt")));
        Assert.Equal(new[] { "latest.xml", first + ".zip", "latest.xml", second + ".zip" }, fetched);
        Assert.Empty(Directory.GetDirectories(Cache, "stage-*"));
        // An install folder whose executable was removed is replaced on the next update.
        File.Delete(Path.Combine(Cache, second, "JianghuStory.exe"));
        Assert.Equal(Updated, Apply());
        Assert.True(File.Exists(Path.Combine(Cache, second, "JianghuStory.exe")));
    }

    [Fact]
    public void CurrentReleaseOrBundledCopyIsNotDownloaded()
    {
        string installed = Publish(); Apply(); fetched.Clear();
        Assert.Equal(Current, Apply());
        // The bundled Root/Game copy is the newer release, so the pointer goes and Installed falls back to it.
        string bundled = Publish();
        Directory.CreateDirectory(Path.Combine(root, "Game")); File.WriteAllText(Path.Combine(root, "Game", "JianghuStory.exe"), "");
        File.WriteAllText(Path.Combine(root, "bundled.txt"), bundled + "\n");
        Assert.Equal(Current, Apply());
        Assert.False(File.Exists(Path.Combine(Cache, "current.txt")));
        Assert.Equal(new[] { "latest.xml", "latest.xml" }, fetched);
        Assert.Equal(new[] { Path.Combine(Cache, installed) }, Directory.GetDirectories(Cache));
    }

    [Theory]
    [InlineData("not-a-hash", true, "Invalid patch ID")]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", true, "Patch checksum mismatch")]
    [InlineData(null, false, "Incomplete game package")]
    public void FailedUpdateKeepsTheEarlierInstall(string id, bool complete, string message)
    {
        string earlier = Publish(); Apply();
        Publish(id, complete);
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Apply()).Message);
        // Neither the new release's folder nor a staging folder stays, and the pointer still names the earlier one.
        Assert.Equal(new[] { Path.Combine(Cache, earlier) }, Directory.GetDirectories(Cache));
        Assert.Equal(earlier, File.ReadAllText(Path.Combine(Cache, "current.txt")));
    }

    [Fact]
    public void UnreachableFeedFailsAndLeavesNoStagingFolder()
    {
        IOException error = Assert.Throws<IOException>(() => Launcher.ApplyRelease(root, Cache, (leaf, file) => { throw new IOException("feed down"); }));
        Assert.Equal("feed down", error.Message);
        Assert.Empty(Directory.GetDirectories(Cache));
    }

    [Fact]
    public void LockHeldByAnotherProcessFailsTheUpdate()
    {
        Publish(); Directory.CreateDirectory(Cache);
        // A second process locks update.lock as a running launcher does; it signals with a line once it holds it.
        ProcessStartInfo start = new ProcessStartInfo("python3", "-c \"import fcntl, sys; f = open(sys.argv[1], 'a'); fcntl.lockf(f, fcntl.LOCK_EX, 1); print(); sys.stdin.read()\" " + Path.Combine(Cache, "update.lock"))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process holder = Process.Start(start))
        {
            holder.StandardOutput.ReadLine();
            Assert.Throws<IOException>(() => Apply());
            holder.StandardInput.Close(); holder.WaitForExit();
        }
        Assert.Empty(fetched);
        Assert.Equal(Updated, Apply());
    }
}
