/*
 * Stand-in helper (not Windows): "Stubs.Windows.exe seed" writes the sample machine's registry
 * (machine/registry.txt) into Mono's registry store under HKEY_LOCAL_MACHINE.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Stubs
{
    /// <summary>
    /// With the argument seed, copies registry.txt into HKEY_LOCAL_MACHINE: bracketed lines open
    /// subkeys, dword: values become DWord, the rest strings.
    /// </summary>
    public static class Seed
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "seed") { Console.Error.WriteLine("usage: Stubs.Windows.exe seed"); return 2; }
            Registry();
            return 0;
        }

        public static void Registry()
        {
            RegistryKey key = null;
            foreach (string raw in File.ReadAllLines(Machine.File("registry.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[') { if (key != null) key.Close(); key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(line.Trim('[', ']')); continue; }
                int eq = line.IndexOf('=');
                string name = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (value.StartsWith("dword:")) key.SetValue(name, int.Parse(value.Substring(6)), RegistryValueKind.DWord);
                else key.SetValue(name, value);
            }
            if (key != null) key.Close();
        }
    }
}
