using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Tool
{
    /// <summary>
    /// Utils to handle config
    /// </summary>
    public class Config
    {
        private Dictionary<string, string> configList = new Dictionary<string, string>();
        /// <summary>
        /// Init a config object with empty config
        /// </summary>
        public Config()
        {

        }

        /// <summary>
        /// Init a config object with a string config
        /// </summary>
        /// <param name="configText">config in string</param>
        public Config(string configText)
        {
            configList = InitConfigFromText(configText);
        }

        /// <summary>
        /// Add or modify a config item
        /// </summary>
        /// <param name="key">config key</param>
        /// <param name="value">config value</param>
        public void AddOrModify(string key, string value)
        {
            if (configList.ContainsKey(key))
            {
                configList[key] = value;
            }
            else
            {
                configList.Add(key, value);
            }
        }

        /// <summary>
        /// Delete a config item
        /// </summary>
        /// <param name="key">config key</param>
        public void Delete(string key)
        {
            if (configList.ContainsKey(key))
            {
                configList.Remove(key);
            }
        }

        /// <summary>
        /// Exist or not of a config item
        /// </summary>
        /// <param name="key">config key</param>
        /// <returns>True is exist</returns>
        public bool Contains(string key)
        {
            return configList.ContainsKey(key);
        }

        /// <summary>
        /// Get the value of the config item
        /// </summary>
        /// <param name="key">config key</param>
        /// <returns>config value</returns>
        public string GetConfig(string key)
        {
            if (configList.ContainsKey(key))
            {
                return configList[key];
            }
            // A missing key returns an empty string, so a caller cannot tell it apart from a key
            // stored as empty.
            return "";
        }

        /// <summary>
        /// Save the config object to file
        /// </summary>
        /// <param name="fileName">file name with path</param>
        public void Save(string fileName)
        {
            FileStream fs = new FileStream(fileName, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(GetAllConfig());
            sw.Flush();
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// Get all string configs
        /// </summary>
        /// <returns>all configs text</returns>
        public string GetAllConfig()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in configList)
            {
                // Each item is written as <key> = <value>; on its own line, the form
                // InitConfigFromText reads back.
                stringBuilder.Append("<" + pair.Key + "> = <" + pair.Value + ">;\r\n");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Init the config from the string
        /// </summary>
        /// <param name="text">the config text</param>
        /// <returns>the config object</returns>
        private Dictionary<string, string> InitConfigFromText(string text)
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            // Items split on ';', so a key or value holding ';' or '>' will not read back as
            // written.
            string[] items = text.Split(';');
            foreach (string item in items)
            {
                if (item.Contains("="))
                {
                    int keyLeftPosition = item.IndexOf('<');
                    int keyRightPosition = item.IndexOf('>', keyLeftPosition + 1);
                    int valueLeftPosition = item.IndexOf('<', keyRightPosition + 1);
                    int valueRightPosition = item.IndexOf('>', valueLeftPosition + 1);
                    // The value is the first <...> after the key, so anything else between them is
                    // ignored.
                    if (keyLeftPosition != -1 && keyRightPosition != -1 && valueLeftPosition != -1 && valueRightPosition != -1)
                    {
                        string key = item.Substring(keyLeftPosition + 1, keyRightPosition - keyLeftPosition - 1);
                        string value = item.Substring(valueLeftPosition + 1, valueRightPosition - valueLeftPosition - 1);
                        // On a duplicate key the first one wins.
                        if (!list.ContainsKey(key))
                        {
                            list.Add(key, value);
                        }
                    }
                }
            }
            return list;
        }
    }
}
