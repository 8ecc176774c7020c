/*
 * Receives HL7 v2 messages framed by MLLP (VT, body, FS CR) over TCP, parses each into a
 * LabMessage and answers with an MLLP-framed acknowledgement. Bytes pile up in a per-connection
 * list, and after every read complete frames are cut off its front, while a partial frame waits
 * for more data.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using QcMain.Services;

namespace QcMain.Lis
{
    /// <summary>دریافت HL7 v2 با فریم MLLP روی TCP (وصل شدن دستگاه به میزبان).</summary>
    public sealed class Hl7MllpHost : LisTcpHostBase
    {
        private const byte VT = 0x0B, FS = 0x1C, CR = 0x0D;
        public Hl7MllpHost(QcLisDeviceProfile profile, int listenPort) : base(profile, listenPort) { }

        protected override void HandleClient(TcpClient client)
        {
            List<byte> buffer = new List<byte>();
            byte[] buf = new byte[4096];
            NetworkStream stream = client.GetStream();
            while (Running && client.Connected)
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch { break; }
                if (n <= 0) break;
                for (int i = 0; i < n; i++) buffer.Add(buf[i]);

                string msg;
                // With no VT anywhere in the buffer, no frame can start, so the bytes are dropped
                // with a trace. A partial frame that already holds its VT is kept.
                if (buffer.Count > 0 && buffer.IndexOf(VT) < 0)
                {
                    RaiseTrace("داده غیر HL7 رسید؛ مدل دستگاه یا پروتکل را در تنظیم دریافت بررسی کنید.");
                    buffer.Clear();
                    continue;
                }
                // One read can carry several frames, so extraction repeats until no complete frame
                // is left.
                while (TryExtractMllp(buffer, out msg))
                {
                    // A failure in one message is reported and the loop goes on, keeping the
                    // connection open. If parsing throws, that message gets no acknowledgement.
                    try
                    {
                        RaiseMessage(Hl7MessageParser.Parse(msg, Profile));
                        byte[] ack = FrameMllp(Hl7MessageParser.BuildAck(msg));
                        stream.Write(ack, 0, ack.Length);
                        stream.Flush();
                    }
                    catch (Exception ex) { RaiseError("پردازش پیام HL7 ناموفق بود: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Drops any bytes before the first VT, then cuts out the first complete frame. Example:
        /// [x, VT, A, B, FS, CR] loses x, so FS is found at i=3, the body is GetRange(1, 2) = "AB",
        /// and all five frame bytes are removed.
        /// </summary>
        private static bool TryExtractMllp(List<byte> buffer, out string message)
        {
            message = null;
            int start = buffer.IndexOf(VT);
            if (start < 0) { buffer.Clear(); return false; }
            if (start > 0) buffer.RemoveRange(0, start);
            // The scan stops one short of the end so buffer[i + 1] stays in range. A trailing FS
            // without its CR waits for the next read.
            for (int i = 1; i < buffer.Count - 1; i++)
                if (buffer[i] == FS && buffer[i + 1] == CR)
                {
                    byte[] content = buffer.GetRange(1, i - 1).ToArray();
                    buffer.RemoveRange(0, i + 2);
                    // ASCII decoding turns any byte above 0x7F into '?'.
                    message = Encoding.ASCII.GetString(content);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The output is three bytes longer than the body, so a 10-byte ack becomes 13 bytes: VT,
        /// the body, then FS CR.
        /// </summary>
        private static byte[] FrameMllp(string hl7)
        {
            byte[] body = Encoding.ASCII.GetBytes(hl7);
            byte[] outd = new byte[body.Length + 3];
            outd[0] = VT;
            Buffer.BlockCopy(body, 0, outd, 1, body.Length);
            outd[outd.Length - 2] = FS; outd[outd.Length - 1] = CR;
            return outd;
        }
    }
}
