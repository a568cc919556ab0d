/*
 * Loads a JSON file named by the caller from a data folder beside the running executable and
 * answers lookups of its top-level keys. The constructor throws FileNotFoundException when the
 * file is missing and a plain Exception when it is zero bytes. A top-level value other than a JSON
 * object makes the dictionary cast fail. ReadValueFromJson returns the stored object, or null for
 * an absent key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;


namespace SendCmd
{
    class SynetorConfig
    {

        private Dictionary<string, Object> config;

        private static string getConfigPath(string name)
        {
            return Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "data", name);
        }

        public SynetorConfig(string name)
        {
            string filePath = getConfigPath(name);

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(null, filePath);
            }

            if (new FileInfo(filePath).Length <= 0) // Checking for Zero Size File
            {
                throw new Exception(filePath + " is empty");
            }

            using (StreamReader r = new StreamReader(filePath))
            {
                string json = r.ReadToEnd();
                JavaScriptSerializer ser = new JavaScriptSerializer();
                config = (Dictionary<string, Object>)ser.DeserializeObject(json);
            }
        }

        public Object ReadValueFromJson(String valName)
        {
            if (config.ContainsKey(valName))
            {
                return config[valName];
            }

            return null;
        }
    }
}
