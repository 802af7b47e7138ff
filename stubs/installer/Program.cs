// Stand-in for the client app installers (tminstaller and others), which are not part of this
// project. "/install:<path>" creates that file (environment variables expanded), as installing the
// app would; any other argument is a service token, appended to tminstaller.tokens beside this
// file. Exits with 0.
using System;
using System.IO;

internal static class StandInInstaller
{
    private const string InstallOption = "/install:";

    private static int Main(string[] args)
    {
        foreach (var argument in args)
        {
            if (argument.StartsWith(InstallOption, StringComparison.OrdinalIgnoreCase))
            {
                var path = Environment.ExpandEnvironmentVariables(argument.Substring(InstallOption.Length).Trim('"')).Replace('\\', Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "Installed by the stand-in installer." + Environment.NewLine);
                Console.WriteLine("Installed " + path);
            }
            else
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tminstaller.tokens"), argument + Environment.NewLine);
                Console.WriteLine("Token recorded.");
            }
        }
        return 0;
    }
}
