/*
 * Diagnoses whether this network reaches the support server and explains the result. Run tests
 * general internet access, resolves the host and, only if that works, probes the ID port over TCP
 * with a data exchange and over UDP with a registration-style packet, then tries a TCP connect to
 * the relay port. Results go into a ConnDiag as lines, flags, a one-line verdict and advice,
 * chosen by an ordered if-chain where the first match wins. Each probe catches its own exceptions
 * and reports failure, so Run blocks through the timeouts rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraroTo
{
    // ------------------------------------------------------------------ doctor
    internal class ConnDiag
    {
        public Level Level;
        public string Short = "";
        public List<string> Lines = new List<string>();
        public string Advice = "";
        /// <summary>
        /// Time is taken when the object is built, not when probing ends.
        /// </summary>
        public DateTime Time = DateTime.Now;
        public string Ip = "";
        public bool Internet, Dns, Tcp, TcpData, Udp, Relay;

        /// <summary>
        /// Builds the report text: verdict header, indented probe lines, then the advice after a
        /// blank line only when there is some.
        /// </summary>
        public string Text()
        {
            var sb = new StringBuilder();
            sb.AppendLine("בדיקת חיבור לשרת TORRAVIO: " + Short);
            foreach (var l in Lines) sb.AppendLine("  " + l);
            if (Advice.Length > 0) { sb.AppendLine(); sb.AppendLine(Advice); }
            return sb.ToString();
        }
    }

    internal static class ConnDoctor
    {
        /// <summary>
        /// The ID port carries both the TCP and UDP checks; the relay port gets only a TCP connect.
        /// </summary>
        internal const int IdPort = 21116, RelayPort = 21117;

        /// <summary>
        /// Timeouts in milliseconds.
        /// </summary>
        const int TimeDns = 2500, TimeRelay = 3000;

        public static ConnDiag Run(string host, RemoteSession s)
        {
            var d = new ConnDiag();
            // Without a host it returns a Warn result at once, with no probes.
            if (string.IsNullOrEmpty(host)) { d.Short = "לא הוגדר שרת"; d.Level = Level.Warn; d.Lines.Add("בכלי הזה לא הוגדר שרת TORRAVIO."); return d; }

            // Internet counts as working if a TCP connect reaches either of two public endpoints;
            // the second is tried only if the first fails.
            d.Internet = TcpOpen(Settings.Host("www.msftconnecttest.com"), 80, TimeDns) || TcpOpen(Settings.Host("1.1.1.1"), 443, TimeDns);
            d.Lines.Add("אינטרנט: " + (d.Internet ? "תקין" : "אין חיבור"));

            IPAddress ip = Resolve(host);
            d.Dns = ip != null; d.Ip = ip == null ? "" : ip.ToString();
            d.Lines.Add("כתובת השרת " + host + ": " + (d.Dns ? d.Ip : "לא נמצאה (DNS)"));

            // Every port probe needs the resolved address, so a DNS failure leaves Tcp, TcpData,
            // Udp and Relay false.
            if (d.Dns)
            {
                bool data;
                d.Tcp = TcpData(ip, IdPort, out data);
                d.TcpData = data;
                d.Lines.Add("TCP " + IdPort + ": " + (!d.Tcp ? "לא מתחבר" : (data ? "מתחבר, והשרת עונה" : "מתחבר, אבל השרת לא עונה (התעבורה נחסמת בדרך)")));
                d.Udp = UdpProbe(ip, IdPort);
                d.Lines.Add("UDP " + IdPort + " (הרישום בשרת): " + (d.Udp ? "השרת עונה" : "אין תשובה"));
                d.Relay = TcpOpen(ip, RelayPort, TimeRelay);
                d.Lines.Add("TCP " + RelayPort + " (ממסר): " + (d.Relay ? "מתחבר" : "לא מתחבר"));
            }

            // regOk needs a session that is both Registered and Private; with no session it is
            // false and only the network results decide.
            bool regOk = s != null && s.Registered && s.Private;
            // RustDesk on hand: is it running, and is it registered with a server?
            if (s != null && !s.Installed && !s.AnyDesk)
                d.Lines.Add("RustDesk במחשב הזה: " + (RemoteSupport.Running() ? "פועל" : "לא פועל") +
                    (s.Registered ? ", רשום ב" + s.Server : ", לא רשום עדיין"));

            // Order matters: the all-ports-working case is tested before the partial ones. UDP
            // silent with a TCP reply picks the UDP-blocked verdict; UDP silent with TCP connected
            // but no reply picks filtering. The last branch is reached only when UDP and TCP work
            // and the relay port doesn't.
            if (!d.Dns && !d.Internet)
                Set(d, "אין אינטרנט", Level.Bad, "המחשב לא מחובר לאינטרנט, או שהחיבור לא יציב.");
            else if (!d.Dns)
                Set(d, "כתובת השרת לא נמצאה", Level.Bad, "שם השרת לא מתורגם לכתובת. ייתכן ש-DNS חסום ברשת הזו, או שרשומת ה-DNS של השרת לא תקינה.");
            else if (d.Udp && d.Tcp && d.Relay)
            {
                // The network reaches the server. So what is stopping it?
                if (regOk) Set(d, "החיבור תקין", Level.Good, "");
                else if (s != null && (s.Installed || s.AnyDesk || !s.Private))
                    // There is no program of theirs to register.
                    Set(d, "השרת זמין", Level.Good, "השרת של TORRAVIO עונה מהרשת הזו בכל הפורטים.");
                else
                    // The network reaches the server; this machine's own
                    // RustDesk has not registered with it.
                    Set(d, "RustDesk לא נרשם", Level.Warn,
                        "השרת של TORRAVIO עונה מהרשת הזו, אבל RustDesk במחשב לא נרשם בו. הבעיה במחשב עצמו ולא ברשת: " +
                        "שלח קובץ אבחון (Ctrl+Shift+D).");
            }
            else if (!d.Udp && d.TcpData)
                Set(d, "UDP חסום", Level.Bad, "השרת עונה ב-TCP אבל לא ב-UDP בפורט " + IdPort + ", והרישום בשרת עובר רק ב-UDP. אם זה קורה רק ברשת הזו, הרשת חוסמת UDP. אם זה קורה בכל רשת, חסרה העברת UDP " + IdPort + " בנתב של השרת.");
            else if (!d.Udp && d.Tcp && !d.TcpData)
                Set(d, "הרשת חוסמת (סינון)", Level.Bad, "החיבור לשרת נפתח, אבל שום תעבורה לא עוברת, לא ב-TCP ולא ב-UDP. כך מתנהגת רשת מסוננת (למשל נטפרי) מול שרת שלא אושר.");
            else if (!d.Udp && !d.Tcp)
                Set(d, "השרת לא זמין", Level.Bad,
                    "השרת לא עונה באף פורט. ייתכן שהוא כבוי, שהעברת הפורטים בנתב שלו לא פעילה, או שהכתובת שלו השתנתה.");
            else if (d.Udp && !d.Tcp)
                Set(d, "TCP " + IdPort + " חסום", Level.Bad, "הרישום ב-UDP עובד, אבל פורט TCP " + IdPort + " לא מתחבר, ולכן הטכנאי לא יוכל להתחבר.");
            else
                Set(d, "פורט הממסר חסום", Level.Bad, "השרת עונה, אבל פורט הממסר " + RelayPort + " לא מתחבר, ולכן התמונה לא תעבור.");

            return d;
        }

        /// <summary>
        /// Verdict, level and advice are always set together, so they never disagree.
        /// </summary>
        static void Set(ConnDiag d, string verdict, Level lv, string advice) { d.Short = verdict; d.Level = lv; d.Advice = advice; }

        /// <summary>
        /// A literal address is returned without lookup; otherwise DNS gets up to 5 s, and a
        /// timeout, an empty result or any error gives null.
        /// </summary>
        static IPAddress Resolve(string host)
        {
            // Prefer an IPv4 address; fall back to whatever came back.
            try
            {
                IPAddress literal;
                if (IPAddress.TryParse(host, out literal)) return literal;

                var a = Dns.BeginGetHostAddresses(host, null, null);
                // The asynchronous lookup exists so the wait can be bounded; a timed-out lookup is
                // abandoned.
                if (!a.AsyncWaitHandle.WaitOne(5000)) return null;

                IPAddress[] all = Dns.EndGetHostAddresses(a);
                return all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Name resolution comes first, so its wait adds to timeoutMs.
        /// </summary>
        static bool TcpOpen(string host, int port, int timeoutMs)
        {
            IPAddress ip = Resolve(host);
            return ip != null && TcpOpen(ip, port, timeoutMs);
        }

        /// <summary>
        /// Counts as open only if the connect finishes within timeoutMs; a refusal makes EndConnect
        /// throw, which the catch turns into false.
        /// </summary>
        static bool TcpOpen(IPAddress ip, int port, int timeoutMs)
        {
            try
            {
                using (var c = new TcpClient(ip.AddressFamily))
                {
                    var r = c.BeginConnect(ip, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    c.EndConnect(r);
                    return c.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The return value says only whether the connect succeeded; data separately says whether
        /// any bytes came back within 3.5 s after a small frame was sent. Connect with silence is
        /// the pattern Run reports as filtering.
        /// </summary>
        static bool TcpData(IPAddress ip, int port, out bool data)
        {
            data = false;
            try
            {
                using (var c = new TcpClient(ip.AddressFamily))
                {
                    var r = c.BeginConnect(ip, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(3000)) return false;
                    c.EndConnect(r);
                    var st = c.GetStream();
                    st.ReadTimeout = 3500;
                    // small probe frame: any reply means traffic gets through.
                    var frame = new byte[] { 0xA2, 0x01, 0x00 };
                    // The header byte is the frame length shifted left two bits, so 3 becomes 12.
                    st.WriteByte((byte)(frame.Length << 2));   // frame length header
                    st.Write(frame, 0, frame.Length);
                    var buf = new byte[256];
                    // A timeout throws and a closed connection returns 0; both leave data false.
                    try { int n = st.Read(buf, 0, buf.Length); data = n > 0; }
                    catch { data = false; }
                    // true even without data, because the connection itself opened.
                    return true;
                }
            }
            catch { return false; }
        }

        // A registration with a made-up id: any reply means the server's UDP
        // port is reachable. Silence means UDP is dropped.
        static bool UdpProbe(IPAddress ip, int port)
        {
            try
            {
                // The low 16 bits of the tick count become four hex digits, so repeated checks use
                // different ids.
                byte[] idBytes = Encoding.ASCII.GetBytes("torravio-check-" + (Environment.TickCount & 0xFFFF).ToString("x4"));
                // Each layer is a tag byte then a one-byte length, so each layer must stay under
                // 256 bytes; the id is 18 bytes and this inner field 20.
                var rend = new List<byte> { 0x0A, (byte)idBytes.Length };           // id field
                rend.AddRange(idBytes);
                var frame = new List<byte> { 0x32, (byte)rend.Count };             // outer message
                frame.AddRange(rend);

                using (var u = new UdpClient(ip.AddressFamily))
                {
                    // Each Receive waits up to 2 s, so two unanswered tries take about 4 s.
                    u.Client.ReceiveTimeout = 2000;
                    var remote = new IPEndPoint(ip, port);
                    for (int i = 0; i < 2; i++)      // UDP is lossy; ask twice
                    {
                        u.Send(frame.ToArray(), frame.Count, remote);
                        try
                        {
                            IPEndPoint from = null;
                            byte[] reply = u.Receive(ref from);
                            // Any non-empty reply counts; its content and sender are not checked.
                            if (reply != null && reply.Length > 0) return true;
                        }
                        catch (SocketException) { }
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
