using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PartsTests
{
    /// <summary>ProxySvc started the README way, with its files in ProxyCtrl's data folder.</summary>
    public sealed class Proxy : IDisposable
    {
        /// <summary>
        /// This is a fixed absolute folder shared by every Proxy. It is wiped and refilled on each
        /// construction, so only one Proxy may run at a time.
        /// </summary>
        public const string DataFolder = "/Library/Application Support/Jalrito Platform Agent/Lorvetec SYNETOR Client/data";
        public readonly Part Part;
        readonly Process process;
        readonly string lockFile;

        /// <summary>testing: the testing.json of the data folder, which also turns testing on.</summary>
        public Proxy(string folder, Action<JObject> config = null, string testing = null, Action<string> files = null)
        {
            Part = new Part(folder, "ProxySvc");
            // Clears whatever an earlier test left behind.
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
            Directory.CreateDirectory(DataFolder);
            foreach (var f in Directory.GetFiles(Path.Combine(Part.Dir, "data")))
                File.Copy(f, Path.Combine(DataFolder, Path.GetFileName(f)));
            if (config != null)
                Config(config);
            if (testing != null)
            {
                // The data folder's testing.json holds the proxy's testing settings. The part's
                // own testing.json is what turns testing on.
                File.WriteAllText(Path.Combine(DataFolder, "testing.json"), testing);
                Part.Settings("testing.json", "{\"IsTestingOnly\": true}");
            }
            files?.Invoke(DataFolder);
            // The 012 build is a service run by mono-service. It is ready once its lock file holds
            // its own pid.
            if (folder == "012_ProxySvc")
            {
                lockFile = Path.Combine(Part.Dir, "proxysvc.lock");
                var start = new ProcessStartInfo(Path.Combine(Part.Dir, "mono-sgen"), $"/usr/lib/mono/4.5/mono-service.exe -l:{lockFile} -d:{Part.Dir} {Path.Combine(Part.Dir, "ProxySvc.exe")}");
                start.Environment["MONO_IOMAP"] = "all";
                process = Process.Start(start);
                WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() == process.Id.ToString(), "the lock file");
            }
            else
            {
                process = Part.Start();
                // Both streams are redirected by Part.Start, so they are drained here to keep the
                // proxy from blocking on a full pipe.
                process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            }
            // Either way the proxy is only used after its log reports that start-up has ended.
            WaitFor("End StartProxy");
        }

        public static void Config(Action<JObject> change)
        {
            var path = Path.Combine(DataFolder, "config.json");
            var json = JObject.Parse(File.ReadAllText(path));
            change(json);
            File.WriteAllText(path, json.ToString());
        }

        static string Read(string path)
        {
            if (!File.Exists(path))
                return "";
            // FileShare.ReadWrite is needed because the proxy keeps the file open for writing.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd();
        }

        public string Log => Read(Path.Combine(Part.Dir, "Logs", "synetor_Proxy.log"));
        public string AccessLog => Read(Path.Combine(Part.Dir, "Logs", "synetor_Proxy_Access.csv"));
        /// <summary>
        /// Counts occurrences: "a x b x" split on "x" gives three parts, which means two hits.
        /// </summary>
        public int Count(string text) => Log.Split(text).Length - 1;

        static void WaitFor(Func<bool> done, string what, int seconds = 20)
        {
            // The check runs 20 times per second, so the default of 20 seconds allows 400 tries.
            // One last check after the loop catches a late success.
            for (int i = 0; i < seconds * 20 && !done(); i++)
                Thread.Sleep(50);
            if (!done())
                throw new TimeoutException("waited for " + what);
        }

        /// <summary>
        /// The timeout message includes the whole log, to show how far the proxy got.
        /// </summary>
        public void WaitFor(string text, int count = 1, int seconds = 20) => WaitFor(() => Count(text) >= count, text + Environment.NewLine + Log, seconds);

        /// <summary>A GET through the proxy, or straight to it with connectTo (a transparent redirect): "status body", or the error.</summary>
        public static string Get(string url, int port = 8080, bool connectTo = false)
        {
            var handler = new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = (a, b, c, d) => true },
                ConnectTimeout = TimeSpan.FromSeconds(10),
            };
            if (connectTo)
                handler.ConnectCallback = async (context, token) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, port, token);
                    return new NetworkStream(socket, true);
                };
            else
                handler.Proxy = new WebProxy("http://127.0.0.1:" + port);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                using var response = client.GetAsync(url).Result;
                return $"{(int)response.StatusCode} {response.Content.ReadAsStringAsync().Result}";
            }
            catch (AggregateException e)
            {
                // Failures are returned as text starting with "failed", so tests can assert on
                // them.
                return "failed " + e.InnerException.Message;
            }
        }

        bool stopped;

        /// <summary>Stops it as its users do: the service by a signal to the pid in its lock file.</summary>
        public void Stop()
        {
            // Stop is called by tests and again by Dispose; the second call does nothing.
            if (stopped)
                return;
            stopped = true;
            if (lockFile != null)
            {
                // kill with no signal option sends TERM to the pid in the lock file. The service
                // should then log its stop.
                using (var kill = Process.Start("kill", File.ReadAllText(lockFile).Trim()))
                    kill.WaitForExit();
                WaitFor("Stop Proxy");
            }
            else
                process.Kill(true);
            process.WaitForExit(20000);
            process.Dispose();
        }

        public void Dispose()
        {
            Stop();
            Part.Dispose();
        }
    }
}
