/*
 * Stand-in for the RustDesk client (and, run under the name AnyDesk, for the AnyDesk client).
 * "--get-id" prints this machine's id; "--server" takes the plain password from <App>.toml and
 * stores it in a changed form, reads the rendezvous server, key and disable-udp from <App>2.toml
 * (or the public server, RUSTDESK_PUBLIC_SERVER, default 127.0.0.2 on this machine), registers
 * the id there over UDP or TCP port 21116 and writes the log lines of the real client:
 * "Generated id", "start rendezvous mediator", "request_pk received from", "rendezvous mediator
 * error"; it ends when its config is replaced or removed. "--install" stands for the client's own
 * installer: it is accepted and exits, writing nothing to the machine. "--rendezvous ADDRESS [KEY]"
 * runs the rendezvous server stand-in (Rendezvous.cs).
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    static class Client
    {
        static string App = Path.GetFileNameWithoutExtension(typeof(Client).Assembly.Location);
        static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App); } }
        static string MainFile { get { return Path.Combine(Root, "config", App + ".toml"); } }
        static string OptionsFile { get { return Path.Combine(Root, "config", App + "2.toml"); } }

        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--rendezvous") return Rendezvous.Run(args.Length > 1 ? args[1] : "127.0.0.1", args.Length > 2 ? args[2] : "");
            if (mode == "--get-id") { Console.WriteLine(Id()); return 0; }
            if (mode == "--install") { Console.WriteLine(App + ": installer started (stand-in, nothing is installed)"); return 0; }
            if (App.StartsWith("AnyDesk", StringComparison.OrdinalIgnoreCase) || mode == "--server") { Server(); return 0; }
            Console.Error.WriteLine("usage: " + App + " --server | --get-id | --install | --rendezvous ADDRESS [KEY]");
            return 2;
        }

        /// <summary>A nine-digit id derived from the machine and user names, the same on every start.</summary>
        static string Id()
        {
            uint h = 2166136261;
            foreach (char c in Environment.MachineName + "|" + Environment.UserName) h = (h ^ c) * 16777619;
            return (100000000 + h % 900000000).ToString();
        }

        static void Log(string text)
        {
            string dir = Path.Combine(Root, "log", "server");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, App + "_rCURRENT.log"), "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] INFO " + text + "\n");
        }

        static string Option(string text, string name)
        {
            Match m = Regex.Match(text, "^\\s*" + Regex.Escape(name) + "\\s*=\\s*'([^']*)'", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        static void Server()
        {
            string id = Id();
            Log("Generated id " + id);
            if (App.StartsWith("AnyDesk", StringComparison.OrdinalIgnoreCase)) { Thread.Sleep(Timeout.Infinite); return; }
            // The plain password is replaced by a stored form, as the real client does once it has read it.
            string cfg = File.Exists(MainFile) ? File.ReadAllText(MainFile) : "";
            string plain = Option(cfg, "password"), written = "";
            if (plain.Length > 0)
                File.WriteAllText(MainFile, written = "password = '00" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)) + "'\nid = '" + id + "'\n");
            string opts = File.Exists(OptionsFile) ? File.ReadAllText(OptionsFile) : "";
            string host = Option(opts, "custom-rendezvous-server"), key = Option(opts, "key");
            if (host.Length == 0) host = Environment.GetEnvironmentVariable("RUSTDESK_PUBLIC_SERVER") ?? "127.0.0.2";
            bool tcp = Option(opts, "disable-udp") == "Y";
            Log("start rendezvous mediator of " + host + (tcp ? " (tcp)" : ""));
            bool confirmed = false;
            // Mono names every managed process after the runtime, so the program can't find this
            // one by name to stop it; the stand-in ends itself once its config was replaced or removed.
            while (written.Length == 0 || (File.Exists(MainFile) && File.ReadAllText(MainFile).StartsWith(written)))
            {
                string reply;
                try { reply = tcp ? ByTcp(host, "REG " + id + " " + key) : ByUdp(host, "REG " + id + " " + key); }
                catch (Exception ex) { reply = "ERR " + ex.Message; }
                if (reply == "OK")
                {
                    if (!confirmed)
                    {
                        Log("request_pk received from " + host + ":21116");
                        if (key.Length > 0 && File.Exists(MainFile)) File.AppendAllText(MainFile, "key_confirmed = true\n");
                        confirmed = true;
                    }
                    Thread.Sleep(10000);
                }
                else { Log("rendezvous mediator error: " + reply); Thread.Sleep(3000); }
            }
        }

        static string ByUdp(string host, string msg)
        {
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 2000;
                byte[] b = Encoding.ASCII.GetBytes(msg);
                u.Send(b, b.Length, host, 21116);
                IPEndPoint from = null;
                return Encoding.ASCII.GetString(u.Receive(ref from)).Trim();
            }
        }

        static string ByTcp(string host, string msg)
        {
            using (var c = new TcpClient())
            {
                c.Connect(host, 21116);
                c.ReceiveTimeout = 3000;
                var s = c.GetStream();
                byte[] b = Encoding.ASCII.GetBytes(msg + "\n");
                s.Write(b, 0, b.Length);
                return new StreamReader(s, Encoding.ASCII).ReadLine().Trim();
            }
        }
    }
}
