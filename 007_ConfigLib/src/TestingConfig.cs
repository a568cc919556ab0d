/*
 * Loads a JSON settings file found through ConfigPath (under data/ when the effective user id is
 * 0, else beside the executable) and exposes an IsTestingOnly flag plus key lookups with a caller
 * default. A missing, empty or unparsable file leaves the object uninitialized and the flag false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using LoggerLib;

namespace ConfigLib
{
    public class TestingConfig
    {
        private bool mIsInitialized;
        private bool mIsTestingOnly;
        private Dictionary<string, object> config;
        public TestingConfig(string adminConfig = "testing.json", string userConfig = "user.json")
        {
            var fileToRead = ConfigPath.Get(adminConfig, userConfig);

            if (!File.Exists(fileToRead))
                return;

            if (new FileInfo(fileToRead).Length <= 0)
                return;

            using (var r = new StreamReader(fileToRead))
            {
                var json = r.ReadToEnd();
                try
                {
                    config = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch (Exception)
                {
                    Logger.LOG("config file: " + fileToRead + "is invalid");
                    return;
                }
            }
            // A JSON true or false arrives as a boxed bool, but any other type under this key,
            // such as the string "true", makes this cast throw.
            mIsTestingOnly = (bool)ReadValueFromJson("IsTestingOnly", false);
            mIsInitialized = true;
        }

        public bool IsTestingOnly()
        {
            // Only logs; the result stays false because mIsTestingOnly is never set on the
            // early-return paths.
            if (!mIsInitialized)
            {
                Logger.LOG("Testing config not initialized, returning default value: " + mIsTestingOnly);
            }

            return mIsTestingOnly;
        }
        public object ReadValueFromJson(string valName, object defaultValue)
        {
            // config is null when the file is missing, empty or invalid; the default is returned then.
            return config != null && config.ContainsKey(valName) ? config[valName] : defaultValue;
        }
    }
}
