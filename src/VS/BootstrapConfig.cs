/// <summary>
/// Holds the fixed values the runtime bootstrapper checks against: SHA-256 digests, a folder name,
/// a version string and a file size. PrivateRuntime writes the Python digest and version into its
/// manifest and later compares them, so a version change also needs new component URLs and digests.
/// </summary>
internal static class BootstrapConfig {
    internal const string PayloadSha256 = "86a732c5eabccc4fd5227194b728e2efb9d238ec517ab423f363977b52d24036";
    internal const string PayloadFolder = "SELONA_SETUP";
    internal const string PythonVersion = "3.13.16";
    internal const string PythonSha256 = "1da1b7934a8888d7156d4a86b893284f27e066001d2bc009338cb354ce2246e3";
    /// <summary>
    /// Each entry is {file name, download URL, SHA-256 digest}, read by index 0, 1 and 2.
    /// </summary>
    internal static readonly string[][] PythonComponents = new[] { new[] { "core.msi", "https://www.python.org/ftp/python/3.13.16/amd64/core.msi", "507599467fafc5e8783961bd76db6e5a206d58bc968f06728c8a3865fc7337af" }, new[] { "exe.msi", "https://www.python.org/ftp/python/3.13.16/amd64/exe.msi", "fa39afc12c0778464273167046d7755c93902ecbc2293682724fdb7023f07cca" }, new[] { "lib.msi", "https://www.python.org/ftp/python/3.13.16/amd64/lib.msi", "ee15c9b1cd71465a60f7a37cf0528e0446398ff94020c0075514c43ab0655d3f" }, new[] { "tcltk.msi", "https://www.python.org/ftp/python/3.13.16/amd64/tcltk.msi", "968fc0acb37c42439ae4cf96181ee2e8148a89a22707414d980f7a2a84c2e67b" } };
    internal const string ShellSha256 = "c626950d3413b2967cc2793407f9740eaf9d69b95620463ceb7b7092d15e25e9";
    internal const long ShellSize = 3482192;
    internal const string ShellRecordSha256 = "7caae3a7b8949e87c41c68def4ae3d72b04e57ee0783283b5b798ac7eab448a3";
}
