using System;
using System.IO;
using Xunit;

public sealed class ApplyReleaseTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Cache { get { return Path.Combine(root, "Cache"); } }

    public void Dispose() { Directory.Delete(root, true); }

    [Fact]
    public void UnreachableFeedFailsAndLeavesNoStagingFolder()
    {
        IOException error = Assert.Throws<IOException>(() => Launcher.ApplyRelease(root, Cache, (leaf, file) => { throw new IOException("feed down"); }));
        Assert.Equal("feed down", error.Message);
        Assert.Empty(Directory.GetDirectories(Cache));
    }
}
