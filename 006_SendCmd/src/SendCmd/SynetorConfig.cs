using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Diagnostics;

namespace SendCmd
{
    /// <summary>
    /// Loads a flat JSON object from the data folder next to the running executable and exposes its
    /// top-level values by key.
    /// </summary>
    class SynetorConfig
    {
        private Dictionary<string, object> config;

        private static string getConfigPath(string name)
        {
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "data", name);
        }

        public SynetorConfig(string name)
        {
            string path = getConfigPath(name);

            // Missing and zero-length files are rejected before parsing, and a file of only
            // whitespace after it, so an empty file never leaves a null dictionary.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(null, path);
            }

            FileInfo fi = new FileInfo(path);
            if (fi.Length <= 0)
            {
                throw new Exception(path + " is empty");
            }

            using (StreamReader sr = new StreamReader(path))
            {
                string config_buf = sr.ReadToEnd();
                this.config = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(config_buf) ?? throw new Exception(path + " is empty");
            }
        }

        public dynamic ReadValueFromJson(string ValName)
        {
            if (this.config.ContainsKey(ValName))
            {
                return this.config[ValName];
            }

            return null;
        }
    }
}
