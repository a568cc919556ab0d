using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using LoggerLib;

namespace ConfigLib
{
    /// <summary>
    /// This class manages the user.json and config.json config files of asvpnclient.
    /// </summary>
    public class SynetorConfig
    {
        private readonly Dictionary<string, object> _config;
        private bool mIsInitialized;

        /// <summary>
        /// A missing or empty (or whitespace-only) file leaves the instance uninitialized instead of
        /// throwing, and every read then yields null.
        /// </summary>
        public SynetorConfig(string adminConfig = "config.json", string userConfig = "user.json")
        {
            var fileToRead = ConfigPath.Get(adminConfig, userConfig);

            if (!File.Exists(fileToRead))
                return;

            if (new FileInfo(fileToRead).Length <= 0)
                return;

            using (var r = new StreamReader(fileToRead))
            {
                var json = r.ReadToEnd();
                // Nested JSON objects and arrays stay as Newtonsoft token objects, not plain CLR
                // types.
                _config = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }

            // Set only after a successful parse; invalid JSON throws out of the constructor before
            // this point, and a file of only whitespace parses to null and stays uninitialized.
            mIsInitialized = _config != null;
        }

        /// <summary>
        /// Reads a json value from the loaded config file.
        /// </summary>
        /// <param name="valName">the value's json key</param>
        /// <returns>the json key's value</returns>
        public object ReadValueFromJson(string valName)
        {
            if (!mIsInitialized)
            {
                Logger.LOG("Synetor Config not initialized, returning default value null");
                return null;
            }

            // A missing key gives null, the same as an uninitialized config, so callers cannot
            // tell the two apart.
            return _config.TryGetValue(valName, out var value) ? value : null;
        }
        
        public string ReadLocalProxyIpV4()
        {
            // ToString turns whatever JSON type the value holds into text, so a number here
            // reaches TryParse as digits.
            var val = ReadValueFromJson("ex_LocalProxyIpV4")?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                Logger.LOG("IP value is empty, returning default IP: 100.96.0.1", Logger.LogLevel.Debug);
                return "100.96.0.1";
            }
            if (!IPAddress.TryParse(val, out var ip))
            {
                Logger.LOG("IP value is invalid, returning default IP: 100.96.0.1", Logger.LogLevel.Debug);
                return "100.96.0.1";
            }
            Logger.LOG("Returning parsed IP: " + ip, Logger.LogLevel.Debug);
            return ip.ToString();
        }

        public string ReadLocalProxyIpV6()
        {
            // Same fallback rules as the IPv4 reader, without logging.
            var val = ReadValueFromJson("ex_LocalProxyIpV6")?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                return "fc00::1";
            }
            if (!IPAddress.TryParse(val, out var ip))
            {
                return "fc00::1";
            }
            return ip.ToString();
        }
    }
}
