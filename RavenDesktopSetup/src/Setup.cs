using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
class Setup {
/// <summary>
/// The user's SID and the Local namespace keep each user's mutex and events apart from other users
/// and sessions.
/// </summary>
static readonly string Prefix = "Local\\RavenDesktop-" + new Func<string>(() => { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } })() + "-";
static EventWaitHandle shutdown;
/// <summary>
/// An abandoned mutex means the previous holder died, and ownership passes to this call, so it
/// counts as acquired.
/// </summary>
static bool Acquire(Mutex mutex){try{return mutex.WaitOne(0);}catch(AbandonedMutexException){return true;}}
[STAThread]
static void Main(string[] args){
int parent=Array.IndexOf(args,"--wait-parent");
// Gives the process that launched this copy up to 10 seconds to exit, and quits if it is still
// running; an ArgumentException means it has already gone.
if(parent>=0&&args.Length>parent+1){try{using(Process p=Process.GetProcessById(int.Parse(args[parent+1])))if(!p.WaitForExit(10000))return;}catch(ArgumentException){}}
Mutex mutex=new Mutex(false,Prefix+"Setup");
// With --lock-test, a held lock gives exit code 23 and no dialog.
try{if(!Acquire(mutex)){if(!args.Contains("--lock-test")){MessageBox.Show("Installazione o disinstallazione Raven gia aperta. Usa la finestra esistente.","Raven Desktop");return;}Environment.ExitCode=23;return;}
try{if(args.Length==2&&args[0]=="--lock-test"){File.WriteAllText(args[1],"locked");Thread.Sleep(3000);return;}Run(args);}finally{if(shutdown!=null)shutdown.Dispose();mutex.ReleaseMutex();}}finally{if(mutex!=null)mutex.Dispose();}
}
static void Run(string[] args){
Application.EnableVisualStyles(); try{
// Nothing is installed here: every required entry must exist (backslashes read as slashes), and
// any entry path containing ".." or rooted fails the check before PASS is written.
if(args.Length==2&&args[0]=="--verify-package"){using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){using(ZipArchive z=new ZipArchive(s,ZipArchiveMode.Read)){string[] required={"RavenDesktop.exe","extension-id.txt","LEGGIMI.txt","extension/manifest.json","extension/worker.js"};foreach(string requiredPath in required)if(!z.Entries.Any(e=>e.FullName.Replace('\\', '/')==requiredPath))throw new Exception("File pacchetto mancante: "+requiredPath);foreach(ZipArchiveEntry e in z.Entries)if(e.FullName.Contains("..")||Path.IsPathRooted(e.FullName))throw new Exception("Percorso pacchetto non valido");File.WriteAllText(args[1],"PASS: installer payload and safe paths; no installation or registry changes.");}}return;}
// Runs from a temp copy so the installed folder, including this executable, can be deleted; the
// copy waits for this process to exit first.
if(args.Contains("--uninstall-launch")){string temp=Path.Combine(Path.GetTempPath(),"RavenDesktop-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Application.ExecutablePath,temp);Process.Start(new ProcessStartInfo(temp,"--uninstall --wait-parent "+Process.GetCurrentProcess().Id){UseShellExecute=true});return;}
string dir=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RavenDesktop"));
// The path is recomputed and a junction or symlink is refused, so the recursive delete cannot
// reach outside the install folder.
if(args.Contains("--uninstall")){if(MessageBox.Show("Rimuovere Raven Desktop? Chiudi prima le sessioni Raven in Chrome.","Raven Desktop",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;EnsureStopped(dir); if(!string.Equals(dir,Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RavenDesktop")),StringComparison.OrdinalIgnoreCase)||(Directory.Exists(dir)&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0))throw new Exception("Percorso di rimozione non sicuro.");Registry.CurrentUser.DeleteSubKeyTree(@"Software\Google\Chrome\NativeMessagingHosts\it.raven.desktop",false);Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RavenDesktop",false);if(Directory.Exists(dir))Directory.Delete(dir,true);string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Raven Desktop.lnk");if(File.Exists(link))File.Delete(link);MessageBox.Show("Raven Desktop rimosso. Rimuovi anche l’estensione da Chrome.");return;}
if(MessageBox.Show("Installa Raven Desktop 0.1.4 beta per questo utente?\n\nNon abilita il controllo del PC. Mouse e tastiera richiederanno un consenso locale separato.\n\nDestinazione: "+dir,"Raven Desktop",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;
EnsureStopped(dir);Directory.CreateDirectory(dir);using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){using(ZipArchive z=new ZipArchive(s,ZipArchiveMode.Read))foreach(ZipArchiveEntry e in z.Entries){
 // Directory entries have an empty Name. The trailing separator in the prefix check stops a
 // sibling folder such as "RavenDesktop2" from passing.
 if(string.IsNullOrEmpty(e.Name))continue;string output=Path.GetFullPath(Path.Combine(dir,e.FullName));if(!output.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Percorso pacchetto non valido");Directory.CreateDirectory(Path.GetDirectoryName(output));using(Stream i=e.Open())using(FileStream fs=File.Create(output))i.CopyTo(fs);}}
// When already running from the installed copy, copying onto itself is skipped.
string setup=Path.Combine(dir,"RavenDesktopSetup.exe");if(!string.Equals(Application.ExecutablePath,setup,StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,setup,true);
string id=File.ReadAllText(Path.Combine(dir,"extension-id.txt")).Trim();
// Backslashes are doubled because the path is embedded in a JSON string.
string path=Path.Combine(dir,"RavenDesktop.exe").Replace("\\","\\\\");
string manifest="{\"name\":\"it.raven.desktop\",\"description\":\"Raven Desktop 0.1.4\",\"path\":\""+path+"\",\"type\":\"stdio\",\"allowed_origins\":[\"chrome-extension://"+id+"/\"]}";
string manifestPath=Path.Combine(dir,"native-host.json");File.WriteAllText(manifestPath,manifest);
using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\it.raven.desktop"))key.SetValue("",manifestPath);
using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RavenDesktop")){key.SetValue("DisplayName","Raven Desktop");key.SetValue("DisplayVersion","0.1.4");key.SetValue("Publisher","Raven locale");key.SetValue("InstallLocation",dir);key.SetValue("UninstallString","\""+setup+"\" --uninstall-launch");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);}
CreateShortcut(dir);
MessageBox.Show("Installato.\n\nIn Chrome apri chrome://extensions, attiva Modalità sviluppatore e premi Carica estensione non pacchettizzata. Seleziona:\n"+Path.Combine(dir,"extension")+"\n\nPoi apri https://app.monitor-host.example e premi Osserva monitor.\n\nGuida: "+Path.Combine(dir,"LEGGIMI.txt"),"Raven Desktop");
}catch(Exception ex){MessageBox.Show(ex.Message,"Installazione Raven non completata",MessageBoxButtons.OK,MessageBoxIcon.Error); Environment.ExitCode=1;}
}
static void CreateShortcut(string dir){Type t=Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(t);string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Raven Desktop.lnk");object sc=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{link});Type st=sc.GetType();st.InvokeMember("TargetPath",BindingFlags.SetProperty,null,sc,new object[]{Path.Combine(dir,"RavenDesktop.exe")});st.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,sc,new object[]{dir});st.InvokeMember("Description",BindingFlags.SetProperty,null,sc,new object[]{"Raven Desktop - Stato e collegamenti"});st.InvokeMember("Save",BindingFlags.InvokeMethod,null,sc,null);Marshal.FinalReleaseComObject(sc);Marshal.FinalReleaseComObject(shell);}
static void EnsureStopped(string dir){
 // Manual reset keeps the event signalled for every running copy until this handle is disposed at
 // the end of Main.
 shutdown=new EventWaitHandle(true,EventResetMode.ManualReset,Prefix+"Shutdown");
 shutdown.Set();
 // The emergency stop is only signalled if a running copy created it.
 try{using(EventWaitHandle stop=EventWaitHandle.OpenExisting(Prefix+"EmergencyStop"))stop.Set();}catch(WaitHandleCannotBeOpenedException){}
 // 50 checks at 100 ms give running copies about 5 seconds to exit.
 for(int attempt=0;attempt<50;attempt++){
  bool running=false;
  foreach(Process p in Process.GetProcessesByName("RavenDesktop")){
   using(p){
    // Only copies under this folder count, and they are asked to close once; a process that has
    // already exited is skipped, and so is one whose module path is denied (another user's copy,
    // outside this user's folder), while any other unreadable module path aborts.
    try{if(p.MainModule.FileName.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){running=true;if(attempt==0)p.CloseMainWindow();}}
    catch(InvalidOperationException){}
    catch(Win32Exception ex){if(ex.NativeErrorCode!=5)throw new Exception("Impossibile verificare Raven Desktop: chiudilo prima di continuare.");}
   }
  }
  if(!running)return;
  Thread.Sleep(100);
 }
 throw new Exception("Una versione precedente di Raven Desktop e ancora aperta. Chiudi le schede Raven in Chrome e la finestra di stato, poi riprova. Nessun processo e stato terminato forzatamente.");
}}
