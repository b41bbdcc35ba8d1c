using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One agent on the fixed port and one process-wide data folder: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the programs' own windows and the agent's HTTP port as a user or the site would.</summary>
static class Ui {
    /// <summary>
    /// Mono posts every await continuation to the thread that first made a WindowsFormsSynchronizationContext,
    /// so one UI thread lives as long as the tests and hosts the setup window.
    /// </summary>
    static readonly Control pump;
    static Ui() { ManualResetEvent ready = new ManualResetEvent(false); Control made = null; Sta(() => { new WindowsFormsSynchronizationContext(); made = new Control(); made.CreateControl(); ready.Set(); Application.Run(); }); ready.WaitOne(); pump = made; }
    public static T OnUi<T>(Func<T> make) { return (T)pump.Invoke(make); }
    public static T Until<T>(Func<T> probe, int seconds = 20) where T : class { Stopwatch clock = Stopwatch.StartNew(); while (clock.Elapsed.TotalSeconds < seconds) { T found = probe(); if (found != null) return found; Thread.Sleep(50); } throw new TimeoutException("Beklenen durum gelmedi."); }
    public static Form Window(string title) { return Until(() => Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Text == title)); }
    public static Thread Sta(ThreadStart body) { Thread thread = new Thread(body) { IsBackground = true }; thread.SetApartmentState(ApartmentState.STA); thread.Start(); return thread; }
    public static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }
    public static Control Named(Control parent, string text) { return parent.Controls.Cast<Control>().First(c => c.Text == text); }
    public static void Click(Control control) { control.BeginInvoke(new Action(((Button)control).PerformClick)); }
    /// <summary>The text of the open message box with this caption, which is then answered with its button.</summary>
    public static string Answer(string caption, int button = 0) { Form box = Window(caption); string text = Field<string>(box, "msgbox_text"); box.Invoke(new Action(Field<Button[]>(box, "buttons")[button].PerformClick)); return text; }
    public static string TempFolder() { string path = Path.Combine(Path.GetTempPath(), "miletor-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    /// <summary>A raw HTTP/1.1 exchange with the agent; the whole reply, status line first.</summary>
    public static string Call(string method, string path, string headers = "", string body = null) {
        using (TcpClient client = new TcpClient("127.0.0.1", 17465)) using (NetworkStream stream = client.GetStream()) {
            byte[] payload = Encoding.UTF8.GetBytes(body ?? string.Empty);
            string head = method + " " + path + " HTTP/1.1\r\n" + (headers.Contains("Host:") ? string.Empty : "Host: 127.0.0.1:17465\r\n") + headers + (body == null ? string.Empty : "Content-Type: application/json\r\nContent-Length: " + payload.Length + "\r\n") + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head); stream.Write(bytes, 0, bytes.Length); stream.Write(payload, 0, payload.Length);
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
