/*
 * Builds zip payloads in memory and checks that Extract unpacks the named top folder. It also
 * checks that Extract refuses an existing destination, paths outside that folder, symbolic-link
 * entries and oversized archives, without creating the refused destination. ExtractShell is
 * checked against a folder lacking release files.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

public class PayloadTests {
    private static byte[] Zip(Action<ZipArchive> fill) {
        using (var stream = new MemoryStream()) {
            // leaveOpen keeps the stream usable after the archive is disposed, and disposing first
            // is what writes the central directory before ToArray.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) fill(archive);
            return stream.ToArray();
        }
    }

    private static ZipArchiveEntry Add(ZipArchive archive, string name, string text = "") {
        ZipArchiveEntry entry = archive.CreateEntry(name);
        // Disposing the writer closes the entry, since Create mode allows only one open entry at a
        // time.
        using (var writer = new StreamWriter(entry.Open())) writer.Write(text);
        return entry;
    }

    [Fact]
    public void ExtractLandsThePackageFolderAndRefusesBadPayloads() {
        string root = Scratch.Folder(), good = Path.Combine(root, "good"), refused = Path.Combine(root, "refused");
        BootstrapCore.Extract(Zip(a => Add(a, "SELONA_SETUP/installer/install.py", "print(1)")), good, "SELONA_SETUP");
        Assert.Equal("print(1)", File.ReadAllText(Path.Combine(good, "SELONA_SETUP", "installer", "install.py")));
        Func<byte[], string, string> refusal = (zip, destination) => Assert.Throws<SetupFailure>(() => BootstrapCore.Extract(zip, destination, "SELONA_SETUP")).Message;
        // The earlier successful extraction already created good, so reusing it is refused.
        Assert.Equal("EXTRACTION_EXISTS", refusal(Zip(a => Add(a, "SELONA_SETUP/a")), good));
        Assert.Equal("PACKAGE_PATH", refusal(Zip(a => Add(a, "OTHER/a")), refused));
        Assert.Equal("PACKAGE_PATH", refusal(Zip(a => Add(a, "SELONA_SETUP/../a")), refused));
        // The upper 16 bits of ExternalAttributes hold a Unix mode, and this mode's file type is a
        // symbolic link.
        Assert.Equal("PACKAGE_LINK", refusal(Zip(a => Add(a, "SELONA_SETUP/a").ExternalAttributes = unchecked((int)0xA1FF0000)), refused));
        // The loop runs 0 through 2000 inclusive, which is 2001 entries.
        Assert.Equal("PACKAGE_SIZE", refusal(Zip(a => { for (int i = 0; i <= 2000; i++) Add(a, "SELONA_SETUP/" + i); }), refused));
        // None of the refusals create the destination folder.
        Assert.False(Directory.Exists(refused));
    }

    [Fact]
    public void ExtractShellRefusesWithoutTheReleaseFiles() {
        Assert.Equal("APP_SHELL_PAYLOAD", Assert.Throws<SetupFailure>(() => BootstrapCore.ExtractShell(Scratch.Folder())).Message);
    }
}
