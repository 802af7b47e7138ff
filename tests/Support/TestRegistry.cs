using System;
using System.IO;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// Points Mono's machine registry at a folder of the test run, before the first registry use.
    /// </summary>
    public static class TestRegistry
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "zalleria-tests-" + Guid.NewGuid().ToString("N"));

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }

        public static void Use()
        {
        }
    }
}
