/*
 * Builds a private Python runtime from installer packages and records which files belong to it.
 * Provision downloads the component MSIs and verifies their hashes, then unpacks each one with
 * msi.dll queries and expand.exe into a staging folder. It checks the staged interpreter, writes a
 * manifest of file hashes, and moves the folder into place. Later runs reuse the target only when
 * Owned confirms every listed file and Ready confirms the interpreter. Path checks run before
 * files are written or trusted, and failures go through Require with a short code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class PrivateRuntime {
    private static void Require(bool value, string code) { BootstrapCore.Require(value, code); }
    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabase")]
    private static extern uint MsiOpenDatabase(string path, IntPtr mode, out uint db);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseOpenView")]
    private static extern uint MsiDatabaseOpenView(uint db, string sql, out uint view);
    [DllImport("msi.dll", EntryPoint = "MsiViewExecute")]
    private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll", EntryPoint = "MsiViewFetch")]
    private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordGetString")]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordReadStream")]
    private static extern uint MsiRecordReadStream(uint record, uint field, byte[] value, ref uint length);
    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle")]
    private static extern uint MsiCloseHandle(uint handle);
    private static string Field(uint record, uint field) {
        // The size is passed in characters without the terminator, so the builder gets one extra
        // slot.
        uint size = 32767; var text = new StringBuilder((int)size + 1);
        Require(MsiRecordGetString(record, field, text, ref size) == 0, "RUNTIME_MSI"); return text.ToString();
    }
    /// <summary>
    /// Each fetched row handle is closed after consume returns or throws, and the view handle is
    /// closed on every exit.
    /// </summary>
    private static void Rows(uint db, string sql, Action<uint> consume) {
        uint view; Require(MsiDatabaseOpenView(db, sql, out view) == 0, "RUNTIME_MSI");
        try {
            Require(MsiViewExecute(view, 0) == 0, "RUNTIME_MSI");
            uint row, status;
            while ((status = MsiViewFetch(view, out row)) == 0) { try { consume(row); } finally { MsiCloseHandle(row); } }
            // A fetch loop ends normally only with ERROR_NO_MORE_ITEMS (259); any other status
            // means the query failed partway.
            Require(status == 259, "RUNTIME_MSI");
        } finally { MsiCloseHandle(view); }
    }
    internal static string FileBelow(string root, string relative) {
        // Rejects empty, rooted or drive-qualified paths, then rejects ".", ".." and empty
        // segments after normalising slashes. The final prefix test catches anything that still
        // resolves outside root, e.g. root C:\a rejects a result of C:\ab\x.
        Require(!string.IsNullOrWhiteSpace(relative) && !Path.IsPathRooted(relative) && !relative.Contains(":"), "RUNTIME_PATH");
        string slash = relative.Replace('/', '\\');
        foreach (string part in slash.Split('\\')) Require(part != ".." && part != "." && part != "", "RUNTIME_PATH");
        string path = Path.GetFullPath(Path.Combine(root, relative));
        Require(path.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase), "RUNTIME_PATH");
        return path;
    }
    internal static void NoLinks(string path) {
        // Walks from the path up to the drive root, and fails if any existing level is a reparse
        // point such as a junction or symlink.
        var current = new DirectoryInfo(Path.GetFullPath(path));
        while (current != null) {
            if (Directory.Exists(current.FullName) || File.Exists(current.FullName))
                Require((File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) == 0, "RUNTIME_PATH");
            current = current.Parent;
        }
    }
    /// <summary>
    /// MSI names may be "short|long"; the long form is kept, e.g. "PYTHON~1.EXE|python.exe" gives
    /// "python.exe".
    /// </summary>
    private static string LongName(string value) { return value.Contains("|") ? value.Substring(value.IndexOf('|') + 1) : value; }
    private static string DirectoryName(string key, Dictionary<string, string[]> dirs, HashSet<string> seen) {
        // The seen set stops cycles in Directory_Parent. TARGETDIR must still be a row, because
        // the check comes before the root test.
        Require(seen.Add(key) && dirs.ContainsKey(key), "RUNTIME_MSI"); var row = dirs[key];
        if (key == "TARGETDIR") return "";
        // DefaultDir may be "target:source", so only the target part is used; "." means the
        // directory adds no name to its parent.
        string name = LongName(row[1].Split(':')[0]), parent = DirectoryName(row[0], dirs, seen);
        return name == "." ? parent : (parent == "" ? name : Path.Combine(parent, name));
    }
    private static void ExtractMsi(string msi, string scratch, string target) {
        uint db; Require(MsiOpenDatabase(msi, IntPtr.Zero, out db) == 0, "RUNTIME_MSI");
        try {
            var dirs = new Dictionary<string, string[]>(); var components = new Dictionary<string, string>();
            Rows(db, "SELECT `Directory`, `Directory_Parent`, `DefaultDir` FROM `Directory`", row => dirs.Add(Field(row, 1), new[] { Field(row, 2), Field(row, 3) }));
            Rows(db, "SELECT `Component`, `Directory_` FROM `Component`", row => components.Add(Field(row, 1), Field(row, 2)));
            string cabinets = Path.Combine(scratch, "cabinets"), files = Path.Combine(scratch, "files");
            Directory.CreateDirectory(cabinets); Directory.CreateDirectory(files);
            int count = 0;
            Rows(db, "SELECT `Cabinet` FROM `Media`", media => {
                string name = Field(media, 1); Require(name.StartsWith("#"), "RUNTIME_CABINET"); name = name.Substring(1);
                // The counter keeps cabinet names unique within this MSI. A quote in the stream
                // name is refused because the name is spliced into the next SQL string.
                string cab = FileBelow(cabinets, "payload-" + (count++) + ".cab"); Require(!name.Contains("'"), "RUNTIME_CABINET");
                bool found = false;
                Rows(db, "SELECT `Data` FROM `_Streams` WHERE `Name`='" + name + "'", stream => {
                    Require(!found, "RUNTIME_CABINET"); found = true;
                    // CreateNew fails rather than overwriting a cabinet left in scratch.
                    using (var output = new FileStream(cab, FileMode.CreateNew)) {
                        var buffer = new byte[65536];
                        // Reads chunks until a call returns zero bytes.
                        while (true) { uint length = (uint)buffer.Length; Require(MsiRecordReadStream(stream, 1, buffer, ref length) == 0, "RUNTIME_MSI"); output.Write(buffer, 0, (int)length); if (length == 0) break; }
                    }
                });
                Require(found, "RUNTIME_CABINET");
                string expand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
                // Expands every file in the cabinet into the shared files folder. The File pass
                // below finds each one by its File key.
                Require(BootstrapCore.Run(expand, "-r -F:* " + BootstrapCore.Quote(cab) + " " + BootstrapCore.Quote(files), scratch, 120, false) == 0, "RUNTIME_EXPAND");
            });
            // An MSI that lists no cabinets is treated as broken.
            Require(count > 0, "RUNTIME_CABINET");
            Rows(db, "SELECT `File`, `Component_`, `FileName`, `FileSize` FROM `File`", row => {
                string file = Field(row, 1), component = Field(row, 2);
                Require(components.ContainsKey(component), "RUNTIME_MSI");
                string relative = DirectoryName(components[component], dirs, new HashSet<string>());
                relative = relative == "" ? LongName(Field(row, 3)) : Path.Combine(relative, LongName(Field(row, 3)));
                string destination = FileBelow(target, relative), source = FileBelow(files, file);
                // Each extracted file must exist and match the size the File table records.
                Require(File.Exists(source) && new FileInfo(source).Length == long.Parse(Field(row, 4)), "RUNTIME_EXTRACT");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // Several packages may place the same path. This is allowed only when the contents
                // hash equal; the first copy stays.
                if (File.Exists(destination)) Require(BootstrapCore.Hash(File.ReadAllBytes(destination)) == BootstrapCore.Hash(File.ReadAllBytes(source)), "RUNTIME_DUPLICATE");
                else File.Copy(source, destination);
            });
        } finally { MsiCloseHandle(db); }
    }
    internal static void Extract(string source, string scratch, string target) {
        // Extraction only fills a fresh target, so stale files cannot mix into the result.
        NoLinks(target); Require(!Directory.Exists(target), "RUNTIME_TARGET_EXISTS");
        foreach (string component in new[] { "core", "exe", "lib", "tcltk" }) {
            string msi = Path.Combine(source, component + ".msi"); Require(File.Exists(msi), "RUNTIME_COMPONENT_MISSING");
            // Each package gets its own scratch subfolder, so cabinet names restart at payload-0
            // without clashing.
            ExtractMsi(msi, Path.Combine(scratch, component), target);
        }
    }
    private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }
    /// <summary>
    /// Returns false for a missing or unreadable manifest, a digest or version mismatch, or any
    /// missing or changed file. SetupFailure from the path checks is rethrown rather than turned
    /// into false.
    /// </summary>
    internal static bool Owned(string target) {
        NoLinks(target); string path = Path.Combine(target, "selona-runtime.json"); if (!File.Exists(path)) return false;
        try {
            var manifest = Serializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if ((string)manifest["sourceSha256"] != BootstrapConfig.PythonSha256
                || (string)manifest["version"] != BootstrapConfig.PythonVersion) return false;
            var files = (Dictionary<string, object>)manifest["files"];
            foreach (var file in files) {
                string child = FileBelow(target, file.Key); NoLinks(child);
                if (!File.Exists(child) || BootstrapCore.Hash(File.ReadAllBytes(child)) != (string)file.Value) return false;
            }
            // Even a fully matching manifest must list the interpreter executables and core DLL.
            return files.ContainsKey("python.exe") && files.ContainsKey("pythonw.exe") && files.ContainsKey("python313.dll");
        } catch (SetupFailure) { throw; } catch { return false; }
    }
    internal static void ValidateComponents(string source) {
        foreach (var item in BootstrapConfig.PythonComponents) {
            string file = FileBelow(source, item[0]); NoLinks(file);
            Require(File.Exists(file), "RUNTIME_COMPONENT_MISSING");
            Require(BootstrapCore.Hash(File.ReadAllBytes(file)) == item[2], "RUNTIME_HASH");
        }
    }
    internal static void WriteOwnership(string target) {
        var files = new Dictionary<string, string>();
        foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories)) {
            // Keys are paths relative to target, which must have no trailing separator. Bytecode
            // caches are left out, since they may appear after Python runs.
            if (!file.Contains("\\__pycache__\\") && !file.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase)) files.Add(file.Substring(target.Length + 1), BootstrapCore.Hash(File.ReadAllBytes(file)));
        }
        var manifest = new Dictionary<string, object> { { "sourceSha256", BootstrapConfig.PythonSha256 }, { "version", BootstrapConfig.PythonVersion }, { "files", files } };
        File.WriteAllText(Path.Combine(target, "selona-runtime.json"), Serializer().Serialize(manifest));
    }
    internal static void RequireEnsurepip(string target) {
        string bundled = Path.Combine(target, "Lib", "ensurepip", "_bundled");
        Require(Directory.Exists(bundled) && Directory.GetFiles(bundled, "pip-*.whl").Length > 0, "RUNTIME_ENSUREPIP");
    }
    private static bool Ready(string python) {
        if (!BootstrapCore.Probe(python)) return false;
        string root = Path.GetDirectoryName(python);
        // Asserts the exact version and that both prefixes resolve to the folder holding
        // python.exe. A copy that reports a different home therefore fails. -I isolates it from
        // user settings, and -B avoids writing bytecode.
        string script = "import sys;from pathlib import Path;assert sys.version_info[:3]==(3,13,16);assert Path(sys.base_prefix).resolve()==Path(sys.argv[1]).resolve();assert Path(sys.prefix).resolve()==Path(sys.argv[1]).resolve()";
        return BootstrapCore.Run(python, "-I -B -c " + BootstrapCore.Quote(script) + " " + BootstrapCore.Quote(root), root, 20, false) == 0;
    }
    internal static async Task<string> Provision(string work, string target, Action<string> progress) {
        string python = Path.Combine(target, "python.exe"); NoLinks(target);
        // An existing runtime is reused only if its manifest and interpreter both check out.
        if (Owned(target) && Ready(python)) return python;
        // A target that exists but fails those checks is not overwritten; setup stops instead.
        Require(!Directory.Exists(target), "PRIVATE_RUNTIME_INCOMPLETE");
        progress("셀로나 전용 실행 환경을 준비하고 있어요. 기존 프로그램은 바꾸지 않아요.");
        string cache = Path.Combine(work, "runtime-msi"); Directory.CreateDirectory(cache);
        // Digests are passed to the download, and all packages are checked again together before
        // extraction.
        foreach (var item in BootstrapConfig.PythonComponents) await BootstrapCore.DownloadPython(Path.Combine(cache, item[0]), item[0], item[1], item[2]);
        ValidateComponents(cache); string staged = Path.Combine(work, "runtime-extracted");
        Extract(cache, Path.Combine(work, "runtime-scratch"), staged); RequireEnsurepip(staged);
        // The staged interpreter is tested before the manifest is written, so a runtime that fails
        // to start never gets a manifest.
        Require(Ready(Path.Combine(staged, "python.exe")), "RUNTIME_NOT_READY");
        // Links are checked again just before the move. Directory.Move needs the target to be
        // absent, and only the parent is created.
        WriteOwnership(staged); Directory.CreateDirectory(Path.GetDirectoryName(target)); NoLinks(target); Directory.Move(staged, target);
        // Re-runs both checks at the final location, because Ready compares prefixes to the folder
        // actually in use.
        Require(Owned(target) && Ready(python), "RUNTIME_NOT_READY");
        return python;
    }
}
