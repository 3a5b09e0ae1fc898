/*
 * Stand-in (not Windows): locates the sample machine's data files. They live in the folder named
 * by the environment variable BRAROTO_MACHINE, or else in "machine" beside this assembly.
 */
using System;
using System.IO;

namespace Stubs
{
    public static class Machine
    {
        public static string File(string name)
        {
            string dir = Environment.GetEnvironmentVariable("BRAROTO_MACHINE");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "machine");
            return Path.Combine(dir, name);
        }
    }
}
