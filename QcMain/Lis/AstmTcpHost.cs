/*
 * Accepts ASTM traffic from an instrument that connects over TCP. Each connection gets its own
 * AstmSessionEngine, whose trace, error and message events are forwarded through the base host's
 * events, and whose single control bytes are written straight back to the same socket.
 */
using System;
using System.Net.Sockets;
using QcMain.Services;

namespace QcMain.Lis
{
    /// <summary>دریافت ASTM از طریق TCP (وصل شدن دستگاه به میزبان).</summary>
    public sealed class AstmTcpHost : LisTcpHostBase
    {
        public AstmTcpHost(QcLisDeviceProfile profile, int listenPort) : base(profile, listenPort) { }

        protected override void HandleClient(TcpClient client)
        {
            AstmSessionEngine eng = new AstmSessionEngine(Profile);
            eng.Trace += RaiseTrace;
            eng.Error += RaiseError;
            eng.MessageReceived += RaiseMessage;
            NetworkStream stream = client.GetStream();
            eng.WriteControl = b => { stream.Write(new byte[] { b }, 0, 1); stream.Flush(); };

            byte[] buf = new byte[4096];
            while (Running && client.Connected)
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch { break; }
                if (n <= 0) break;
                // A new array of exactly n bytes goes to the engine because buf is reused by the
                // next read. For example, a 37-byte read passes a 37-byte chunk, with no stale
                // bytes from earlier reads.
                byte[] chunk = new byte[n];
                Buffer.BlockCopy(buf, 0, chunk, 0, n);
                eng.ProcessBytes(chunk);
            }
        }
    }
}
