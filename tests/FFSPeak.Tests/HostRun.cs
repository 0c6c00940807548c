using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FFSPeak.Tests
{
    // Starts the host example (stubs/Host) as its own process, the way the game starts the plug-in, and the relay
    // stand-in (stubs/Relay) it talks to.
    public static class HostRun
    {
        public const string ObserverKey = "test-observer-key";

        // config, when given, is written as the plug-in's config file before the start.
        public static (string Output, string Root) Start(string args, string config = null) => StartAsync(args, config).Result;

        public static async Task<(string Output, string Root)> StartAsync(string args, string config = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "ffspeak-test-" + Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.github.alnolia.FFSPeak.cfg"), config);
            }
            using var process = Launch("Host.dll", $"--root \"{root}\" {args}");
            var error = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync() + await error;
            await process.WaitForExitAsync();
            return (output, root);
        }

        // An observer and a player against a fresh relay on the given port; both outputs are returned once both end.
        public static (string Observer, string Player) Duo(int port, string observerArgs, string playerArgs)
        {
            using var relay = Launch("Relay.dll", $"--port {port} --observer-key {ObserverKey} --proto \"{ProtoFolder()}\"");
            try
            {
                relay.StandardOutput.ReadLine(); // the schema line
                relay.StandardOutput.ReadLine(); // listening
                var observer = StartAsync($"--name Watcher -observer --observer-key {ObserverKey} -port {port} {observerArgs}");
                Thread.Sleep(1000);
                var player = StartAsync($"--name Alice -player -port {port} {playerArgs}");
                return (observer.Result.Output, player.Result.Output);
            }
            finally { relay.Kill(); }
        }

        static Process Launch(string dll, string args) => Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {args}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
        });

        static string ProtoFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "src", "Protocol", "Protobuf"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "src", "Protocol", "Protobuf");
        }
    }
}
