/*
 * Supports a setup bootstrapper that checks for a usable 64-bit interpreter, provisions a private
 * runtime and extracts a packaged app and its embedded shell executable. It then interprets the
 * installer's JSON result as user-facing text. Every check goes through Require, which throws
 * SetupFailure carrying a short code string, so callers see a single exception type. Child
 * processes started with track set record a pid|start-ticks marker file, which
 * SetupProcessStillRunning reads later to detect a setup run that is still alive. Downloads and
 * extracted payloads are bounded in size and time and verified against SHA-256 values before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Carries only a status code as its message; callers match on that code rather than on exception
/// types.
/// </summary>
internal sealed class SetupFailure : Exception {
 internal SetupFailure(string code) : base(code) {}
}
internal static class BootstrapCore {
 /// <summary>
 /// Returns lowercase hex with dashes stripped, 64 characters, so it compares directly with
 /// expected hash strings such as sha256 in DownloadPython.
 /// </summary>
 internal static string Hash(byte[] value) { using(SHA256 algorithm=SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(value)).Replace("-","").ToLowerInvariant(); }
 internal static void Require(bool value,string code) { if(!value) throw new SetupFailure(code); }
 /// <summary>
 /// Quotes one argument for the Windows command-line parser: backslashes count only when they
 /// precede a quote or the closing quote. For example, a\"b becomes "a\\\"b", because the one
 /// pending slash doubles and a third escapes the quote. A trailing C:\dir\ becomes "C:\dir\\".
 /// </summary>
 internal static string Quote(string value) {
  StringBuilder builder=new StringBuilder("\""); int slashes=0;
  foreach(char item in value) { if(item=='\\') slashes++; else { if(item=='"') {builder.Append('\\',slashes*2+1); builder.Append(item);} else {builder.Append('\\',slashes);builder.Append(item);} slashes=0; } }
  builder.Append('\\',slashes*2); return builder.Append('"').ToString();
 }
 static string RunningFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANREVO","setup-running.txt"); } }
 /// <summary>
 /// The marker holds pid|UTC start ticks; matching the start time as well as the pid keeps a reused
 /// pid from looking like the old setup. GetProcessById throws ArgumentException when no such
 /// process exists, which means not running; any other read or parse error is treated as unknown
 /// state and thrown.
 /// </summary>
 internal static bool SetupProcessStillRunning() {
  if(!File.Exists(RunningFile)) return false;
  try { string[] fields=File.ReadAllText(RunningFile).Split('|'); using(Process process=Process.GetProcessById(int.Parse(fields[0]))) return !process.HasExited && process.StartTime.ToUniversalTime().Ticks==long.Parse(fields[1]); }
  catch(ArgumentException) { return false; } catch { throw new SetupFailure("PREVIOUS_SETUP_STATE_UNREADABLE"); }
 }
 /// <summary>
 /// Returns the exit code or throws PROCESS_STILL_RUNNING after timeoutSeconds. Python environment
 /// variables are stripped and user site-packages disabled so the child interpreter ignores
 /// per-user configuration.
 /// </summary>
 internal static int Run(string program,string arguments,string cwd,int timeoutSeconds,bool track=false) {
  ProcessStartInfo start=new ProcessStartInfo(program,arguments){WorkingDirectory=cwd,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true};
  foreach(string name in new string[]{"PYTHONPATH","PYTHONHOME","PYTHONSTARTUP","PYTHONUSERBASE","__PYVENV_LAUNCHER__"}) start.EnvironmentVariables.Remove(name);
  start.EnvironmentVariables["PYTHONNOUSERSITE"]="1";
  using(Process process=Process.Start(start)) {
   string marker=process.Id.ToString()+"|"+process.StartTime.ToUniversalTime().Ticks.ToString();
   // Written only when track is set; the file is removed after exit only if it still holds this
   // run's marker, so a newer run's marker is left in place.
   if(track) { Directory.CreateDirectory(Path.GetDirectoryName(RunningFile)); File.WriteAllText(RunningFile,marker); }
   // Output and error are read and discarded asynchronously so full pipe buffers cannot stall the
   // child before WaitForExit returns.
   process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
   process.BeginOutputReadLine(); process.BeginErrorReadLine();
   if(!process.WaitForExit(timeoutSeconds*1000)) throw new SetupFailure("PROCESS_STILL_RUNNING");
   if(track && File.ReadAllText(RunningFile)==marker) File.Delete(RunningFile);
   return process.ExitCode;
  }
 }
 /// <summary>
 /// Accepts an interpreter only if, in isolated mode within 20 seconds, it can create and destroy a
 /// hidden Tk window, is version 3.12 or 3.13, and has 8-byte pointers. Any exception, including a
 /// timeout, yields false.
 /// </summary>
 internal static bool Probe(string python) {
  if(!File.Exists(python)) return false;
  try { return Run(python,"-I -c "+Quote("import sys,tkinter,venv,struct; r=tkinter.Tk(); r.withdraw(); r.update_idletasks(); r.destroy(); sys.exit(not ((3,12)<=sys.version_info[:2]<(3,14) and struct.calcsize('P')==8))"),Path.GetDirectoryName(python),20)==0; }
  catch { return false; }
 }
 /// <summary>
 /// Validates every entry before writing anything, so a bad archive leaves no partial folder.
 /// Entries must sit under folder/ and contain no backslash, colon, /../ or /./ segment. They must
 /// resolve inside destination, be unique ignoring case, and not be symbolic links. The archive may
 /// hold at most 2000 entries totalling at most 100 MiB uncompressed.
 /// </summary>
 internal static void Extract(byte[] payload,string destination,string folder){
  string root=Path.GetFullPath(destination)+Path.DirectorySeparatorChar;
  Require(!Directory.Exists(destination),"EXTRACTION_EXISTS");
  using(ZipArchive archive=new ZipArchive(new MemoryStream(payload),ZipArchiveMode.Read)) {
   HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0; string full;
   foreach(ZipArchiveEntry entry in archive.Entries){
    Require(entry.FullName.StartsWith(folder+"/",StringComparison.Ordinal) && !entry.FullName.Contains("\\") && !entry.FullName.Contains(":") && !entry.FullName.Contains("/../") && !entry.FullName.Contains("/./"),"PACKAGE_PATH");
    full=Path.GetFullPath(Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
    Require(full.StartsWith(root,StringComparison.OrdinalIgnoreCase) && names.Add(full),"PACKAGE_PATH");
    // The high 16 bits of ExternalAttributes hold the Unix mode; file type 0xA000 marks a symbolic
    // link.
    Require((entry.ExternalAttributes>>16&0xf000)!=0xa000,"PACKAGE_LINK"); total+=entry.Length;
    Require(total<=100*1024*1024 && archive.Entries.Count<=2000,"PACKAGE_SIZE");
   }
   Directory.CreateDirectory(destination);
   foreach(ZipArchiveEntry entry in archive.Entries){
    string path=Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar));
    // FileMode.CreateNew makes an existing file at the path fail the extraction rather than be
    // overwritten.
    Directory.CreateDirectory(Path.GetDirectoryName(path)); using(Stream source=entry.Open()) using(FileStream target=new FileStream(path,FileMode.CreateNew)) source.CopyTo(target);
   }
  }
 }
 internal static string RuntimeArguments(string target,bool repair=false) { return (repair ? "/repair " : "")+"/quiet /norestart InstallAllUsers=0 TargetDir="+Quote(target)+" Include_launcher=0 InstallLauncherAllUsers=0 AssociateFiles=0 PrependPath=0 AppendPath=0 Shortcuts=0 Include_pip=1 Include_tcltk=1 Include_test=0 Include_doc=0 Include_dev=0 Include_tools=0 Include_symbols=0 Include_debug=0 CompileAll=0"; }
 /// <summary>
 /// Throws if a foreign runtime is present, or if the target folder or a registration exists
 /// without ownership. Otherwise it returns true only when the runtime is both registered and
 /// owned, and false for a fresh install.
 /// </summary>
 internal static bool RuntimeMayInstall(bool foreign313,bool targetExists,bool owned,bool registered313) { Require(!foreign313,"EXISTING_RUNTIME_CONFLICT"); Require((!targetExists && !registered313) || owned,"PRIVATE_RUNTIME_INCOMPLETE"); return registered313 ? owned : false; }
 /// <summary>
 /// Parses at most 4096 characters of installer JSON. A FAILED status rethrows its code if it is in
 /// the known list, otherwise APP_INSTALL_FAILED. Success requires exit code 0, INSTALLED, allowed
 /// native and shortcut values and a boolean launched. The Korean message is then assembled from
 /// those fields plus the optional schedule, startMenu and postInstall keys.
 /// </summary>
 internal static string CompletionMessage(string raw,int exitCode) {
  Require(raw.Length<=4096,"INSTALL_RESULT_INVALID"); Dictionary<string,object> result;
  try { result=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw); } catch { throw new SetupFailure("INSTALL_RESULT_INVALID"); }
  Require(result!=null && result.ContainsKey("status"),"INSTALL_RESULT_INVALID");
  if((result["status"] as string)=="FAILED") {
   HashSet<string> known=new HashSet<string>{"PACKAGE_KIND","PACKAGE_DAMAGED","OTHER_INSTALL","TARGET_NOT_EMPTY","PYTHON_SETUP","INSTALL_CLOSE_REQUIRED","INSTALL_STATE_UNKNOWN","UPDATE_UNFINISHED_WORK","UPDATE_STATE_UNKNOWN","APP_KEPT_OTHER","INSTALL_UNINSTALLING","INSTALL_UPDATE_PENDING","INSTALL_STOP_REFUSED","CANCELLED","NEEDS_DECISION","NATIVE_HOST_EXTENSION","NATIVE_HOST_FILES","NATIVE_HOST_CONNECTION","NATIVE_HOST_REGISTRATION","NATIVE_HOST_CHANGED","NATIVE_HOST_PATH","INSTALL_FAILED","INSTALL_IO_FAILED"};
   string code=result.ContainsKey("code") ? result["code"] as string : null; throw new SetupFailure(code!=null && known.Contains(code) ? code : "APP_INSTALL_FAILED");
  }
  Require(exitCode==0 && (result["status"] as string)=="INSTALLED" && result.ContainsKey("native") && result.ContainsKey("shortcut") && result.ContainsKey("launched") && result["launched"] is bool,"INSTALL_RESULT_INVALID");
  string native=result["native"] as string,shortcut=result["shortcut"] as string;
  Require(new HashSet<string>{"REGISTERED","NATIVE_HOST_KEPT_OTHER"}.Contains(native),"INSTALL_RESULT_INVALID");
  Require(new HashSet<string>{"CREATED","KEPT_OTHER","FAILED"}.Contains(shortcut),"INSTALL_RESULT_INVALID");
  string message=(bool)result["launched"]?"설치를 마쳤어요. 열린 셀로나에서 로그인해 주세요.":"설치를 마쳤어요. 셀로나를 열어 로그인해 주세요.";
  message += shortcut=="CREATED"?"\n바탕화면의 셀로나 아이콘으로 다시 열 수 있어요.":shortcut=="KEPT_OTHER"?"\n기존 바로가기는 그대로 뒀어요. 지금 열린 셀로나를 사용해 주세요.":"\n바로가기를 만들지 못했어요. 지금 열린 셀로나를 사용하고 담당자에게 알려 주세요.";
  if(native=="NATIVE_HOST_KEPT_OTHER") message += "\n기존 Chrome 연결은 보존했어요. 첫 연결 확인 때 함께 바꿔요.";
  if(result.ContainsKey("schedule")) {
   string schedule=result["schedule"] as string;
   Require(new HashSet<string>{"OFF","RESTORED","NOTICE"}.Contains(schedule),"INSTALL_RESULT_INVALID");
   if(schedule=="NOTICE") message += "\n자동 실행을 다시 켜 주세요";
  }
  if(result.ContainsKey("startMenu") && (result["startMenu"] as string)=="FAILED") message += "\n시작 메뉴 바로가기를 만들지 못했어요. 바탕화면 바로가기로 열어 주세요.";
  if(result.ContainsKey("postInstall") && (result["postInstall"] as string)=="REPAIR_REQUIRED") message += "\n마무리 확인을 위해 설치 파일을 다시 실행해 주세요.";
  return message;
 }
 /// <summary>
 /// Runs the full validation first so malformed results throw their specific codes. It then
 /// additionally requires that the app was launched and that no repair run is pending.
 /// </summary>
 internal static void RequireAutomaticCompletion(string raw,int exitCode) { CompletionMessage(raw,exitCode); Dictionary<string,object> result=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw); Require((bool)result["launched"] && (!result.ContainsKey("postInstall") || (result["postInstall"] as string)!="REPAIR_REQUIRED"),"APP_INSTALL_FAILED"); }
 internal static void ExtractShell(string package) {
  foreach(string entry in new string[]{"exe","json"}) {
   // Each embedded resource must exist and match its configured hash; the executable must also
   // match its exact size, and the record must be at most 16384 bytes.
   byte[] data; using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("Selona.Shell."+entry)) using(MemoryStream copy=new MemoryStream()) { Require(input!=null,"APP_SHELL_PAYLOAD"); input.CopyTo(copy); data=copy.ToArray(); }
   Require(Hash(data)==(entry=="exe"?BootstrapConfig.ShellSha256:BootstrapConfig.ShellRecordSha256),"APP_SHELL_PAYLOAD");
   Require(entry=="exe"?data.LongLength==BootstrapConfig.ShellSize:data.Length<=16384,"APP_SHELL_PAYLOAD");
   // PrivateRuntime.NoLinks is called on the target path before writing, and CreateNew refuses to
   // replace an existing file.
   string path=Path.Combine(package,"installer",entry=="exe"?"selona-shell.exe":"shell.json"); PrivateRuntime.NoLinks(path); using(FileStream output=new FileStream(path,FileMode.CreateNew)) output.Write(data,0,data.Length);
  }
 }
 /// <summary>
 /// Only four named installer parts from one fixed python.org URL are accepted, and redirects are
 /// disabled. The response must be 200 with a declared length between 1 byte and 60 MiB. The
 /// streamed byte count must stay within that limit and equal the declared length, and the saved
 /// file must hash to sha256.
 /// </summary>
 internal static async Task DownloadPython(string destination,string name,string url,string sha256) {
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  HashSet<string> allowed=new HashSet<string>{"core.msi","exe.msi","lib.msi","tcltk.msi"}; Require(allowed.Contains(name) && url=="https://www.python.org/ftp/python/3.13.16/amd64/"+name,"RUNTIME_SOURCE");
  HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(url)); request.AllowAutoRedirect=false; request.Timeout=60000; request.ReadWriteTimeout=60000;
  using(HttpWebResponse response=(HttpWebResponse)(await Bounded(request.GetResponseAsync(),request))) {
   Require(response.StatusCode==HttpStatusCode.OK && response.ContentLength>0 && response.ContentLength<60L*1024*1024,"RUNTIME_DOWNLOAD");
   using(Stream input=response.GetResponseStream()) using(FileStream output=new FileStream(destination,FileMode.CreateNew)) {
    byte[] buffer=new byte[65536]; long total=0; int read;
    while((read=await Bounded(input.ReadAsync(buffer,0,buffer.Length),request))>0) { total+=read; Require(total<=60L*1024*1024,"RUNTIME_DOWNLOAD"); await output.WriteAsync(buffer,0,read); }
    Require(total==response.ContentLength,"RUNTIME_DOWNLOAD");
   }
  }
  Require(Hash(File.ReadAllBytes(destination))==sha256,"RUNTIME_HASH");
 }
 /// <summary>
 /// Caps each awaited network step at 60 seconds by racing it against a delay. On expiry it aborts
 /// the request and throws DOWNLOAD_TIMEOUT instead of waiting on the pending task.
 /// </summary>
 static async Task<T> Bounded<T>(Task<T> operation,HttpWebRequest request) {
  if(await Task.WhenAny(operation,Task.Delay(60000))!=operation){request.Abort();throw new SetupFailure("DOWNLOAD_TIMEOUT");}
  return await operation;
 }
 /// <summary>
 /// Always targets the fixed per-user runtime folder under local application data.
 /// </summary>
 internal static Task<string> EnsurePython(string work,Action<string> progress) {
  string destination=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANREVO","runtime","python313");
  return PrivateRuntime.Provision(work,destination,progress);
 }
 /// <summary>
 /// Deletes the parent of work, and only if that parent is named setup-cache. NoLinks is applied to
 /// the folder and every nested entry before the recursive delete.
 /// </summary>
 internal static void CleanupSetupCache(string work) {
  string full=Path.GetDirectoryName(Path.GetFullPath(work)); Require(Path.GetFileName(full)=="setup-cache","RUNTIME_PATH");
  PrivateRuntime.NoLinks(full); foreach(string entry in Directory.GetFileSystemEntries(full,"*",SearchOption.AllDirectories)) PrivateRuntime.NoLinks(entry); Directory.Delete(full,true);
 }
}
/// <summary>
/// Draws the label text centred both ways with ClearType grid fitting instead of the default Label
/// rendering.
/// </summary>
internal sealed class SetupText : Label { protected override void OnPaint(PaintEventArgs e) { e.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; using(SolidBrush brush=new SolidBrush(ForeColor)) using(StringFormat format=new StringFormat(){Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}) e.Graphics.DrawString(Text,Font,brush,ClientRectangle,format); } }
