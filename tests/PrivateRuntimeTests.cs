/*
 * Exercises the private Python runtime helpers. Ownership needs more than a manifest file.
 * Provision refuses an unowned target before reporting any progress. Downloads are limited to
 * expected MSI names over https. ensurepip must bundle a pip wheel. FileBelow rejects any relative
 * path that is not a plain path under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class PrivateRuntimeTests {
    [Fact]
    public async Task ProvisionRefusesAFolderItDoesNotOwnBeforeAnyDownload() {
        string target = Scratch.Folder();
        Directory.CreateDirectory(target);
        Assert.False(PrivateRuntime.Owned(target));
        // The manifest names the expected source hash, yet python.exe is absent, so the folder is
        // still not owned.
        File.WriteAllText(Path.Combine(target, "selona-runtime.json"), "{\"sourceSha256\":\"" + BootstrapConfig.PythonSha256 + "\",\"version\":\"3.12.10\",\"files\":{\"python.exe\":\"0\"}}");
        Assert.False(PrivateRuntime.Owned(target));
        var progress = new List<string>();
        // The empty progress list shows the refusal happened before any download or status line.
        Assert.Equal("PRIVATE_RUNTIME_INCOMPLETE", (await Assert.ThrowsAsync<SetupFailure>(() => PrivateRuntime.Provision(Scratch.Folder(), target, progress.Add))).Message);
        Assert.Empty(progress);
    }

    [Fact]
    public async Task DownloadPythonTakesOnlyPythonOrgsMsis() {
        string destination = Path.Combine(Path.GetTempPath(), "never.msi");
        // One source has a disallowed file name over https; the other has a valid name over plain
        // http. Both are refused and nothing is written.
        foreach (var source in new[] { new[] { "pip.msi", "https://www.python.org/ftp/python/3.13.16/amd64/pip.msi" }, new[] { "core.msi", "http://www.python.org/ftp/python/3.13.16/amd64/core.msi" } })
            Assert.Equal("RUNTIME_SOURCE", (await Assert.ThrowsAsync<SetupFailure>(() => BootstrapCore.DownloadPython(destination, source[0], source[1], ""))).Message);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void RequireEnsurepipWantsTheBundledPipWheel() {
        string target = Scratch.Folder(), bundled = Path.Combine(target, "Lib", "ensurepip", "_bundled");
        Directory.CreateDirectory(bundled);
        // A setuptools wheel alone does not satisfy the check; a pip-*.whl file must be present.
        File.WriteAllText(Path.Combine(bundled, "setuptools-80.0.0-py3-none-any.whl"), "");
        Assert.Equal("RUNTIME_ENSUREPIP", Assert.Throws<SetupFailure>(() => PrivateRuntime.RequireEnsurepip(target)).Message);
        File.WriteAllText(Path.Combine(bundled, "pip-25.2-py3-none-any.whl"), "");
        PrivateRuntime.RequireEnsurepip(target);
    }

    [Fact]
    public void FileBelowRefusesPathsOutsideTheRoot() {
        // Empty, absolute, parent-segment, dot-segment and drive-relative forms are all refused,
        // even ./python.exe, which would resolve inside the root.
        foreach (string relative in new[] { "", Path.GetFullPath("python.exe"), "Lib/../python.exe", "./python.exe", "C:python.exe" })
            Assert.Equal("RUNTIME_PATH", Assert.Throws<SetupFailure>(() => PrivateRuntime.FileBelow(Scratch.Folder(), relative)).Message);
    }
}
