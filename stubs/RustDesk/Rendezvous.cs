/*
 * Stand-in for a RustDesk rendezvous/relay server, run as "rustdesk.exe --rendezvous ADDRESS
 * [KEY]". It listens on ADDRESS, TCP and UDP 21116 and TCP 21117. A "REG id key" message registers
 * the id and is answered "OK", or "ERR key mismatch" when the server has a key and the message's
 * key differs; any other message is answered "ERR unknown request". The relay port accepts
 * connections and echoes what it receives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    static class Rendezvous
    {
        static readonly HashSet<string> ids = new HashSet<string>();
        static string key = "";

        public static int Run(string address, string serverKey)
        {
            key = serverKey;
            IPAddress ip = IPAddress.Parse(address);
            var udp = new UdpClient(new IPEndPoint(ip, 21116));
            var id = new TcpListener(ip, 21116); id.Start();
            var relay = new TcpListener(ip, 21117); relay.Start();
            Console.WriteLine("rendezvous stand-in on " + address);
            new Thread(() => Accept(relay, true)) { IsBackground = true }.Start();
            new Thread(() => Accept(id, false)) { IsBackground = true }.Start();
            while (true)
            {
                IPEndPoint from = null;
                byte[] b = udp.Receive(ref from);
                byte[] r = Encoding.ASCII.GetBytes(Answer(Encoding.ASCII.GetString(b)));
                udp.Send(r, r.Length, from);
            }
        }

        static string Answer(string msg)
        {
            string[] f = msg.Trim().Split(' ');
            if (f.Length < 2 || f[0] != "REG") return "ERR unknown request";
            if (key.Length > 0 && (f.Length < 3 || f[2] != key)) return "ERR key mismatch";
            lock (ids) if (ids.Add(f[1])) Console.WriteLine("registered " + f[1]);
            return "OK";
        }

        static void Accept(TcpListener l, bool echo)
        {
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        using (c)
                        {
                            var s = c.GetStream();
                            byte[] buf = new byte[4096];
                            int n = s.Read(buf, 0, buf.Length);
                            byte[] r = echo ? buf : Encoding.ASCII.GetBytes(Answer(Encoding.ASCII.GetString(buf, 0, Math.Max(0, n))) + "\n");
                            s.Write(r, 0, echo ? Math.Max(0, n) : r.Length);
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
