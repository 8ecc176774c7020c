/*
 * Checks the instrument interface. ASTM and HL7 text is parsed into LabMessage, and the ASTM
 * session engine acknowledges control bytes and frames and delivers the message. A TCP host from
 * LisHostFactory feeds QcLisBatchBuilder, and a reader splits daily ASTM text journals. Frame
 * builds one ASTM frame, and the session tests send ENQ (0x05), then the frames, then EOT (0x04),
 * the order in which the engine is fed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QcMain.Lis;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    public class LisParserTests
    {
        [Fact]
        public void AstmMessageCarriesSpecimenPatientAndResults()
        {
            // Records are separated by CR, and each begins with its frame digit. Fields split on |
            // and components on ^. So the O record's ^S-123 yields specimen S-123, Doe^John
            // becomes "Doe John", and the R record's fourth and fifth components give GLU and
            // Glucose.
            string text = "1H|\\^&|||BS-200\r2P|1||PID77||Doe^John|||M\r3O|1|^S-123||^^^GLU\r4R|1|^^^GLU^Glucose|5.4|mmol/L|3.9-6.1|N||F||||20260512093000\r5L|1|N\r";
            var msg = AstmMessageParser.Parse(text, QcLisDeviceCatalog.Find("generic-astm"));

            Assert.Equal("S-123", msg.SpecimenId);
            Assert.Equal("PID77", msg.PatientId);
            Assert.Equal("Doe John", msg.PatientName);
            var r = Assert.Single(msg.Results);
            Assert.Equal("GLU", r.TestCode);
            Assert.Equal("Glucose", r.TestName);
            Assert.Equal("5.4", r.Value);
            // The last R field, a fourteen-digit stamp running from year to second, becomes
            // CompletedAt.
            Assert.Equal(new DateTime(2026, 5, 12, 9, 30, 0), r.CompletedAt);
        }

        [Fact]
        public void AstmSessionAcknowledgesFramesAndDeliversTheMessage()
        {
            var engine = new AstmSessionEngine(QcLisDeviceCatalog.Find("generic-astm"));
            var sent = new System.Collections.Generic.List<byte>();
            // Captures every control byte the engine writes back. The assertion below expects only
            // ACK (0x06): at least one for the ENQ and one for the frame.
            engine.WriteControl = b => sent.Add(b);
            LabMessage got = null;
            engine.MessageReceived += m => got = m;

            string body = "1H|\\^&\rP|1||P1\rO|1|^L-9\rR|1|^^^HGB|13.2|g/dL\rL|1|N\r";
            byte[] frame = Frame(body);
            engine.ProcessBytes(new byte[] { 0x05 });
            engine.ProcessBytes(frame);
            engine.ProcessBytes(new byte[] { 0x04 });

            Assert.True(sent.Count >= 2 && sent.All(b => b == 0x06));
            Assert.NotNull(got);
            Assert.Equal("L-9", got.SpecimenId);
            Assert.Equal("13.2", got.Results.Single().Value);
        }

        /// <summary>A result record split over an ETB frame and the next frame comes out whole.</summary>
        [Fact]
        public void AstmRecordSplitOverAnEtbFrameIsJoined()
        {
            var engine = new AstmSessionEngine(QcLisDeviceCatalog.Find("generic-astm"));
            engine.WriteControl = b => { };
            LabMessage got = null;
            engine.MessageReceived += m => got = m;

            engine.ProcessBytes(new byte[] { 0x05 });
            // 0x17 is ETB, so the first frame ends mid-value at 13. The next frame's leading 2 is
            // its frame number, so its text continues with .2, and the joined value is 13.2.
            engine.ProcessBytes(Frame("1H|\\^&\rP|1||P1\rO|1|^L-9\rR|1|^^^HGB|13", "\x17"));
            engine.ProcessBytes(Frame("2.2|g/dL\rL|1|N\r"));
            engine.ProcessBytes(new byte[] { 0x04 });

            Assert.Equal("13.2", got.Results.Single().Value);
        }

        [Fact]
        public void TcpHostReceivesAControlSampleThatBecomesTheDaysBatch()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is then stopped to
            // release that port for the host.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // the receive form's start: the saved profile's model and port, a fixed control code
            var profile = QcMain.Models.QcLisProfile.CreateDefault("14041101");
            profile.DeviceProfileId = "mindray-bc6200";
            profile.TcpPort = port;
            // Under the SavedCode rule, the message whose patient id equals PatientCode QC1 is
            // treated as the control sample.
            profile.PatientRule = QcMain.Models.QcLisPatientRule.SavedCode;
            profile.PatientCode = "QC1";
            var received = new System.Collections.Concurrent.BlockingCollection<LabMessage>();
            using (ILisHost host = LisHostFactory.Create(QcLisDeviceCatalog.Find(profile.DeviceProfileId), profile))
            {
                Assert.IsType<AstmTcpHost>(host);
                // The BlockingCollection lets the test thread wait for the messages that the host
                // raises.
                host.MessageReceived += received.Add;
                host.Start();
                using (var device = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                {
                    var stream = device.GetStream();
                    foreach (string body in new[] { "P|1||P7\rO|1|^S-1\rR|1|^^^GLU|88|mg/dL||||F||||20260512080000\r",
                                                    "P|1||QC1\rO|1|^L-55\rR|1|^^^GLU|104|mg/dL||||F||||20260512093000\rR|2|^^^CHOL|215|mg/dL||||F||||20260512093000\r" })
                    {
                        // Each message goes as ENQ, then one frame holding header, body and
                        // terminator, then EOT, all on the same connection.
                        var bytes = new[] { (byte)0x05 }.Concat(Frame("1H|\\^&\r" + body + "L|1|N\r")).Concat(new byte[] { 0x04 }).ToArray();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    // Collects the two messages, waiting up to five seconds for each one.
                    var messages = new System.Collections.Generic.List<LabMessage>();
                    LabMessage m;
                    while (messages.Count < 2 && received.TryTake(out m, 5000)) messages.Add(m);
                    // Only the QC1 message becomes a batch. The P7 patient sample is left out,
                    // which Single checks.
                    var batch = Assert.Single(QcLisBatchBuilder.Build(messages, profile, null));
                    Assert.Equal("QC1", batch.SampleCode);
                    Assert.Equal("L-55", batch.LotCandidate);
                    // The batch date is the Persian-calendar form of the results' completion
                    // stamp.
                    Assert.Equal("1405/02/22", batch.ShamsiDate);
                    Assert.Equal(new[] { "104", "215" }, batch.Message.Results.Select(r => r.Value).ToArray());
                }
            }
        }

        static byte[] Frame(string body, string end = "\x03")
        {
            var bytes = Encoding.ASCII.GetBytes(body + end);
            // The checksum covers the body and the end byte but not STX, as a sum modulo 256 in
            // two uppercase hex digits. For example, bytes summing to 419 give 163, written A3.
            int sum = bytes.Sum(b => (int)b) % 256;
            var all = new System.Collections.Generic.List<byte> { 0x02 };
            all.AddRange(bytes);
            all.AddRange(Encoding.ASCII.GetBytes(sum.ToString("X2") + "\r\n"));
            return all.ToArray();
        }

        [Fact]
        public void Hl7MessageReadsObxResultsAndAckEchoesControlId()
        {
            string hl7 = "MSH|^~\\&|BS-200|Lab|||20260512101500||ORU^R01|MSG42|P|2.3.1\rPID|1||P55||Roe^Jane\rOBR|1|SMP-7\rOBX|1|NM|CHOL^Cholesterol||182|mg/dL|120-200|N|||F\r";
            // OBX field 5 gives the value and field 6 the unit. MSH-10 holds the control id MSG42,
            // which the acknowledgement must echo.
            var msg = Hl7MessageParser.Parse(hl7, QcLisDeviceCatalog.Find("mindray-bs200"));

            var r = Assert.Single(msg.Results);
            Assert.Equal("182", r.Value);
            Assert.Equal("mg/dL", r.Unit);
            Assert.Contains("MSG42", Hl7MessageParser.BuildAck(hl7));
        }

        [Fact]
        public void TextJournalReaderSplitsAstmMessagesOfTheDay()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qcj" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The journal uses LF line ends and no frame digits. Each H record starts a new
                // message, giving A1 and then A2.
                File.WriteAllText(Path.Combine(dir, "20260512.txt"),
                    "H|\\^&\nO|1|^A1\nR|1|^^^GLU|90|mg/dL\nL|1\nH|\\^&\nO|1|^A2\nR|1|^^^GLU|95|mg/dL\nL|1\n");
                // Sets the file's last-write time to the requested day as well, matching its name.
                File.SetLastWriteTime(Path.Combine(dir, "20260512.txt"), new DateTime(2026, 5, 12, 12, 0, 0));
                var reader = new AstmTextJournalReader();
                // The same day is passed as both start and end. The last argument receives status
                // text, which is ignored here.
                var list = reader.Read(dir, new DateTime(2026, 5, 12), new DateTime(2026, 5, 12), null, s => { });
                Assert.Equal(new[] { "A1", "A2" }, list.Select(m => m.SpecimenId).ToArray());
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
