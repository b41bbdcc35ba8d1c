/*
 * Runs a tray-resident Windows Forms agent that serves a small HTTP API on a loopback port so an
 * allowed web origin can list printers, preview a card layout and print a PNG card. HandleRequest
 * parses each raw request and checks host, origin and bearer token. It then routes device work
 * through DeviceReply, which allows one printer operation at a time. The pairing token is kept
 * encrypted per user and handed out only after the user approves a dialog. Print jobs are recorded
 * in a JSON ledger on disk before and after printing, so a repeated job id returns its stored
 * result instead of printing again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JalreLor
{
    /// <summary>
    /// The form is both the visible status window and the UI-thread owner for dialogs raised from
    /// server threads; closing it by the user only hides it.
    /// </summary>
    public sealed class Agent : Form
    {
        /// <summary>
        /// Held for the whole of any printer operation; TryEnter on it turns a concurrent request
        /// into a 409 instead of a wait.
        /// </summary>
        private readonly object deviceLock = new object();
        /// <summary>
        /// Guards the token so a reset cannot interleave with a token hand-out or an Authorization
        /// comparison.
        /// </summary>
        private readonly object pairLock = new object();
        /// <summary>
        /// Job ledger keyed by normalized Guid text; mutated only inside Print, which runs under
        /// deviceLock, and at startup.
        /// </summary>
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Shared serializer; every Serialize and Deserialize call locks on this instance, since
        /// requests arrive on more than one thread.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Rules.MaxBody };
        private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalreLor");
        private readonly Label connectionLabel;
        private readonly Label stateLabel;
        private readonly NotifyIcon tray;
        private LoopbackServer server;
        /// <summary>
        /// Bearer secret a paired browser must send; replacing it cuts off every earlier pairing.
        /// </summary>
        private string token;
        /// <summary>
        /// 1 while a connection-permission dialog is open, 0 otherwise; set with CompareExchange so
        /// only one prompt exists.
        /// </summary>
        private int connectionPrompt;
        /// <summary>
        /// Mirror of deviceLock ownership, read without locking by the health endpoint to report
        /// busy.
        /// </summary>
        private int deviceBusy;
        public Agent()
        {
            Text = "Miletor Yazdırma · 2.2"; ClientSize = new Size(540, 390); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F); BackColor = Color.White;
            Label title = new Label { Text = "Miletor Yazdırma", AutoSize = true, Location = new Point(24,22), Font = new Font("Segoe UI",20,FontStyle.Bold), ForeColor = Color.SeaGreen };
            Label detail = new Label { Text = "Yazıcınızı ve ölçüyü Miletor'de seçin.\nBu uygulama arka planda baskı bağlantısını sağlar.", Size = new Size(490,52), Location = new Point(24,76) };
            connectionLabel = new Label { Text = "Bağlantı kontrol ediliyor", AutoSize = true, Location = new Point(24,140), Font = new Font("Segoe UI",14,FontStyle.Bold), ForeColor=Color.SeaGreen };
            stateLabel = new Label { Size = new Size(490,65), Location = new Point(24,180) };
            Button site = new Button { Text="Miletor'yi aç", Size=new Size(236,38), Location=new Point(24,252) }; site.Click += delegate { Process.Start("https://miletor.tr"); };
            Button test = new Button { Text="Bağlantıyı test et", Size=new Size(236,38), Location=new Point(278,252) };
            test.Click += delegate { string result = ConnectionCheck(); ShowConnectionResult(result); Record(result); MessageBox.Show(result,"Miletor · Bağlantı testi"); };
            Button report = new Button { Text="Baskı raporu", Size=new Size(150,36), Location=new Point(24,310) };
            report.Click += delegate { try { string path = Path.Combine(folder, "print-report.txt"); if (!File.Exists(path)) File.WriteAllText(path, "Henüz baskı raporu yok."); Process.Start(path); } catch (Exception error) { MessageBox.Show(error.Message, "Miletor"); } };
            Button reset = new Button { Text="Bağlantıları kaldır", Size=new Size(155,36), Location=new Point(184,310) };
            reset.Click += delegate { if (MessageBox.Show("Kayıtlı tarayıcı bağlantıları kaldırılacak. Devam edilsin mi?", "Miletor", MessageBoxButtons.YesNo)==DialogResult.Yes) ResetPair(); };
            Button background = new Button { Text="Arka planda çalıştır", Size=new Size(165,36), Location=new Point(349,310) };
            background.Click += delegate { Hide(); };
            Controls.AddRange(new Control[]{title,detail,connectionLabel,stateLabel,site,test,reset,background,report});
            tray = new NotifyIcon { Text="Miletor Yazdırma", Icon = SystemIcons.Application, Visible=true };
            ContextMenuStrip menu = new ContextMenuStrip(); menu.Items.Add("Bağlantı ekranını aç", null, delegate { Show(); Activate(); }); menu.Items.Add("Yazıcıları kontrol et", null, delegate { ShowPrinters(); }); menu.Items.Add("Kapat", null, delegate { server.Stop(); tray.Visible=false; Application.Exit(); }); tray.ContextMenuStrip=menu; tray.DoubleClick += delegate { Show(); Activate(); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();} };
            Directory.CreateDirectory(folder);
            // Any failure to read or decrypt the stored token, such as a first run, a corrupt file
            // or another Windows user, silently creates a new 32-character secret, so browsers
            // paired earlier must connect again.
            try { token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser)); } catch { token = Rules.RandomSecret(32); SaveToken(); }
            // The ledger is loaded before the server starts so the first /print sees earlier job
            // ids; a start failure is rethrown as a message that Main shows before exiting with 1.
            LoadJobs(); server = new LoopbackServer(Rules.Port, HandleRequest, Record); try { server.Start(); } catch { tray.Visible=false; throw new Exception("Miletor bağlantı noktası kullanılıyor. Açık Miletor Yazdırma uygulamasını kontrol edin."); }
            Record("Miletor 2.2.0 yerel bağlantı başlatıldı: 127.0.0.1:" + Rules.Port);
            stateLabel.Text = "Yerel bağlantı başlatıldı. Açılış testi yapılıyor…";
            // The self-test blocks for up to the request timeouts, so it runs on a background
            // thread after the window exists, since ShowConnectionResult needs a window handle.
            Shown += delegate { Thread worker = new Thread(delegate(){ string result=ConnectionCheck(); ShowConnectionResult(result); Record(result); }); worker.IsBackground=true; worker.Start(); };
        }
        private string TokenPath { get { return Path.Combine(folder, "connection.dat"); } }
        /// <summary>
        /// Called from worker threads, so the label update is marshalled with BeginInvoke; success
        /// is judged by the exact opening text that ConnectionCheck returns on success, so the two
        /// strings must stay in step.
        /// </summary>
        private void ShowConnectionResult(string result)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate { stateLabel.Text = result; bool ok = result.StartsWith("Yerel bağlantı testi başarılı"); connectionLabel.Text = ok ? "Yerel bağlantı hazır" : "Yerel bağlantı yanıt vermiyor"; connectionLabel.ForeColor = ok ? Color.SeaGreen : Color.Firebrick; }));
        }
        /// <summary>
        /// Calls this process's own /health endpoint as an outside client would, proving the
        /// listener accepts and answers requests; any exception, including a timeout, becomes a
        /// failure message instead of propagating.
        /// </summary>
        private string ConnectionCheck()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Rules.Port + "/health");
                // Proxy is cleared so the request goes straight to the loopback listener; both
                // timeouts are 2500 ms.
                request.Timeout = 2500; request.ReadWriteTimeout = 2500; request.Proxy = null; request.KeepAlive = false;
                using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) { string body = reader.ReadToEnd(); if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK || !body.Contains("JalreLor") || !body.Contains(Rules.Version)) throw new Exception("Beklenen uygulama cevabı alınamadı."); }
                return "Yerel bağlantı testi başarılı · 2.2.0\nMiletor sitesinde Bilgisayarı bağla düğmesine basın.";
            }
            catch (Exception error) { return "Yerel bağlantı testi başarısız.\n" + error.Message + "\nBaskı raporunu açıp sonucu kontrol edin."; }
        }
        /// <summary>
        /// Stored with DPAPI CurrentUser scope, so only the same Windows account can decrypt it.
        /// </summary>
        private void SaveToken() { File.WriteAllBytes(TokenPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)); }
        /// <summary>
        /// Runs on the UI thread from the button, which is why it sets the labels directly.
        /// </summary>
        private void ResetPair() { lock (pairLock) { token = Rules.RandomSecret(32); SaveToken(); connectionLabel.Text = "Bağlantı kontrol ediliyor"; stateLabel.Text = "Bağlantılar kaldırıldı. Sitede Bilgisayarı bağla düğmesine basın."; } }
        private void ShowPrinters()
        {
            try
            {
                List<string> lines = new List<string>();
                // Names that Rules.VirtualPrinter flags are left out; IsValid distinguishes a
                // reachable driver from one Windows lists but cannot open.
                foreach (string name in PrinterSettings.InstalledPrinters) { PrinterSettings settings = new PrinterSettings { PrinterName = name }; if (!Rules.VirtualPrinter(name)) lines.Add(name + (settings.IsValid ? " — Windows bağlantısı hazır" : " — sürücü kullanılamıyor")); }
                MessageBox.Show(lines.Count > 0 ? string.Join("\n", lines.ToArray()) + "\n\nYazıcı listeleniyorsa Windows sürücüsü erişilebilir. Özel ölçü desteği baskı öncesinde ayrıca kontrol edilir." : "Windows'ta fiziksel yazıcı bulunamadı. Windows Ayarları > Yazıcılar ve tarayıcılar bölümünden yazıcıyı ekleyin. Gerekirse üreticinin resmi sürücüsünü kurun.", "Miletor · Yazıcı kontrolü");
            }
            catch (Exception error) { MessageBox.Show(error.Message, "Miletor"); }
        }
        /// <summary>
        /// Called from a server thread; Invoke blocks it until the user answers the modal dialog on
        /// the UI thread.
        /// </summary>
        private bool GrantConnection(string origin)
        {
            string info = origin + "\n\nBu Miletor sitesinin yazıcılarınızı listelemesine ve sizin başlattığınız baskıları göndermesine izin verilsin mi?\nBir kez onaylamanız yeterlidir; kod girmeniz gerekmez.";
            // The forms Timer ticks on the UI thread during ShowDialog; after 45000 ms it closes
            // the dialog, which then returns Cancel, so an unanswered prompt counts as refusal.
            bool approved=false; Invoke(new Action(delegate { using (Form dialog=new Form{ Text="Miletor bağlantı izni", ClientSize=new Size(480,230), StartPosition=FormStartPosition.CenterScreen, TopMost=true, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, Font=new Font("Segoe UI",10) })
                using (Label text=new Label{ Text=info, Location=new Point(22,20), Size=new Size(435,135)})
                using (Button ok=new Button{ Text="Miletor'ye izin ver", DialogResult=DialogResult.OK, Location=new Point(225,170), Size=new Size(230,36) })
                using (Button no=new Button{ Text="İzin verme", DialogResult=DialogResult.Cancel, Location=new Point(22,170), Size=new Size(180,36) }){ dialog.Controls.AddRange(new Control[]{text,ok,no}); dialog.AcceptButton=ok; dialog.CancelButton=no; using (System.Windows.Forms.Timer timeout=new System.Windows.Forms.Timer{ Interval=45000 }){ timeout.Tick += delegate { dialog.Close(); }; timeout.Start(); approved = dialog.ShowDialog()==DialogResult.OK; } } })); return approved;
        }
        private string LedgerPath { get { return Path.Combine(folder, "job-ledger.json"); } }
        /// <summary>
        /// A missing or over 2,000,000-byte ledger is ignored; any parse failure is only logged, so
        /// startup continues with an empty ledger.
        /// </summary>
        private void LoadJobs()
        {
            try
            {
                FileInfo info = new FileInfo(LedgerPath); if (!info.Exists || info.Length>2000000) return;
                Dictionary<string, Job> stored = json.Deserialize<Dictionary<string, Job>>(File.ReadAllText(LedgerPath)); if (stored == null) return;
                foreach (KeyValuePair<string, Job> item in stored)
                {
                    // Null entries and jobs created more than 7 days ago are dropped, which keeps
                    // the ledger from growing without bound.
                    if (item.Value == null || item.Value.created < DateTime.UtcNow.AddDays(-7)) continue;
                    // A job still marked sending means the process ended during document.Print, so
                    // its outcome is unknown rather than failed.
                    if (item.Value.status == "sending") { item.Value.status = "unknown"; item.Value.message = "Uygulama baskı sırasında kapandı. Fiziksel çıktıyı kontrol edin."; }
                    jobs[item.Key] = item.Value;
                }
            }
            catch { Record("Eski baskı işlem kaydı okunamadı. Tarayıcıdaki belirsiz baskı uyarısını kontrol edin."); }
        }
        /// <summary>
        /// Writes a temporary file and then swaps it in, so a failure mid-write leaves the previous
        /// ledger intact; File.Move is used only the first time, when Replace has no target.
        /// </summary>
        private void SaveJobs()
        {
            string temporary = LedgerPath + ".new";
            string text; lock (json) { text = json.Serialize(jobs); } File.WriteAllText(temporary, text, Encoding.UTF8);
            if (File.Exists(LedgerPath)) File.Replace(temporary, LedgerPath, null); else File.Move(temporary, LedgerPath);
        }
        /// <summary>
        /// Appends a line with a sortable local timestamp; logging failures are swallowed so they
        /// never break a request.
        /// </summary>
        private void Record(string text) { try { File.AppendAllText(Path.Combine(folder, "print-report.txt"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8); } catch { } }
        private void Status(string text) { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { stateLabel.Text = text; })); }
        /// <summary>
        /// Builds a complete HTTP/1.1 response by hand with Connection: close, so each connection
        /// carries exactly one request; statuses below 400 get the reason phrase OK and the rest
        /// get Error.
        /// </summary>
        private void Reply(Stream stream, int status, object payload, string origin)
        {
            byte[] body; lock (json) { body = Encoding.UTF8.GetBytes(json.Serialize(payload)); }
            string header = "HTTP/1.1 " + status + " " + (status < 400 ? "OK" : "Error") + "\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\nContent-Length: " + body.Length + "\r\n";
            // CORS headers, including the private-network permission used by browsers for pages
            // reaching loopback, are added only for an allowed origin; any other origin gets a
            // plain response the browser will not expose to script.
            if (Rules.OriginAllowed(origin)) header += "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, Authorization\r\nAccess-Control-Allow-Private-Network: true\r\n";
            byte[] outbound = Encoding.ASCII.GetBytes(header + "\r\n"); stream.Write(outbound, 0, outbound.Length); stream.Write(body, 0, body.Length); stream.Flush();
        }
        /// <summary>
        /// Writes the health reply by hand with a fixed body, reporting busy from deviceBusy
        /// without taking deviceLock, so it answers even while a print is running.
        /// </summary>
        private void ReplyHealth(Stream stream, string origin)
        {
            // ConnectionCheck looks for "JalreLor" and "2.2.0" in this body, so those strings must
            // change together.
            byte[] body = Encoding.UTF8.GetBytes("{\"app\":\"JalreLor\",\"version\":\"2.2.0\",\"codeFree\":true,\"protocol\":3,\"busy\":" + (Thread.VolatileRead(ref deviceBusy) != 0 ? "true" : "false") + "}");
            string header = "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n";
            if (Rules.OriginAllowed(origin)) header += "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, Authorization\r\nAccess-Control-Allow-Private-Network: true\r\n";
            byte[] preamble = Encoding.ASCII.GetBytes(header + "\r\n"); stream.Write(preamble,0,preamble.Length); stream.Write(body,0,body.Length); stream.Flush();
        }
        /// <summary>
        /// The busy flag is set only after the lock is won and cleared in finally before release,
        /// so a throwing operation still frees the device; the exception itself reaches
        /// HandleRequest and becomes a 400.
        /// </summary>
        private void DeviceReply(Stream stream, string origin, Func<object> operation)
        { if (!Monitor.TryEnter(deviceLock)) { Reply(stream,409,new { error="Yazıcı başka bir işlemle meşgul. Tamamlanmasını bekleyin."},origin); return; } Interlocked.Exchange(ref deviceBusy,1); try { Reply(stream,200,operation(),origin); } finally { Interlocked.Exchange(ref deviceBusy,0); Monitor.Exit(deviceLock); } }
        /// <summary>
        /// Handles one connection in this order: read headers, host check, size checks, the
        /// origin-exempt health probe, origin check, preflight, body parsing, unauthenticated
        /// /connect and /pair, the bearer check, and finally the device routes.
        /// </summary>
        private void HandleRequest(Stream stream)
        {
            string origin=string.Empty;
            try
            {
                Stopwatch clock=Stopwatch.StartNew(); List<byte> headBytes=new List<byte>(); int v;
                // Headers are read a byte at a time up to the blank line; bytes outside 9 to 126
                // end the request, and a head past 16384 bytes is refused; the clock is checked
                // only after each byte arrives.
                while((v=stream.ReadByte())!=-1){ if(clock.ElapsedMilliseconds>5000) throw new Exception("İstek başlığı zaman aşımına uğradı."); if(v<9||v>126) throw new Exception("Yerel bağlantı yalnızca HTTP kabul eder."); headBytes.Add((byte)v); int n=headBytes.Count; if(n>=4&&headBytes[n-4]==13&&headBytes[n-3]==10&&headBytes[n-2]==13&&headBytes[n-1]==10)break; if(n>16384)throw new Exception("İstek başlığı çok büyük.");}
                // The request line must split on single spaces into exactly method, path and
                // version.
                string[] lines=Encoding.ASCII.GetString(headBytes.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None); string[] request=lines[0].Split(' '); if(request.Length!=3) throw new Exception("Geçersiz istek.");
                // Header names compare case-insensitively, and a repeated name is rejected
                // outright rather than one value winning; lines without a colon at position 1 or
                // later are skipped.
                Dictionary<string,string> headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); for(int i=1;i<lines.Length;i++){int colon=lines[i].IndexOf(':'); if(colon>0){string key=lines[i].Substring(0,colon); if(headers.ContainsKey(key))throw new Exception("Yinelenen başlık."); headers[key]=lines[i].Substring(colon+1).Trim();}} headers.TryGetValue("Origin",out origin); string host; headers.TryGetValue("Host",out host);
                // The Host check comes before anything else; a chunked body is refused because
                // only Content-Length bodies of 0 to Rules.MaxBody bytes are read. Health is
                // served to requests with no Origin, such as ConnectionCheck, or with an allowed
                // one.
                string method=request[0],path=request[1]; if(!Rules.HostAllowed(host)){Reply(stream,403,new{error="Yerel bağlantı adresi geçersiz."},origin);return;} int length=0; string contentLength; headers.TryGetValue("Content-Length",out contentLength); if(contentLength!=null){if(!int.TryParse(contentLength,out length)||length<0||length>Rules.MaxBody)throw new Exception("İstek boyutu geçersiz.");} if(headers.ContainsKey("Transfer-Encoding")) throw new Exception("Desteklenmeyen aktarım."); if(method=="GET"&&path=="/health"&&(string.IsNullOrEmpty(origin)||Rules.OriginAllowed(origin))){ReplyHealth(stream,origin);return;}
                if(!Rules.OriginAllowed(origin)){Reply(stream,403,new{error="Yalnızca Miletor bağlantısı kabul edilir."},origin);return;}
                if(method=="OPTIONS"){Reply(stream,200,new{ok=true},origin);return;}
                IDictionary<string,object> data=new Dictionary<string,object>();
                // The body must be JSON with a nonzero Content-Length, read until exactly that
                // many bytes arrive with a 15-second read timeout; a top-level value that is not a
                // JSON object, such as an array, is rejected.
                if(method=="POST"){if(stream.CanTimeout)stream.ReadTimeout=15000; string ct; headers.TryGetValue("Content-Type",out ct); if(ct==null||!ct.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)||length==0)throw new Exception("JSON istek gerekli."); byte[] payload=new byte[length]; int offset=0; while(offset<length){int read=stream.Read(payload,offset,length-offset);if(read==0)throw new Exception("Eksik istek.");offset+=read;} lock(json){data=json.DeserializeObject(Encoding.UTF8.GetString(payload)) as IDictionary<string,object>;} if(data==null)throw new Exception("Geçersiz veri.");}
                // /connect needs no token: a second concurrent call gets 409 while a prompt is
                // open, and the flag is cleared in finally so a failing dialog cannot block later
                // prompts. The token is sent under pairLock so a reset cannot swap it mid-reply.
                if(method=="POST"&&path=="/connect"){if(Interlocked.CompareExchange(ref connectionPrompt,1,0)!=0){Reply(stream,409,new{error="Bilgisayardaki mevcut izin penceresini yanıtlayın."},origin);return;} bool approved; try{approved=GrantConnection(origin);}finally{Interlocked.Exchange(ref connectionPrompt,0);} if(!approved){Reply(stream,403,new{error="Miletor bağlantısına izin verilmedi."},origin);return;} lock(pairLock){Reply(stream,200,new{token=token,protocol=3,version=Rules.Version},origin);} Status("Miletor bağlandı. Yazıcıyı ve ölçüyü siteden seçin.");return;}
                // Retired endpoint kept so older pages receive an explanatory 400 instead of a
                // 404.
                if(method=="POST"&&path=="/pair"){Reply(stream,400,new{error="Artık eşleştirme kodu gerekmez. Miletor sayfasını yenileyip Bilgisayarı bağla düğmesini kullanın."},origin);return;}
                // Every route below this line requires the Authorization header to equal Bearer
                // plus the current token as judged by Rules.Same.
                string authorization; headers.TryGetValue("Authorization",out authorization); lock(pairLock){if(!Rules.Same(authorization,"Bearer "+token)){Reply(stream,401,new{error="Bilgisayarı Miletor ile eşleştirin."},origin);return;}}
                if(method=="GET"&&path=="/printers") DeviceReply(stream,origin,Printers);
                else if(method=="GET"&&path=="/diagnostics"){string reportPath=Path.Combine(folder,"print-report.txt");FileInfo reportInfo=new FileInfo(reportPath);string report=reportInfo.Exists&&reportInfo.Length<1000000?File.ReadAllText(reportPath):"Rapor uygulamadaki Baskı raporu düğmesinden açılabilir.";string layoutPath=Path.Combine(folder,"last-layout.json");string layout=File.Exists(layoutPath)?File.ReadAllText(layoutPath):string.Empty;Reply(stream,200,new{version=Rules.Version,report=report,lastLayout=layout},origin);}
                else if(method=="POST"&&path=="/configure") Reply(stream,400,new{error="Yazıcı ayarları artık otomatik uygulanır. Sitedeki yazdırma ekranını yenileyin."},origin);
                else if(method=="POST"&&path=="/preview") DeviceReply(stream,origin,delegate{return Preview(data);});
                else if(method=="POST"&&path=="/print") DeviceReply(stream,origin,delegate{return Print(data);});
                else Reply(stream,404,new{error="İşlem bulunamadı."},origin);
            }
            catch(Exception error){Record("HTTP işleme hatası: "+error.GetType().Name);try{Reply(stream,400,new{error=error.Message},origin);}catch{byte[] fail=Encoding.ASCII.GetBytes("HTTP/1.1 500 Error\r\nConnection: close\r\nContent-Length: 36\r\nContent-Type: application/json\r\n\r\n{\"error\":\"response_encoding_failed\"}");stream.Write(fail,0,fail.Length);stream.Flush();}}
        }
        /// <summary>
        /// Failures on one printer are swallowed so a single broken driver does not empty the list.
        /// </summary>
        private object Printers()
        {
            List<object> printers = new List<object>();
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                try
                {
                    PrinterSettings settings = new PrinterSettings { PrinterName = name };
                    if (!settings.IsValid || Rules.VirtualPrinter(name)) continue;
                    List<object> paper=new List<object>();
                    // PaperSize sizes are in hundredths of an inch, so multiplying by 2.54/100
                    // gives centimetres, e.g. 850 becomes 21.59.
                    foreach(PaperSize size in settings.PaperSizes) paper.Add(new{kind=size.RawKind,name=size.PaperName,width=Math.Round(size.Width*2.54/100,2),height=Math.Round(size.Height*2.54/100,2)});
                    printers.Add(new { name = name, defaultPrinter = settings.IsDefaultPrinter, papers=paper });
                }
                catch { }
            }
            return new{printers=printers,protocol=3,version=Rules.Version,codeFree=true};
        }
        /// <summary>
        /// The name must exactly match an installed printer and pass the virtual-printer filter;
        /// the caller owns and disposes the returned document.
        /// </summary>
        private PrintDocument Document(string printer)
        {
            bool installed=false; foreach(string p in PrinterSettings.InstalledPrinters) if (p==printer) installed=true;
            if(!installed||Rules.VirtualPrinter(printer)) throw new Exception("Geçerli bir fiziksel yazıcı seçin.");
            PrintDocument document=new PrintDocument(); document.PrinterSettings.PrinterName=printer; if(!document.PrinterSettings.IsValid){document.Dispose();throw new Exception("Yazıcı kullanılamıyor.");}
            // StandardPrintController prints without the progress dialog, which would otherwise
            // appear over the user's screen for a request from the browser.
            document.PrintController=new StandardPrintController(); document.PrinterSettings.PrintToFile=false; document.PrinterSettings.PrintRange=PrintRange.AllPages; return document;
        }
        /// <summary>
        /// Negotiates the requested paper with the driver, builds the plan and returns its
        /// layoutKey, which a later /print must send back unchanged. The plan is also saved to
        /// last-layout.json, which /diagnostics returns.
        /// </summary>
        private object Preview(IDictionary<string,object> data)
        {
            string printer=Rules.Text(data,"printer"); double paperWidth=Rules.Number(data,"paperWidth",1,120),paperHeight=Rules.Number(data,"paperHeight",1,120),cardWidth=Rules.Number(data,"cardWidth",1,120),cardHeight=Rules.Number(data,"cardHeight",1,120),ratio=Rules.Number(data,"ratio",0.001,1000);
            // A driver refusal is logged with the requested size and then rethrown, so the client
            // still receives the error as a 400.
            using(PrintDocument document=Document(printer)){bool center=Rules.Text(data,"feedMode")=="center"; DevicePage accepted; try{accepted=NativeDriver.Configure(document,paperWidth,paperHeight,center);}catch(Exception ex){Record("Önizleme reddedildi: "+printer+"; istenen: "+paperWidth+"x"+paperHeight+" cm; "+ex.Message);throw;} PrintPlan plan=PrintPlan.Build(accepted,paperWidth,paperHeight,cardWidth,cardHeight,ratio,string.Equals(Rules.Text(data,"actualSize"),"true",StringComparison.OrdinalIgnoreCase)); string saved; lock(json){saved=json.Serialize(new{printer=printer,paperWidth=paperWidth,paperHeight=paperHeight,device=plan.device,paper=plan.paper,layout=plan.layout,rotation=plan.rotation,mode=plan.device.mode});} File.WriteAllText(Path.Combine(folder,"last-layout.json"),saved,Encoding.UTF8);return new{ok=true,protocol=3,layoutKey=plan.Key(),device=plan.paper,layout=plan.layout,mode=accepted.mode,note=accepted.note,bounds=new{width=accepted.width,height=accepted.height,offsetX=plan.offsetX,offsetY=plan.offsetY,rotation=plan.rotation}};}
        }
        private object Print(IDictionary<string,object> data)
        {
            // The fingerprint is the SHA-256 of the whole serialized request, so retrying the same
            // jobId with identical content returns the stored status without printing, while the
            // same id with changed content is refused. The 512 cap counts ledger entries,
            // including ones reloaded from the last 7 days.
            Guid parsed; if(!Guid.TryParse(Rules.Text(data,"jobId"),out parsed))throw new Exception("Baskı kimliği geçersiz."); string id=parsed.ToString(); string fingerprint;using(SHA256 hash=SHA256.Create()) lock(json) fingerprint=Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(json.Serialize(data)))); Job existing; if(jobs.TryGetValue(id,out existing)){ if(existing.fingerprint!=fingerprint) throw new Exception("Baskı kimliği farklı içerikle kullanılamaz."); return new{id=id,status=existing.status,message=existing.message};}if(jobs.Count>=512)throw new Exception("Bu oturumda 512 baskı sınırına ulaşıldı. Uygulamayı yeniden başlatın.");
            // Sizes are bounded to 1 to 120 and copies to 1 to 20 whole numbers; the card may
            // exceed the paper by up to 0.02 in each dimension, e.g. a 12.02-wide card fits
            // 12-wide paper.
            string printer=Rules.Text(data,"printer");double cardWidth=Rules.Number(data,"cardWidth",1,120),cardHeight=Rules.Number(data,"cardHeight",1,120),paperWidth=Rules.Number(data,"paperWidth",1,120),paperHeight=Rules.Number(data,"paperHeight",1,120),copiesValue=Rules.Number(data,"copies",1,20);if(copiesValue!=Math.Floor(copiesValue))throw new Exception("Kopya sayısı tam sayı olmalıdır.");int copies=(int)copiesValue;if(cardWidth>paperWidth+.02||cardHeight>paperHeight+.02)throw new Exception("Kart kâğıda sığmıyor. Kâğıdı veya kart ölçüsünü değiştirin.");
            // 22 is the length of the data-URL prefix. The PNG signature begins 137 P N G, and
            // bytes 16 to 23 hold the big-endian IHDR width and height, read before decoding so
            // huge images are refused early; e.g. 8000x8000 is exactly 64,000,000 pixels and
            // passes, while 8001x8000 is refused.
            string image=Rules.Text(data,"image");if(!image.StartsWith("data:image/png;base64,"))throw new Exception("Yalnızca PNG kart görseli kabul edilir.");byte[] bytes=Convert.FromBase64String(image.Substring(22));if(bytes.Length<24||bytes.Length>12000000||bytes[0]!=137||bytes[1]!=80||bytes[2]!=78||bytes[3]!=71)throw new Exception("PNG boyutu veya biçimi geçersiz.");uint pixelWidth=((uint)bytes[16]<<24)|((uint)bytes[17]<<16)|((uint)bytes[18]<<8)|bytes[19],pixelHeight=((uint)bytes[20]<<24)|((uint)bytes[21]<<16)|((uint)bytes[22]<<8)|bytes[23]; if(pixelWidth==0||pixelHeight==0||(ulong)pixelWidth*pixelHeight>64000000UL)throw new Exception("Görsel çözünürlüğü çok büyük.");
            using(MemoryStream buffer=new MemoryStream(bytes)) using(Image bitmap=Image.FromStream(buffer))
            using(PrintDocument document=Document(printer))
            {
                // The plan is rebuilt from the image's real aspect ratio and the current driver
                // answer; if its key differs from the preview's layoutKey, nothing is printed and
                // the client must preview again.
                bool center=Rules.Text(data,"feedMode")=="center"; DevicePage accepted=NativeDriver.Configure(document,paperWidth,paperHeight,center); PrintPlan initial=PrintPlan.Build(accepted,paperWidth,paperHeight,cardWidth,cardHeight,(double)bitmap.Width/bitmap.Height,string.Equals(Rules.Text(data,"actualSize"),"true",StringComparison.OrdinalIgnoreCase)); string key=initial.Key(); if(!Rules.Same(key,Rules.Text(data,"layoutKey"))) throw new Exception("Yazıcı veya yerleşim değişti. Önizlemeyi yeniden doğrulayın; baskı gönderilmedi."); document.DocumentName="Miletor Kart "+id.Substring(0,8);Record("Baskı: "+id+"; yazıcı: "+printer+"; kâğıt: "+paperWidth+"x"+paperHeight+" cm; DC: "+accepted.width+"x"+accepted.height+" cm; dönüş: "+accepted.rotation+"; mod: "+accepted.mode+"; görsel: "+initial.layout.width+"x"+initial.layout.height+" cm; gerçek ölçü: "+initial.actualSize+"; raster: 24bit BI_RGB; ayar: "+accepted.note);
                // The image is rotated into a 24-bit raster once, and that raster is reused for
                // every copy.
                int page=0; bool cancelled=false; Raster24 raster=Raster24.Prepare(bitmap,accepted.rotation); Rectangle imageBounds=Raster24.ContentBounds(raster);
                Record("Görsel piksel ölçüsü: "+bitmap.Width+"x"+bitmap.Height+"; döndürülmüş raster: "+raster.width+"x"+raster.height+"; beyaz dışındaki yaklaşık içerik sınırı: "+imageBounds+"; basılabilir kâğıt alanı: "+initial.paper.printableX+","+initial.paper.printableY+" / "+initial.paper.printableWidth+"x"+initial.paper.printableHeight+" cm.");
                // Captures whether the spooler cancelled the job so the result can be judged after
                // Print returns.
                document.EndPrint+=delegate(object sender,PrintEventArgs e){cancelled=e.Cancel;};
                document.PrintPage+=delegate(object sender,PrintPageEventArgs e)
                {
                    // The driver's page is read again from the live printer Graphics, since the
                    // device context at print time can differ from the one configured earlier; the
                    // mode and rotation chosen earlier are carried over.
                    DevicePage latest=NativeDriver.Read(e.Graphics);latest.CheckSize(accepted.width,accepted.height);latest.mode=accepted.mode;latest.rotation=accepted.rotation;PrintPlan plan=PrintPlan.Build(latest,paperWidth,paperHeight,cardWidth,cardHeight,(double)bitmap.Width/bitmap.Height,string.Equals(Rules.Text(data,"actualSize"),"true",StringComparison.OrdinalIgnoreCase));
                    if(!Rules.Same(plan.Key(),key))throw new Exception("Baskı başlangıcında sürücü ölçüleri değişti. İşlem durduruldu.");
                    // The transform is reset to one device pixel per unit so NativeRaster draws in
                    // raw printer pixels.
                    e.Graphics.ResetTransform();e.Graphics.PageUnit=GraphicsUnit.Pixel;e.Graphics.PageScale=1F;
                    // Each copy is printed as a separate page, so page counts copies.
                    NativeRaster.Draw(e.Graphics,raster,plan); page++; e.HasMorePages=page<copies;
                };
                // The job is saved as sending before anything reaches the spooler; if that save
                // fails the entry is removed and nothing is printed, so a crash mid-print shows up
                // on restart as unknown.
                Job job=new Job{fingerprint=fingerprint,status="sending",message="Yazdırma kuyruğuna gönderiliyor."};jobs.Add(id,job);try{SaveJobs();}catch{jobs.Remove(id);throw new Exception("Baskı işlem kaydı saklanamadı. Baskı gönderilmedi.");}
                try
                {
                    document.Print();
                    // Fewer rendered pages than copies, or a cancel, counts as failure even
                    // without an exception, because Print itself returned normally.
                    if(cancelled||page!=copies)throw new Exception("Windows baskıyı tamamlamadan iptal etti. Hazırlanan sayfa: "+page+" / "+copies+". Fiziksel baskı doğrulanmadı.");
                    // submitted means the pages reached the driver, not that paper came out.
                    job.status="submitted";job.message="Görsel satırları sürücüye iletildi ("+page+" sayfa). Fiziksel çıktı henüz doğrulanmadı.";Record(job.message);Status(job.message+"\n"+printer);
                }
                catch(Exception error){job.status="failed";job.message=error.Message;Record("Baskı hatası: "+error.Message+"; sayfa: "+page+"; iptal: "+cancelled);Status("Baskı gönderilemedi: "+error.Message);}
                // A failure here leaves the ledger showing sending, which the next startup reports
                // as unknown.
                try{SaveJobs();}catch{Record("Baskı sonucu dosyaya kaydedilemedi; Windows kuyruğunu kontrol edin.");}
                return new{id=id,status=job.status,message=job.message};
            }
        }
        /// <summary>
        /// Stops the listener and removes the tray icon so no port or orphan icon outlives the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { if (server != null) server.Stop(); if (tray != null) tray.Dispose(); } base.Dispose(disposing); }
        [STAThread]
        public static int Main(string[] args)
        {
            // Self-test mode for Rules, DevicePage, PrintPlan, DriverPaper, PaperForms and PNG
            // encoding; it shows no UI and exits 1 on the first failed expectation or any
            // exception, 0 when all pass.
            if (args.Length == 1 && args[0] == "--check")
            {
                try { if (!Rules.OriginAllowed("https://miletor.tr") || Rules.OriginAllowed("https://miletor.tr.evil.test") || Rules.OriginAllowed("http://miletor.tr") || !Rules.HostAllowed("127.0.0.1:17465") || Rules.HostAllowed("evil.test:17465") || !Rules.VirtualPrinter("Microsoft Print to PDF") || Rules.Same("a","b") || !Rules.Same("a","a")) return 1;
                    DevicePage narrow=DevicePage.FromCaps(2835,5197,118,118,2599,4961,600,600);narrow.CheckSize(12,22);Layout layout=narrow.Fit(11,21,.8,false);if(Math.Abs(layout.width-11)>.0001||Math.Abs(layout.height-13.75)>.0001||Math.Abs(layout.x-.50075)>.01)return 1;
                    bool refused=false;try{DevicePage wide=DevicePage.FromCaps(4961,7016,118,118,4725,6780,600,600);wide.CheckSize(12,22);}catch{refused=true;} if(!refused)return 1;
                    DevicePage centerFeed=DevicePage.FromCaps(4961,7016,118,118,4725,6780,600,600);centerFeed.mode="center-feed";PrintPlan centered=PrintPlan.Build(centerFeed,12,22,11,21,.8,false);if(Math.Abs(centered.offsetX-(centerFeed.width-12)/2)>.000001||Math.Abs(centered.layout.x-.5)>.000001||Math.Abs(centered.layout.y-4.125)>.000001)return 1;bool unreachable=false;try{PrintPlan.Build(centerFeed,30,22,11,21,.8,false);}catch{unreachable=true;}if(!unreachable)return 1;
                    DevicePage longPage=new DevicePage{width=16,height=99,printableX=.3,printableY=.3,printableWidth=15.4,printableHeight=98.4,dpiX=600,dpiY=600};
                    if(!DriverPaper.Accept(longPage,99,16,false)||longPage.rotation!=90)return 1;
                    PrintPlan longPlan=PrintPlan.Build(longPage,99,16,98,15,99.0/16.0,false);
                    if(longPlan.Destination()[0].X<=longPlan.Destination()[2].X)return 1;
                    if(PaperForms.Name(12,22)!=PaperForms.Name(22,12))return 1;
                    Dictionary<string,object> numbers=new Dictionary<string,object>();numbers["width"]=12.5;if(Rules.Number(numbers,"width",1,120)!=12.5)return 1;bool rejected=false;try{numbers["width"]=-1;Rules.Number(numbers,"width",1,120);}catch{rejected=true;}if(!rejected)return 1;
                    using(Bitmap image=new Bitmap(16,16))using(MemoryStream stream=new MemoryStream()){image.Save(stream,System.Drawing.Imaging.ImageFormat.Png);if(stream.Length==0)return 1;}
                    return 0; } catch { return 1; }
            }
            // The named mutex allows one instance per session; a second launch only signals the
            // show event so the running window comes forward, then exits with 0.
            bool created; using(new Mutex(true,@"Local\JalreLor17465",out created)) { if(!created){ try { using(EventWaitHandle show=EventWaitHandle.OpenExisting(@"Local\JalreLorShow"))show.Set();} catch {} return 0; }
            // The bridge thread waits on the auto-reset event and marshals Show onto the UI
            // thread; it exits on the first exception, such as BeginInvoke after the form is gone.
            // With --background the window hides as soon as it is first shown, leaving only the
            // tray icon.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); try { Agent agent=new Agent(); using(EventWaitHandle signal=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\JalreLorShow")) { Thread bridge=new Thread(delegate(){while(true){try{signal.WaitOne();agent.BeginInvoke(new Action(delegate{agent.Show();agent.Activate();}));}catch{break;}}});bridge.IsBackground=true;bridge.Start();if(Array.IndexOf(args,"--background")>=0)agent.Shown+=delegate{agent.Hide();};Application.Run(agent);} return 0; } catch (Exception error) { MessageBox.Show(error.Message,"Miletor Yazdırma"); return 1; } }
        }
    }
}
