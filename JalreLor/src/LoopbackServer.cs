/*
 * Runs a small TCP server on the loopback address and passes each accepted connection's stream to
 * a caller-supplied handler on its own thread. One background thread accepts connections. A
 * semaphore caps the number served at once at eight, and a lock-guarded set tracks the open
 * clients so Stop can close them. Any extra connection gets an immediate 503 JSON reply and is
 * closed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JalreLor
{
    public sealed class LoopbackServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Action<Stream> handler;
        private readonly Action<string> log;
        private Thread acceptThread;
        private volatile bool running;
        /// <summary>
        /// A slot is taken by Wait(0) in Accept and given back in the finally of Process, so at
        /// most eight handlers run together.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(8, 8);
        private readonly object sync = new object();
        private readonly System.Collections.Generic.HashSet<TcpClient> clients = new System.Collections.Generic.HashSet<TcpClient>();

        public LoopbackServer(int port, Action<Stream> handler, Action<string> log)
        {
            this.handler = handler; this.log = log; listener = new TcpListener(IPAddress.Loopback, port);
        }
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        /// <summary>
        /// running must be true before the thread starts, or the accept loop would exit at once.
        /// </summary>
        public void Start() { listener.Start(16); running = true; acceptThread = new Thread(Accept); acceptThread.IsBackground = true; acceptThread.Name = "Miletor local connections"; acceptThread.Start(); }
        private void Log(string message) { try { if (log != null) log(message); } catch { } }
        private void Accept()
        {
            while (running)
            {
                TcpClient client = null;
                // When Stop closes the listener, the blocking accept throws and the loop ends.
                // Otherwise a client already added to the set is closed and its slot returned, and
                // the loop pauses 50 ms before retrying.
                try {
                    client = listener.AcceptTcpClient();
                    // Wait(0) never blocks. When every slot is taken, the client gets a 503 and is
                    // disposed without holding a slot.
                    if (!slots.Wait(0)) { using (client) { client.SendTimeout = 1000; Fail(client.GetStream(), 503); } continue; }
                    lock (sync) clients.Add(client);
                    TcpClient accepted = client;
                    Thread thread = new Thread(delegate () { Process(accepted); });
                    thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
                } catch (Exception ex) { if (!running) break; if (client != null) { bool owned; lock (sync) owned = clients.Remove(client); try { client.Close(); } catch { } if (owned) slots.Release(); } Log("Yerel bağlantı kabul edilemedi: " + ex.GetType().Name); Thread.Sleep(50); }
            }
        }
        private void Process(TcpClient client)
        {
            // Whatever path the handler takes, the outer finally removes the client and releases
            // the slot taken in Accept.
            try {
                using (client) { client.NoDelay = true; client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
                    // A handler exception is logged and answered with a 400 on the same stream; a
                    // failure of that write is ignored.
                    using (NetworkStream stream = client.GetStream()) { stream.ReadTimeout = 5000; stream.WriteTimeout = 5000; try { handler(stream); } catch (Exception ex) { Log("Yerel HTTP isteği tamamlanamadı: " + ex.GetType().Name); try { Fail(stream, 400); } catch { } } }
                }
            } catch (Exception ex) { Log("Yerel bağlantı kapandı: " + ex.GetType().Name); } finally { lock (sync) clients.Remove(client); slots.Release(); }
        }
        /// <summary>
        /// Writes a complete HTTP/1.1 error reply. Status 503 gets the busy body and any other
        /// status the processing-failed body, with Content-Length counting UTF-8 bytes.
        /// </summary>
        private static void Fail(Stream stream, int status)
        {
            byte[] body = Encoding.UTF8.GetBytes(status == 503 ? "{\"error\":\"connection_busy\"}" : "{\"error\":\"connection_processing_failed\"}");
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Error\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length); stream.Flush();
        }
        /// <summary>
        /// Clients are copied under the lock and closed outside it. Join is skipped when Stop runs
        /// on the accept thread itself, since a thread cannot wait for itself.
        /// </summary>
        public void Stop() { running = false; listener.Stop(); TcpClient[] open; lock (sync) { open = new TcpClient[clients.Count]; clients.CopyTo(open); } foreach (TcpClient c in open) try { c.Close(); } catch { } if (acceptThread != null && acceptThread != Thread.CurrentThread) acceptThread.Join(500); }
        public void Dispose() { Stop(); }
    }
}
