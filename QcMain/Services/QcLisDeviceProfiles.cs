/*
 * Describes how each supported analyzer model sends results and which transport settings to use
 * for it. QcLisDeviceCatalog.All builds the fixed list through Make, which gives every entry 8
 * data bits, no parity and one stop bit; entries differ in id, transport, baud and TCP listen
 * port. Find looks up an id in that list, and QcLisProfileStore uses the result for summary labels
 * and for a default TCP port when a saved profile has none.
 */
using System.Collections.Generic;
using System.IO.Ports;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// برنامه دستگاه و LIS دو مقوله جدا هستند.
    /// این نمایه فقط پروتکل و پارامترهای انتقال را می\u200Cسازد.
    /// </summary>
    public sealed class QcLisDeviceProfile
    {
        /// <summary>
        /// Stable key stored in saved settings and matched by Find without regard to case.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Notes { get; set; }
        public QcLisTransport Transport { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        /// <summary>
        /// Local port to listen on for the TCP transports; serial entries in the catalog set it to
        /// 0.
        /// </summary>
        public int TcpListenPort { get; set; }
        /// <summary>
        /// True only for the two TCP transports. Callers use it to choose between showing a TCP
        /// port and a COM port.
        /// </summary>
        public bool UsesTcp
        {
            get { return Transport == QcLisTransport.TcpAstm || Transport == QcLisTransport.TcpHl7; }
        }
        public string ProtocolLabel
        {
            get
            {
                switch (Transport)
                {
                    case QcLisTransport.SerialAstm: return "ASTM سریال (RS-232)";
                    case QcLisTransport.TcpAstm: return "ASTM روی TCP";
                    // The default branch covers TcpHl7 and any transport value not listed above.
                    default: return "HL7 روی TCP (MLLP)";
                }
            }
        }
        /// <summary>
        /// Used as the text in pickers; a null display name appears as an empty string.
        /// </summary>
        public override string ToString() { return DisplayName ?? ""; }
    }

    public static class QcLisDeviceCatalog
    {
        /// <summary>
        /// Builds new profile objects on every call, so a caller that edits a returned profile does
        /// not change what later calls return.
        /// </summary>
        public static IList<QcLisDeviceProfile> All()
        {
            return new List<QcLisDeviceProfile>
            {
                Make("hitachi-7180", "Hitachi 7180", QcLisTransport.SerialAstm, 9600, 0,
                    "شیمی بالینی. روی دستگاه Host Comm را فعال کنید و Baud را با همین تنظیم یکی کنید."),
                Make("hitachi-911", "Hitachi / Roche 911", QcLisTransport.SerialAstm, 9600, 0,
                    "لینک RS-232. پارامتر COM را از صفحه Host/Online دستگاه بخوانید."),
                Make("hitachi-902", "Hitachi 902", QcLisTransport.SerialAstm, 9600, 0,
                    "معمولاً 9600 8N1 (گاهی 4800). حالت Result-only یا دوطرفه طبق دفترچه Host."),

                Make("mindray-bs200", "Mindray BS-200", QcLisTransport.TcpHl7, 9600, 6001,
                    "HL7. دستگاه به\u200Cعنوان کلاینت TCP به IP و پورت این رایانه وصل می\u200Cشود."),
                Make("mindray-bs300", "Mindray BS-300", QcLisTransport.TcpHl7, 9600, 6002,
                    "همان HL7 دستگاه BS-200. پورت پیش\u200Cفرض 6002 است و باید با دستگاه یکی باشد."),

                Make("mindray-bc6200", "Mindray BC-6200 (labXpert ASTM)", QcLisTransport.TcpAstm, 9600, 5001,
                    "در labXpert: پروتکل ASTM، نسخه 6800، IP این رایانه، پورت 5001. labXpert به\u200Cعنوان Server خاموش باشد."),
                Make("mindray-bc6200-hl7", "Mindray BC-6200 (HL7 مستقیم)", QcLisTransport.TcpHl7, 9600, 6200,
                    "فقط اگر خود دستگاه یا میان\u200Cافزار HL7 بفرستد، نه ASTM از راه labXpert."),

                Make("mindray-bc760b", "Mindray BC-760[B]", QcLisTransport.SerialAstm, 9600, 0,
                    "هماتولوژی. ASTM روی RS-232. Baud صفحه LIS دستگاه را مطابقت دهید."),
                Make("mindray-bc760r", "Mindray BC-760[R]", QcLisTransport.SerialAstm, 9600, 0,
                    "هماتولوژی با رتیک. ASTM سریال."),
                Make("mindray-bc780r", "Mindray BC-780[R]", QcLisTransport.SerialAstm, 9600, 0,
                    "خانواده هماتولوژی. ASTM سریال. تنظیم COM را از صفحه LIS دستگاه بگیرید."),

                Make("generic-astm", "ASTM عمومی (سریال)", QcLisTransport.SerialAstm, 9600, 0,
                    "برای دستگاهی که مدلش در فهرست نیست و خروجی ASTM سریال دارد."),
            };
        }

        /// <summary>
        /// Blank or unknown ids return null. Because it calls All, each lookup rebuilds the whole
        /// list before a linear case-insensitive scan; for example "GENERIC-ASTM" finds the generic
        /// serial entry.
        /// </summary>
        public static QcLisDeviceProfile Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            foreach (var p in All())
                if (string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        /// <summary>
        /// tcp is the listen port and is 0 for serial entries. Serial framing is fixed here at 8N1
        /// for every entry.
        /// </summary>
        private static QcLisDeviceProfile Make(
            string id, string name, QcLisTransport transport, int baud, int tcp, string notes)
        {
            return new QcLisDeviceProfile
            {
                Id = id,
                DisplayName = name,
                Transport = transport,
                BaudRate = baud,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                TcpListenPort = tcp,
                Notes = notes
            };
        }
    }
}
