/*
 * Shared TCP listener for instrument connections. Start listens on all interfaces and runs a
 * background accept thread, which starts a background thread per client and hands the client to
 * the subclass's HandleClient. The volatile Running flag is shared by all these threads. Stop
 * clears it, stops the listener and closes every tracked client, so blocked accept and read calls
 * fail and the loops exit. Events are raised on these worker threads, not on the thread that
 * called Start.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QcMain.Services;

namespace QcMain.Lis
{
    /// <summary>پایهٔ مشترک شنود TCP (دستگاه به میزبان وصل می‌شود).</summary>
    public abstract class LisTcpHostBase : ILisHost, IDisposable
    {
        private readonly int _listenPort;
        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Open connections kept so Stop can close them. Accept, client and Stop threads all touch
        /// this list, so every access locks _sync.
        /// </summary>
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _sync = new object();

        public event Action<string> Trace;
        public event Action<string> Error;
        public event Action<LabMessage> MessageReceived;

        protected readonly QcLisDeviceProfile Profile;
        /// <summary>
        /// Volatile so a Stop on one thread is seen by the accept and client loops on other
        /// threads.
        /// </summary>
        protected volatile bool Running;

        protected LisTcpHostBase(QcLisDeviceProfile profile, int listenPort)
        {
            Profile = profile; _listenPort = listenPort;
        }

        public void Start()
        {
            // Start cannot run twice without a Stop in between. If the port is in use,
            // _listener.Start throws before Running is set.
            if (Running) throw new InvalidOperationException("دریافت از قبل در حال اجراست.");
            _listener = new TcpListener(IPAddress.Any, _listenPort);
            _listener.Start();
            Running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "LIS-TCP-Accept" };
            _acceptThread.Start();
            RaiseTrace("در انتظار اتصال دستگاه روی پورت " + _listenPort + " (" + Profile.DisplayName + ")");
        }

        public void Stop()
        {
            // Running is cleared first so the exceptions raised by stopping the listener and
            // closing clients are treated as shutdown rather than reported as errors.
            Running = false;
            try { if (_listener != null) _listener.Stop(); } catch {}
            lock (_sync)
            {
                foreach (TcpClient c in _clients) { try { c.Close(); } catch {} }
                _clients.Clear();
            }
            _listener = null;
            RaiseTrace("شنود TCP متوقف شد");
        }

        private void AcceptLoop()
        {
            while (Running)
            {
                try
                {
                    // The field is copied to a local because Stop may set it to null at any
                    // moment.
                    TcpListener l = _listener;
                    if (l == null) break;
                    TcpClient client = l.AcceptTcpClient();
                    lock (_sync) _clients.Add(client);
                    RaiseTrace("دستگاه وصل شد: " + client.Client.RemoteEndPoint);
                    // One thread per client keeps a slow device from blocking new connections. As
                    // background threads, they do not keep the process alive.
                    Thread t = new Thread(() => RunClient(client)) { IsBackground = true };
                    t.Start();
                }
                catch (SocketException) { if (!Running) break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex) { if (Running) RaiseError("خطای اتصال: " + ex.Message); }
            }
        }

        /// <summary>
        /// However the handler exits, an exception becomes an Error event and the client is removed
        /// from the list and closed.
        /// </summary>
        private void RunClient(TcpClient client)
        {
            try { HandleClient(client); }
            catch (Exception ex) { RaiseError("خطای ارتباط با دستگاه: " + ex.Message); }
            finally
            {
                lock (_sync) _clients.Remove(client);
                try { client.Close(); } catch {}
                RaiseTrace("اتصال دستگاه قطع شد");
            }
        }

        /// <summary>ارتباط یک کلاینت را مدیریت می‌کند (اسکلت TCP مشترک).</summary>
        protected abstract void HandleClient(TcpClient client);

        /// <summary>
        /// Unlike trace and error, an exception thrown by a handler here is not swallowed. It goes
        /// back to whoever raised the message.
        /// </summary>
        protected void RaiseMessage(LabMessage msg) { var h = MessageReceived; if (h != null) h(msg); }
        protected void RaiseTrace(string t) { try { var h = Trace; if (h != null) h(t); } catch {} }
        protected void RaiseError(string t) { try { var h = Error; if (h != null) h(t); } catch {} }

        public void Dispose()
        {
            // Only the first call stops the host; later calls return at once.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
        private bool _disposed;
    }
}
