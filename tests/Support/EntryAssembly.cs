using System;
using System.IO;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// The engine reads Assembly.GetEntryAssembly(), which is null in xunit's test domain. Running
    /// zalleria.exe's Main once in that domain (only printing its version) makes it the entry
    /// assembly, as it is when the program runs.
    /// </summary>
    public static class EntryAssembly
    {
        static EntryAssembly()
        {
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalleria.exe"), new[] { "--version" });
        }

        public static void Use()
        {
        }
    }
}
