/*
 * Builds and runs the connection that feeds device data into the LIS parsers. LisHostFactory
 * chooses a host class from the profile's transport. AstmSerialHost owns a SerialPort and passes
 * every received byte to an AstmSessionEngine. The engine writes ACK bytes back through the same
 * port, and the host re-raises the engine's Trace, Error and MessageReceived events as its own.
 * Data flows only after Start; Stop or Dispose closes the port and clears engine state.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using QcMain.Models;
using QcMain.Services;

namespace QcMain.Lis
{
    public static class LisHostFactory
    {
        public static ILisHost Create(QcLisDeviceProfile profile, QcMain.Models.QcLisProfile settings)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (settings == null) throw new ArgumentNullException("settings");

            // اگر پورت در تنظیمات تعیین نشده بود پورت پیش‌فرض پروفایل استفاده میشود
            var port = settings.TcpPort > 0 ? settings.TcpPort : profile.TcpListenPort;

            // A settings port above zero overrides the profile's listening port, and only the TCP
            // hosts use it. SerialAstm throws when no COM port name is set. TcpAstm builds the
            // ASTM TCP host, and any other transport value gets the HL7 MLLP host.
            switch (profile.Transport)
            {
                case QcMain.Models.QcLisTransport.SerialAstm:
                    if (string.IsNullOrWhiteSpace(settings.ComPort))
                        throw new InvalidOperationException(
                            "پورت سریال در تنظیم دریافت LIS تعیین نشده است.");
                    return new AstmSerialHost(profile, settings.ComPort);
                case QcMain.Models.QcLisTransport.TcpAstm:
                    return new AstmTcpHost(profile, port);
                default:
                    return new Hl7MllpHost(profile, port);
            }
        }
    }

    /// <summary>میزبان درگاه سریال برای پروتکل ASTM.</summary>
    public sealed class AstmSerialHost : ILisHost
    {
        private readonly QcLisDeviceProfile _profile;
        private readonly string _comPort;
        private readonly AstmSessionEngine _engine;
        private SerialPort _port;
        private bool _disposed;

        public event Action<string> Trace;
        public event Action<string> Error;
        public event Action<LabMessage> MessageReceived;

        public AstmSerialHost(QcLisDeviceProfile profile, string comPort)
        {
            _profile = profile;
            _comPort = comPort;
            // Engine events are wired once here, so they stay connected across repeated Start and
            // Stop calls. Raise swallows exceptions from Trace and Error handlers.
            _engine = new AstmSessionEngine(profile);
            _engine.Trace += t => Raise(Trace, t);
            _engine.Error += t => Raise(Error, t);
            _engine.MessageReceived += m => MessageReceived?.Invoke(m);
        }

        public void Start()
        {
            // Only an open port blocks a second Start.
            if (_port != null && _port.IsOpen) throw new InvalidOperationException("دریافت از قبل در حال اجراست.");
            _port = new SerialPort
            {
                PortName = _comPort,
                BaudRate = _profile.BaudRate,
                Parity = _profile.Parity,
                DataBits = _profile.DataBits,
                StopBits = _profile.StopBits,
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = 500,
                WriteTimeout = 500
            };
            _port.DataReceived += Port_DataReceived;
            // The writer reads _port on each call, so once Stop nulls the field, a late ACK is
            // skipped instead of being written to a closed port.
            _engine.WriteControl = b =>
            {
                if (_port != null && _port.IsOpen)
                    _port.Write(new[] { b }, 0, 1);
            };
            _port.Open();
            // Mono raises no DataReceived (and has no ReceivedBytesThreshold, 1 by default): a background reader polls the port
            var polled = _port;
            if (Type.GetType("Mono.Runtime") != null)
                new System.Threading.Thread(() => { while (_port == polled) { Port_DataReceived(null, null); System.Threading.Thread.Sleep(20); } }) { IsBackground = true }.Start();
            // Runs after Open so partial frames left from an earlier session are not joined to new
            // data.
            _engine.Reset();
            Raise(Trace, "درگاه " + _comPort + " با سرعت " + _port.BaudRate + " باز شد (" + _profile.DisplayName + ")");
        }

        public void Stop()
        {
            if (_port == null) return;
            // Each step is wrapped separately so one failing call does not stop the rest of the
            // shutdown. Buffers are discarded before Close, so pending bytes are dropped.
            try { _port.DataReceived -= Port_DataReceived; } catch { }
            try
            {
                if (_port.IsOpen)
                {
                    _port.DiscardInBuffer();
                    _port.DiscardOutBuffer();
                    _port.Close();
                }
            }
            catch { }
            try { _port.Dispose(); } catch { }
            _port = null;
            _engine.Reset();
            Raise(Trace, "درگاه سریال بسته شد");
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // A local copy keeps this handler on one port object even if Stop nulls the field
                // in the meantime.
                var port = _port;
                if (port == null) return;
                int n = port.BytesToRead;
                if (n <= 0) return;
                var buf = new byte[n];
                int read = port.Read(buf, 0, n);
                if (read <= 0) return;
                // When Read returns fewer bytes than BytesToRead reported, the buffer is cut down
                // so the engine never sees unfilled zero bytes.
                if (read != n) { var b2 = new byte[read]; Buffer.BlockCopy(buf, 0, b2, 0, read); buf = b2; }
                _engine.ProcessBytes(buf);
            }
            catch (Exception ex)
            {
                Raise(Error, "خواندن از درگاه ناموفق بود: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // The flag makes Dispose run Stop once; Stop itself also returns early once _port is
            // null.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private static void Raise(Action<string> h, string t)
        {
            try { if (h != null) h(t); } catch { }
        }
    }
}
