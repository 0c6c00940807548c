using System;
using System.Diagnostics;
using System.IO;

namespace FFSPeak.Tests
{
    // Starts the host example (stubs/Host) as its own process, the way the game starts the plug-in, and returns its
    // output and the game folder it used.
    public static class HostRun
    {
        public static (string Output, string Root) Start(string args)
        {
            string root = Path.Combine(Path.GetTempPath(), "ffspeak-test-" + Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --root \"{root}\" {args}")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
            };
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (output, root);
        }
    }
}
