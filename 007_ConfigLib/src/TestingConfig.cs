using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using LoggerLib;

namespace ConfigLib
{
    public class TestingConfig
    {
        private bool mIsInitialized = false;
        private bool mIsTestingOnly = false;
        private Dictionary<string, object> config;
        public TestingConfig(string adminConfig = "testing.json", string userConfig = "user.json")
        {
            var fileToRead = ConfigPath.Get(adminConfig, userConfig);

            if (!File.Exists(fileToRead))
                return;

            var fi = new FileInfo(fileToRead);
            if (fi.Length <= 0)
                return;

            using (var r = new StreamReader(fileToRead))
            {
                var json = r.ReadToEnd();
                try
                {
                    // Parse errors are caught here, so a corrupt file leaves IsTestingOnly false
                    // and does not throw.
                    config = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch (Exception)
                {
                    Logger.LOG("config file: " + fileToRead + "is invalid");
                    return;
                }
            }
            // The cast throws if the key holds a non-boolean value such as the string "true".
            mIsTestingOnly = (bool)ReadValueFromJson("IsTestingOnly", false);
            mIsInitialized = true;
        }

        public bool IsTestingOnly()
        {
            // Only logs; the value returned is still false, the field's initial value.
            if (!mIsInitialized)
            {
                Logger.LOG("Testing config not initialized, returning default value: " + mIsTestingOnly.ToString());
            }

            return mIsTestingOnly;
        }
        public object ReadValueFromJson(string ValName, object defaultValue)
        {
            // config is null when the file is missing, empty or invalid; the default is returned then.
            return config != null && config.ContainsKey(ValName) ? config[ValName] : defaultValue;
        }
    }
}
