using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using JalreLor;
using Xunit;

/// <summary>The agent as Main starts it, on an STA thread with its message loop, its data under a new XDG_DATA_HOME.</summary>
public sealed class RunningAgent : IDisposable {
    /// <summary>
    /// Header fragments end in CRLF because Ui.Call pastes them straight into the request head.
    /// </summary>
    public const string Site = "Origin: https://miletor.tr\r\n";
    /// <summary>
    /// The seeded ledger fingerprint is hashed over exactly this body, so only a request with the
    /// same bytes matches that entry.
    /// </summary>
    public const string JobId = "6f9619ff-8b86-d011-b42d-00c04fc964ff", JobBody = "{\"jobId\":\"" + JobId + "\"}";
    public readonly string Folder, StartState; public readonly Agent Window; readonly Thread thread; int exit = -1;
    public RunningAgent() {
        // XDG_DATA_HOME is set before Main starts so the agent's data lands in a fresh temp
        // folder; the JalreLor subfolder is created here so the ledger can be written before the
        // agent reads it.
        string data = Ui.TempFolder(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Folder = Path.Combine(data, "JalreLor"); Directory.CreateDirectory(Folder);
        // A print that was still sending when the agent last stopped.
        string fingerprint; using (SHA256 hash = SHA256.Create()) fingerprint = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(JobBody)));
        // The ledger maps job id to Job; status "sending" stands for a print that never finished,
        // which the agent is later expected to report as "unknown".
        File.WriteAllText(Path.Combine(Folder, "job-ledger.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, Job> { { JobId, new Job { fingerprint = fingerprint, status = "sending" } } }));
        // exit stays -1 until Main returns, so Dispose can tell a Main that is still running from
        // one that ended with 0.
        thread = Ui.Sta(() => exit = Agent.Main(new string[0]));
        Window = (Agent)Ui.Window("Miletor Yazdırma · 2.2");
        // Polls until the label leaves its checking text, so StartState holds the first settled
        // connection state.
        Label connection = Ui.Field<Label>(Window, "connectionLabel"); StartState = Ui.Until(() => connection.Text == "Bağlantı kontrol ediliyor" ? null : connection.Text);
    }
    /// <summary>
    /// Reads the private token field on every call, so a token issued after a reset is picked up
    /// without rebuilding the fixture.
    /// </summary>
    public string Auth { get { return Site + "Authorization: Bearer " + Ui.Field<string>(Window, "token") + "\r\n"; } }
    /// <summary>
    /// First throws if no menu item has this text; the click is posted with BeginInvoke and this
    /// returns before it runs.
    /// </summary>
    public void Tray(string item) { ToolStripItem entry = Ui.Field<NotifyIcon>(Window, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item); Window.BeginInvoke(new Action(entry.PerformClick)); }
    /// <summary>Job 13: the tray's Kapat stops the server and ends Main with 0.</summary>
    public void Dispose() {
        Tray("Kapat"); if (!thread.Join(10000) || exit != 0) throw new Exception("Kapat uygulamayı sonlandırmadı.");
        // A refused TCP connection is the proof that the listener closed.
        bool listening = true; try { new TcpClient("127.0.0.1", 17465).Close(); } catch (SocketException) { listening = false; }
        if (listening) throw new Exception("Kapat sonrası yerel bağlantı açık kaldı.");
    }
}

/// <summary>
/// IClassFixture gives every test in this class the same RunningAgent and disposes it once after
/// the last test.
/// </summary>
public class AgentTests : IClassFixture<RunningAgent> {
    const string Site = RunningAgent.Site;
    readonly RunningAgent agent;
    public AgentTests(RunningAgent agent) { this.agent = agent; }

    [Fact] public void CheckPasses() { Assert.Equal(0, Agent.Main(new[] { "--check" })); }

    [Fact] public void StartsWithTokenReportAndReadyConnection() {
        Assert.Equal("Yerel bağlantı hazır", agent.StartState);
        Assert.True(File.Exists(Path.Combine(agent.Folder, "connection.dat")));
        Assert.Contains("yerel bağlantı başlatıldı: 127.0.0.1:17465", File.ReadAllText(Path.Combine(agent.Folder, "print-report.txt")));
    }

    /// <summary>
    /// Without an Origin header the reply carries no CORS header; with the site origin it echoes
    /// that origin; the www form of the origin is also accepted.
    /// </summary>
    [Fact] public void HealthAnswersWithoutOriginAndToTheSite() {
        string plain = Ui.Call("GET", "/health"), site = Ui.Call("GET", "/health", Site);
        Assert.StartsWith("HTTP/1.1 200", plain); Assert.Contains("{\"app\":\"JalreLor\",\"version\":\"2.2.0\"", plain); Assert.Contains("\"busy\":false", plain); Assert.DoesNotContain("Access-Control-Allow-Origin", plain);
        Assert.Contains("Access-Control-Allow-Origin: https://miletor.tr\r\n", site);
        Assert.StartsWith("HTTP/1.1 200", Ui.Call("GET", "/health", "Origin: https://www.miletor.tr\r\n"));
    }

    /// <summary>
    /// The first connect blocks while the permission dialog is open, a second one meanwhile gets
    /// 409, and refusing answers the first with 403. The token is cut from the granted JSON by
    /// splitting on "token":" and reading up to the next quote. Paper sizes are in centimetres: US
    /// Letter is 21.59 × 27.94.
    /// </summary>
    [Fact] public async System.Threading.Tasks.Task ConnectAsksThenItsTokenOpensPrintersAndDiagnostics() {
        var refused = System.Threading.Tasks.Task.Run(() => Ui.Call("POST", "/connect", Site, "{}"));
        Form dialog = Ui.Window("Miletor bağlantı izni");
        Assert.StartsWith("HTTP/1.1 409", Ui.Call("POST", "/connect", Site, "{}"));
        Ui.Click(Ui.Named(dialog, "İzin verme")); Assert.StartsWith("HTTP/1.1 403", await refused);
        var granted = System.Threading.Tasks.Task.Run(() => Ui.Call("POST", "/connect", Site, "{}"));
        Ui.Click(Ui.Named(Ui.Window("Miletor bağlantı izni"), "Miletor'ye izin ver"));
        string token = (await granted).Split(new[] { "\"token\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
        string auth = Site + "Authorization: Bearer " + token + "\r\n", printers = Ui.Call("GET", "/printers", auth);
        Assert.StartsWith("HTTP/1.1 200", printers); Assert.Contains("{\"name\":\"Kart_Yazici\"", printers); Assert.Contains("{\"kind\":1,\"name\":\"US Letter\",\"width\":21.59,\"height\":27.94}", printers); Assert.DoesNotContain("\"name\":\"PDF\"", printers);
        string diagnostics = Ui.Call("GET", "/diagnostics", auth);
        Assert.StartsWith("HTTP/1.1 200", diagnostics); Assert.Contains("yerel bağlantı başlatıldı", diagnostics);
    }

    /// <summary>
    /// Retired routes give 400 and an unknown route 404; OPTIONS on /printers answers 200 without a
    /// token so preflight requests can pass.
    /// </summary>
    [Fact] public void RetiredAndUnknownRoutes() {
        Assert.StartsWith("HTTP/1.1 400", Ui.Call("POST", "/pair", Site, "{}"));
        Assert.StartsWith("HTTP/1.1 400", Ui.Call("POST", "/configure", agent.Auth, "{}"));
        Assert.StartsWith("HTTP/1.1 404", Ui.Call("GET", "/nothing", agent.Auth));
        string options = Ui.Call("OPTIONS", "/printers", Site);
        Assert.StartsWith("HTTP/1.1 200", options); Assert.Contains("Access-Control-Allow-Headers: Content-Type, Authorization", options);
    }

    [Fact] public void AccessRulesRefuseStrangersAndOverload() {
        // Ui.Call adds no Host header of its own when the given headers contain one, so this
        // request carries only the localhost host, which is refused.
        Assert.StartsWith("HTTP/1.1 403", Ui.Call("GET", "/health", "Host: localhost:17465\r\n"));
        // An origin that only begins with the site's host name is refused, as is the same host
        // over plain http.
        Assert.StartsWith("HTTP/1.1 403", Ui.Call("GET", "/health", "Origin: https://miletor.tr.evil.test\r\n"));
        Assert.StartsWith("HTTP/1.1 403", Ui.Call("GET", "/printers", "Origin: http://miletor.tr\r\n"));
        Assert.StartsWith("HTTP/1.1 401", Ui.Call("GET", "/printers", Site));
        Assert.StartsWith("HTTP/1.1 401", Ui.Call("GET", "/printers", Site + "Authorization: Bearer wrong\r\n"));
        // Holding the agent's private deviceLock from another thread makes the printer request
        // find the device busy and answer 409; the finally releases it so later requests are not
        // blocked.
        object device = Ui.Field<object>(agent.Window, "deviceLock"); ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false);
        Thread holder = new Thread(() => { lock (device) { held.Set(); release.WaitOne(); } }); holder.Start(); held.WaitOne();
        try { Assert.StartsWith("HTTP/1.1 409", Ui.Call("GET", "/printers", agent.Auth)); } finally { release.Set(); holder.Join(); }
        // The sleep lets earlier connections close first; with eight idle connections held open,
        // the test expects a ninth to be answered 503 at once. The finally closes them and polls
        // /health until the agent serves again.
        Thread.Sleep(200); List<TcpClient> idle = Enumerable.Range(0, 8).Select(i => new TcpClient("127.0.0.1", 17465)).ToList();
        try { using (TcpClient extra = new TcpClient("127.0.0.1", 17465)) using (StreamReader reader = new StreamReader(extra.GetStream())) Assert.StartsWith("HTTP/1.1 503", reader.ReadToEnd()); }
        finally { idle.ForEach(c => c.Close()); Ui.Until(() => Ui.Call("GET", "/health").StartsWith("HTTP/1.1 200") ? "" : null); }
    }

    /// <summary>Jobs 8 and 9 up to the driver calls: every refusal that comes before winspool.</summary>
    [Fact] public void PreviewAndPrintRefuseBadRequests() {
        // The job prefix ends in a comma so the size fields can follow; a new Guid per run keeps
        // the id out of the ledger.
        string sizes = "\"paperWidth\":8.56,\"paperHeight\":5.4,\"cardWidth\":8.56,\"cardHeight\":5.4", job = "{\"jobId\":\"" + Guid.NewGuid() + "\",\"printer\":\"Kart_Yazici\",\"copies\":1,";
        string png = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0 });
        // Each case is route, body and the expected start of the error message; every case must be
        // refused with 400 before any printer call is made.
        foreach (string[] c in new[] {
            new[] { "/preview", "{\"printer\":\"Yok\"," + sizes + ",\"ratio\":1.5}", "Geçerli bir fiziksel yazıcı seçin." },
            new[] { "/preview", "{\"printer\":\"PDF\"," + sizes + ",\"ratio\":1.5}", "Geçerli bir fiziksel yazıcı seçin." },
            new[] { "/preview", "{\"printer\":\"Kart_Yazici\",\"paperWidth\":0.5,\"paperHeight\":5.4,\"cardWidth\":1,\"cardHeight\":1,\"ratio\":1}", "Geçersiz ölçü: paperWidth" },
            new[] { "/print", "{\"jobId\":\"kart-1\"," + sizes + "}", "Baskı kimliği geçersiz." },
            new[] { "/print", job.Replace("\"copies\":1", "\"copies\":1.5") + sizes + "}", "Kopya sayısı tam sayı olmalıdır." },
            new[] { "/print", job + sizes.Replace("\"cardWidth\":8.56", "\"cardWidth\":9") + "}", "Kart kâğıda sığmıyor." },
            new[] { "/print", job + sizes + ",\"image\":\"data:image/jpeg;base64,AAAA\"}", "Yalnızca PNG kart görseli kabul edilir." },
            new[] { "/print", job + sizes + ",\"image\":\"" + png + "\"}", "Görsel çözünürlüğü çok büyük." } }) {
            string reply = Ui.Call("POST", c[0], agent.Auth, c[1]);
            Assert.StartsWith("HTTP/1.1 400", reply); Assert.Contains("{\"error\":\"" + c[2], reply);
        }
    }

    /// <summary>
    /// Resending the seeded body is answered from the ledger with status "unknown", without a new
    /// print. The upper-case id with other content is expected to match the same entry and be
    /// refused.
    /// </summary>
    [Fact] public void PrintAnswersAnInterruptedJobFromTheLedger() {
        string again = Ui.Call("POST", "/print", agent.Auth, RunningAgent.JobBody);
        Assert.StartsWith("HTTP/1.1 200", again); Assert.Contains("\"status\":\"unknown\"", again);
        Assert.Contains("Baskı kimliği farklı içerikle kullanılamaz.", Ui.Call("POST", "/print", agent.Auth, "{\"jobId\":\"" + RunningAgent.JobId.ToUpperInvariant() + "\",\"copies\":2}"));
    }

    /// <summary>
    /// The reset is polled because the old token may still work briefly; agent.Auth then reads the
    /// new one. Closing the window only hides it, and a second Main returns 0 and shows that window
    /// again.
    /// </summary>
    [Fact] public void WindowTestsResetsHidesAndReturns() {
        Agent window = agent.Window;
        Ui.Click(Ui.Named(window, "Bağlantıyı test et")); Assert.StartsWith("Yerel bağlantı testi başarılı", Ui.Answer("Miletor · Bağlantı testi"));
        string old = agent.Auth; Ui.Click(Ui.Named(window, "Bağlantıları kaldır")); Ui.Answer("Miletor");
        Assert.StartsWith("HTTP/1.1 401", Ui.Until(() => { string r = Ui.Call("GET", "/diagnostics", old); return r.StartsWith("HTTP/1.1 401") ? r : null; }));
        Assert.StartsWith("HTTP/1.1 200", Ui.Call("GET", "/diagnostics", agent.Auth));
        Ui.Click(Ui.Named(window, "Arka planda çalıştır")); Ui.Until(() => window.Visible ? null : "");
        agent.Tray("Bağlantı ekranını aç"); Ui.Until(() => window.Visible ? "" : null);
        window.Invoke(new Action(window.Close)); Ui.Until(() => window.Visible ? null : ""); Assert.False(window.IsDisposed);
        Assert.Equal(0, Agent.Main(new string[0])); Ui.Until(() => window.Visible ? "" : null);
    }

    /// <summary>
    /// The tray check shows its result in a message box, which Answer reads and closes.
    /// </summary>
    [Fact] public void TrayPrinterCheckListsOnlyPhysicalPrinters() {
        agent.Tray("Yazıcıları kontrol et"); string text = Ui.Answer("Miletor · Yazıcı kontrolü");
        Assert.Contains("Kart_Yazici — Windows bağlantısı hazır", text); Assert.DoesNotContain("PDF", text);
    }
}
