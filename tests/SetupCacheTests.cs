/*
 * CleanupSetupCache removes the whole parent setup-cache folder, including other runs' folders
 * such as earlier. When the parent is not named setup-cache it throws RUNTIME_PATH and leaves the
 * folder untouched.
 */
using System.IO;
using Xunit;

public class SetupCacheTests {
    [Fact]
    public void CleanupRemovesTheWholeSetupCacheAndNothingElse() {
        string cache = Path.Combine(Scratch.Folder(), "setup-cache"), work = Path.Combine(cache, "this");
        Directory.CreateDirectory(Path.Combine(work, "package", "installer"));
        File.WriteAllText(Path.Combine(work, "install-result.json"), "{}");
        Directory.CreateDirectory(Path.Combine(cache, "earlier"));
        BootstrapCore.CleanupSetupCache(work);
        Assert.False(Directory.Exists(cache));
        string elsewhere = Path.Combine(Scratch.Folder(), "cache", "this");
        Directory.CreateDirectory(elsewhere);
        Assert.Equal("RUNTIME_PATH", Assert.Throws<SetupFailure>(() => BootstrapCore.CleanupSetupCache(elsewhere)).Message);
        Assert.True(Directory.Exists(elsewhere));
    }
}
