/*
 * Installs, updates and removes a per-user background agent executable that is embedded as a
 * manifest resource. Package checks the embedded bytes against a fixed SHA-256 digest and writes
 * them to a staged file, which it runs with --check. It stops a running agent only after that
 * agent's local health endpoint reports it is idle. It then swaps the files, writes shortcuts and
 * an uninstall registry entry, and rolls back on failure. SetupWindow is the form that reports
 * reachable physical printers, and Main routes --check, --uninstall or the window under a
 * per-session mutex.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VellaTec {
 public static class Package {
  public const string Version = "2.2.0";
  /// <summary>
  /// Lowercase hex digest that the embedded bytes must match; Hash returns the same format, so
  /// Payload can compare them as plain strings.
  /// </summary>
  public const string AgentHash = "751c0d22b939199a8041501424aece7415956611c6e6d7ce50a7643b87e4fccd";
  /// <summary>
  /// Recomputed on each access. The agent files, the copied uninstaller and the shortcuts' working
  /// directory all live under this per-user folder.
  /// </summary>
  public static string Destination { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JalreLor"); } }
  /// <summary>
  /// BitConverter yields text like "AB-CD"; removing the dashes and lowercasing gives "abcd", the
  /// format AgentHash uses.
  /// </summary>
  public static string Hash(byte[] data){using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-",string.Empty).ToLowerInvariant();}
  public static byte[] Payload(){
   using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Miletor.Agent")){
    // A missing resource throws here. So does one under 1024 bytes or over 20,000,000 bytes,
    // before anything is copied into memory.
    if(stream==null || stream.Length<1024 || stream.Length>20000000) throw new Exception("Kurulum içeriği eksik veya geçersiz.");
    using(MemoryStream ms=new MemoryStream()){ stream.CopyTo(ms); byte[] data=ms.ToArray(); if(Hash(data)!=AgentHash) throw new Exception("Kurulum dosyasının bütünlüğü doğrulanamadı."); return data; }
   }
  }
  public static void ShortCut(string path,string target,string arguments){
   // Late-binds the WScript.Shell COM object, so no interop reference is needed. The object that
   // CreateShortcut returns reaches disk only when Save is called.
   object shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); object item=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path}); Type type=item.GetType();
   // Each pair holds a property name and its value, set by reflection; the icon is taken from
   // index 0 of the target executable.
   foreach(var value in new object[][]{new object[]{"TargetPath",target},new object[]{"Arguments",arguments},new object[]{"WorkingDirectory",Destination},new object[]{"Description","Miletor Yazdırma"},new object[]{"IconLocation",target+",0"}}) type.InvokeMember((string)value[0],BindingFlags.SetProperty,null,item,new object[]{value[1]});
   type.InvokeMember("Save",BindingFlags.InvokeMethod,null,item,null);
  }
  public static void StopAgent(){
   // A process may be stopped only if it runs from exactly this path, compared without regard to
   // case.
   string expected=Path.GetFullPath(Path.Combine(Destination,"JalreLor.exe"));
   foreach(Process process in Process.GetProcessesByName("JalreLor")) using(process){
    // If MainModule cannot be read, the install stops rather than kill a process whose location is
    // unknown.
    string actual; try{ actual=Path.GetFullPath(process.MainModule.FileName); }catch{ throw new Exception("Açık Miletor uygulamasının konumu doğrulanamadı. Kurulum durduruldu."); }
    if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase)) throw new Exception("Başka klasörden çalışan Miletor uygulaması var. Önce onu kapatın.");
    try{
     // Asks the running agent's local health endpoint, with a 3-second timeout and no proxy,
     // whether it may be stopped, so that a print in progress is not cut off.
     HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:17465/health"); request.Timeout=3000; request.ReadWriteTimeout=3000; request.Proxy=null; request.Headers.Add("Origin","https://miletor.tr");
     // The body must name JalreLor and must not report "busy":true. Otherwise the empty
     // exception is caught and rethrown with the user message.
     using(WebResponse response=request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream())){ string body=reader.ReadToEnd(); if(!body.Contains("JalreLor") || body.Contains("\"busy\":true")) throw new Exception(); }
    }catch{ throw new Exception("Miletor meşgul veya yanıt vermiyor. Açık baskının bitmesini bekleyip tekrar deneyin; kurulu uygulama değiştirilmedi.");}
    // Kill is reached only after the health check passed; a process still alive after 10 seconds
    // aborts the install.
    process.Kill(); if(!process.WaitForExit(10000)) throw new Exception("Eski uygulama kapatılamadı.");
   }
  }
  /// <summary>
  /// The order of steps matters. The new binary is verified before anything running is stopped, and
  /// the live copy is backed up before it is overwritten, so the catch block can restore it.
  /// </summary>
  public static void Install(){
   byte[] agent=Payload(); Directory.CreateDirectory(Destination);
   string staged=Path.Combine(Destination,"JalreLor.new.exe"), live=Path.Combine(Destination,"JalreLor.exe"), backup=Path.Combine(Destination,"JalreLor.previous.exe"); File.WriteAllBytes(staged,agent);
   // The staged copy must exit with code 0 within 20 seconds. On timeout it is killed and the
   // install stops, leaving the current agent untouched.
   using(Process check=Process.Start(new ProcessStartInfo(staged,"--check"){UseShellExecute=false,CreateNoWindow=true})){ if(!check.WaitForExit(20000)){check.Kill();throw new Exception("Uygulama kontrolü zaman aşımına uğradı.");}
   if(check.ExitCode!=0)throw new Exception("Uygulama kontrolü geçmedi. .NET Framework 4.8 ve Windows 10/11 gereklidir."); }
   // StopAgent runs only after the check, so a failed check never stops the working agent.
   StopAgent(); bool wasInstalled=File.Exists(live); if(wasInstalled) File.Copy(live,backup,true);
   try{
    File.Copy(staged,live,true); File.Delete(staged);
    // The installer copies itself into the folder as the uninstaller, unless it is already running
    // from that path.
    string uninstaller=Path.Combine(Destination,"VellaTec.exe"); string current=Assembly.GetExecutingAssembly().Location; if(!string.Equals(Path.GetFullPath(current),Path.GetFullPath(uninstaller),StringComparison.OrdinalIgnoreCase)) File.Copy(current,uninstaller,true);
    // The Startup shortcut launches the agent with --background at logon; the desktop shortcut
    // starts it with no arguments.
    ShortCut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"Miletor Yazdirma.lnk"),live,"--background");
    ShortCut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Miletor Yazdirma.lnk"),live,string.Empty);
    // A per-user uninstall entry. UninstallString quotes the path and passes --uninstall, which
    // Main handles.
    using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalreLor")){
     key.SetValue("DisplayName","Miletor Yazdırma");key.SetValue("DisplayVersion",Version);key.SetValue("Publisher","Miletor");key.SetValue("InstallLocation",Destination);key.SetValue("DisplayIcon",live);key.SetValue("UninstallString","\""+uninstaller+"\" --uninstall");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
    }
    // The backup is deleted only after the new agent has been started.
    using(Process.Start(live)){} if(File.Exists(backup)) File.Delete(backup);
   }catch{
    // On an update, the previous binary is restored and a restart is attempted, with start
    // failures ignored. On a fresh install, the new live copy is deleted. Either way the original
    // exception is rethrown.
    if(wasInstalled && File.Exists(backup)){File.Copy(backup,live,true);try{using(Process.Start(live)){}}catch{}}
    else if(!wasInstalled && File.Exists(live))File.Delete(live);
    throw;
   }
  }
  public static void Uninstall(){
   // Stopping the agent first lets its executable be deleted. If the agent is busy this throws,
   // and nothing is removed.
   StopAgent();
   string[] shortcuts={Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"Miletor Yazdirma.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Miletor Yazdirma.lnk")};
   foreach(string shortcut in shortcuts) if(File.Exists(shortcut)) File.Delete(shortcut);
   // The false argument means a missing key is not an error.
   Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalreLor",false);
   // Only these known files are removed. VellaTec.exe and the install folder itself stay behind.
   string[] files={"JalreLor.exe","JalreLor.new.exe","JalreLor.previous.exe","connection.dat","job-ledger.json","job-ledger.json.new","last-layout.json","print-report.txt"};
   foreach(string file in files){string path=Path.Combine(Destination,file); if(File.Exists(path))File.Delete(path);}
   string profiles=Path.Combine(Destination,"driver-profiles"); if(Directory.Exists(profiles))Directory.Delete(profiles,true);
  }
 }

 public sealed partial class SetupWindow : Form {
  /// <summary>
  /// While busy is true, FormClosing cancels every attempt to close the window.
  /// </summary>
  Button install,settings; Label status; bool busy;
  public SetupWindow(){
   Text="Miletor Yazdırma · Kurulum";ClientSize=new Size(620,465);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;Font=new Font("Segoe UI",10);
   Controls.Add(new Label{Text="Miletor Yazdırma",Font=new Font("Segoe UI",23,FontStyle.Bold),ForeColor=Color.SeaGreen,Location=new Point(28,24),AutoSize=true});
   Controls.Add(new Label{Text="Tek kurulum · Kodsuz bağlantı · Miletor'den doğrudan baskı",Location=new Point(30,83),Size=new Size(560,28)});
   Controls.Add(new Label{Text="• Yazıcı ve kâğıt ölçüsü Miletor ekranından seçilir.\n• Bilgisayar açıldığında uygulama arka planda başlar.\n• Mevcut bağlantı ve yazıcı profilleri güncellemede korunur.\n• Yazıcının desteklemediği ölçü veya kenarlıksız baskı sağlanamaz.",Location=new Point(30,125),Size=new Size(560,102)});
   status=new Label{Location=new Point(30,244),Size=new Size(560,90),ForeColor=Color.FromArgb(60,80,65)};Controls.Add(status);
   settings=new Button{Text="Yazıcı ekle / sürücü kontrolü",Location=new Point(30,345),Size=new Size(270,40)};settings.Click+=delegate{try{Process.Start("ms-settings:printers");}catch{MessageBox.Show("Windows Ayarları > Yazıcılar ve tarayıcılar bölümünü açın.");}};
   install=new Button{Text="Kur / Güncelle",Location=new Point(320,345),Size=new Size(270,40),BackColor=Color.SeaGreen,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};install.Click+=async delegate{await RunAsync();};
   Controls.AddRange(new Control[]{settings,install,new Label{Text="Güncellemeden önce açık baskının bitmesini bekleyin. Kur düğmesi eski\nMiletor uygulamasını kapatır. Üretici sürücüleri bu pakete dahil değildir.",Location=new Point(30,402),Size=new Size(560,44),Font=new Font("Segoe UI",9)}});
   // Printer detection waits for Shown, so the window is already visible when the enumeration
   // runs.
   Shown+=delegate{CheckDrivers();};FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy)e.Cancel=true;};
  }
  void CheckDrivers(){
   // Counts printers whose lowercased name contains none of pdf, xps or onenote, is not exactly
   // fax, and whose PrinterSettings is valid. For example, a PDF printer plus one valid laser
   // printer gives 1.
   try{int count=0;foreach(string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters){string clean=name.ToLowerInvariant();if(clean.Contains("pdf")||clean.Contains("xps")||clean.Contains("onenote")||clean=="fax")continue;System.Drawing.Printing.PrinterSettings settings=new System.Drawing.Printing.PrinterSettings{PrinterName=name};if(settings.IsValid)count++;}
    status.Text=count>0?count+" fiziksel yazıcı Windows'ta erişilebilir. Ek sürücü kurmadan devam edebilirsiniz. Özel ölçü desteği baskı öncesi kontrol edilir.":"Windows'ta fiziksel yazıcı bulunamadı. Yazıcı ekle / sürücü kontrolü ile cihazı ekleyin. Gerekirse üreticinin resmi sürücüsünü kurun; ardından Miletor'yi kullanın.";
   }catch{status.Text="Yazıcı listesi okunamadı. Windows yazdırma hizmetini ve sürücüyü kontrol edin.";}
  }
  [STAThread] public static int Main(string[] args){
   // --check is handled before the mutex is taken. It returns 0 when Payload passes its checks and
   // Destination is rooted; any exception returns 1.
   if(args.Length==1&&args[0]=="--check"){try{return Package.Payload().Length>1024&&Path.IsPathRooted(Package.Destination)?0:1;}catch{return 1;}}
   // The Local\ mutex allows one setup instance per session; a second instance shows a message and
   // returns 0.
   bool created;using(Mutex mutex=new Mutex(true,@"Local\VellaTec",out created)){ if(!created){MessageBox.Show("Miletor kurulumu zaten açık.","Miletor");return 0;} Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // Declining the confirmation returns 0. If Uninstall throws, its message is shown and 1 is
    // returned.
    if(args.Length==1&&args[0]=="--uninstall"){if(MessageBox.Show("Miletor Yazdırma ve bağlantı ayarları kaldırılsın mı?","Miletor",MessageBoxButtons.YesNo)!=DialogResult.Yes)return 0;try{Package.Uninstall();MessageBox.Show("Miletor kaldırıldı. Kurulum dosyasının kendisini ayrıca silebilirsiniz.");return 0;}catch(Exception error){MessageBox.Show(error.Message,"Miletor");return 1;}}
    Application.Run(new SetupWindow());return 0; }
  }
 }
}
