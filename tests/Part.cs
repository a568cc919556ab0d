using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PartsTests
{
    /// <summary>
    /// A copy of one built program in a folder of its own, with its own settings, started the
    /// way the README starts it.
    /// </summary>
    public sealed class Part : IDisposable
    {
        /// <summary>
        /// Found once per test run, by walking up from the test binaries.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Dir;
        readonly string program;
        /// <summary>A command the program is started under, such as ip netns exec.</summary>
        public string[] Prefix = Array.Empty<string>();

        public Part(string folder, string program)
        {
            this.program = program;
            // Each part works on its own copy, so settings written by a test never touch the built
            // output.
            Dir = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Root, "out", folder), Dir);
            // A testing.json left in the build would switch testing on. Every part therefore
            // starts with testing off, and tests opt in through Settings.
            foreach (var left in Directory.GetFiles(Dir, "testing.json", SearchOption.AllDirectories))
                File.Delete(left);
        }

        public JObject Config
        {
            get => JObject.Parse(File.ReadAllText(Path.Combine(Dir, "data", "config.json")));
            set => Settings("config.json", value.ToString());
        }

        public void Settings(string file, string json) => File.WriteAllText(Path.Combine(Dir, "data", file), json);

        public Process Start(params string[] args)
        {
            // A name ending in .exe runs under the mono-sgen copied next to it, with the assembly
            // as the first argument. Any other name runs directly.
            var mono = program.EndsWith(".exe");
            var command = Prefix.Append(Path.Combine(Dir, mono ? "mono-sgen" : program)).Concat(mono ? new[] { Path.Combine(Dir, program) } : new string[0]).Concat(args).ToArray();
            var start = new ProcessStartInfo(command[0])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir,
            };
            // ArgumentList passes each argument unquoted and unsplit, so values with spaces stay
            // whole.
            foreach (var a in command.Skip(1))
                start.ArgumentList.Add(a);
            start.Environment["SystemDrive"] = "C:";
            start.Environment["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        public (int Code, string Output) Run(params string[] args)
        {
            using var p = Start(args);
            // Stderr is read asynchronously while stdout is read to the end. Otherwise a full
            // stderr pipe could block the child and hang the test.
            var error = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The cast to sbyte turns an exit code seen as 255 back into -1. It also turns 200
            // into -56, which is why callers expecting 200 cast back to byte.
            return ((sbyte)p.ExitCode, output + error.Result);
        }

        public void Dispose()
        {
            // An IOException during cleanup is ignored, for example when a killed process still
            // holds a file.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from))
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // If the solution file is never found, GetDirectoryName returns null past the root and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "SynetorParts.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
