/*
 * Returns a unique, not yet created path under the temp selona-tests folder.
 */
using System;
using System.IO;

internal static class Scratch {
    internal static string Folder() { return Path.Combine(Path.GetTempPath(), "selona-tests", Guid.NewGuid().ToString("N")); }
}
