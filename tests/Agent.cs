using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PartsTests
{
    /// <summary>The agent stand-in, started the README way from a folder of its own.</summary>
    public sealed class Agent : IDisposable
    {
        public readonly Part Part = new Part("AgentStandIn", "AgentStandIn");
        Process process;

        public Agent() : this(null) { }

        internal Agent(string[] prefix)
        {
            Part.Prefix = prefix ?? Part.Prefix;
            // Old log and state files are removed first, because Count and WaitFor read the whole
            // log. A "listening on" line left from an earlier run would end the wait before this
            // agent is up.
            File.Delete(Path.Combine(Part.Dir, "agent.log"));
            File.Delete(Path.Combine(Part.Dir, "state.json"));
            process = Part.Start();
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            WaitFor("listening on", 1);
        }

        public string Log => File.Exists(Path.Combine(Part.Dir, "agent.log")) ? File.ReadAllText(Path.Combine(Part.Dir, "agent.log")) : "";
        public JObject State => JObject.Parse(File.ReadAllText(Path.Combine(Part.Dir, "state.json")));

        public void WaitFor(string text, int count = 1, int seconds = 15)
        {
            // There are 20 polls of 50 ms for each second, so the 15-second default gives up to
            // 300 polls. A stopped process fails at once and shows its log.
            for (int i = 0; i < seconds * 20 && Count(text) < count; i++)
            {
                if (process.HasExited)
                    throw new Exception("the agent stand-in stopped: " + Log);
                Thread.Sleep(50);
            }
            if (Count(text) < count)
                throw new TimeoutException("the agent stand-in did not log " + text);
        }

        /// <summary>
        /// Splitting on the text gives one piece more than it has matches, so an empty or missing
        /// log counts 0.
        /// </summary>
        public int Count(string text) => Log.Split(text).Length - 1;

        /// <summary>Changes its settings file and waits until it has read them again.</summary>
        public void Settings(Action<JObject> change)
        {
            var path = Path.Combine(Part.Dir, "agent.json");
            var json = JObject.Parse(File.ReadAllText(path));
            change(json);
            // The count is taken before the write, so the wait needs one more reading than the log
            // already holds.
            var seen = Count("settings read again");
            File.WriteAllText(path, json.ToString());
            // The write time is set seen + 1 seconds ahead and grows with each change. Two changes
            // in the same second still get different write times.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(seen + 1));
            WaitFor("settings read again", seen + 1);
        }

        public void Dispose()
        {
            // The whole tree is killed, because with a prefix such as ip netns exec the agent is a
            // child of the started process.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
            Part.Dispose();
        }
    }
}
