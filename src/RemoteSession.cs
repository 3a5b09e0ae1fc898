/*
 * Settings carried by a configured support EXE (RemoteConfig), the state of one remote-support
 * session (RemoteSession), and the AnyDesk fallback that RemoteSupport switches to when RustDesk
 * cannot register anywhere.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BraroTo
{
    internal class RemoteConfig
    {
        public string Host = "", Key = "", AppName = "RustDesk";
        /// <summary>Length and position of a client EXE carried inside this EXE; 0 when none.</summary>
        public long ClientLength, ClientOffset;
        public bool Branded { get { return ClientLength > 0; } }
    }

    internal class RemoteSession
    {
        public DateTime Started;
        /// <summary>torravio, public, public-tcp, anydesk or installed.</summary>
        public string Stage = "";
        public string Id = "", Password = "", Server = "", Note = "";
        public bool Active, Registered, Private, Installed, AnyDesk, Headless, FailedOver, TorravioReachable, PasswordAccepted, IdSlow;
    }

    internal static class AnyDeskSupport
    {
        private static Process started;

        /// <summary>
        /// Starts the AnyDesk client found on this machine, unless it already runs. Returns "" when
        /// AnyDesk is up, or a Hebrew warning when it can't be found or started.
        /// </summary>
        public static string Start(Action<string> log)
        {
            string exe = Find();
            if (exe.Length == 0) { log("AnyDesk: not found"); return "AnyDesk לא נמצא במחשב הזה."; }
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0) { log("AnyDesk: already running"); return ""; }
            try
            {
                started = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                log("AnyDesk: started " + exe);
                return "";
            }
            catch (Exception ex) { log("AnyDesk: " + ex.Message); return "לא ניתן היה להפעיל את AnyDesk."; }
        }

        public static void Stop()
        {
            try { if (started != null && !started.HasExited) { started.Kill(); started.WaitForExit(3000); } } catch { }
            started = null;
        }

        private static string Find()
        {
            string[] candidates = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Get("AnyDeskPath", "")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AnyDesk\\AnyDesk.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AnyDesk\\AnyDesk.exe") };
            foreach (string c in candidates)
                if (File.Exists(c)) return c;
            return "";
        }
    }
}
