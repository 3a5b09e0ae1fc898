/*
 * Exposes the executing assembly's version as a string, computed once when the class is first
 * used.
 */
using System;
using System.Reflection;

namespace BraroTo
{
    static class AppInfo
    {
        static string Ver() { Version v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        public static readonly string Version = Ver();
    }
}
