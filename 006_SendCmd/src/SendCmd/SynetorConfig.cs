/*
 * Loads a JSON object from a file in a data folder beside the running executable into a
 * string-keyed dictionary at construction, then serves single values by key. Construction throws
 * when the file is missing, zero-length or parses to null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Diagnostics;

namespace SendCmd
{
    class SynetorConfig
    {
        private Dictionary<string, object> config;

        private static string getConfigPath(string name)
        {
            // The path follows the main module's location, not the working directory, so
            // app\tool.exe with name x.json reads app\data\x.json.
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

            if (new FileInfo(path).Length <= 0)
            {
                throw new Exception(path + " is empty");
            }

            using (StreamReader sr = new StreamReader(path))
            {
                this.config = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(sr.ReadToEnd()) ?? throw new Exception(path + " is empty");
            }
        }

        /// <summary>
        /// Returns null for an absent key, so a missing key looks the same as a JSON null value.
        /// </summary>
        public dynamic ReadValueFromJson(string valName)
        {
            if (this.config.ContainsKey(valName))
            {
                return this.config[valName];
            }

            return null;
        }
    }
}
