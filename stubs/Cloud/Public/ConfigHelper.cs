// Stand-in for the "Cloud" platform library: ConfigHelper reads the platform's settings. Here they live in one JSON
// file, cloud.settings.json beside the running program (or the file that CLOUD_SETTINGS names): connection strings,
// the signed-in user, system and user parameters, the image server's address.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public static class ConfigHelper
    {
        private static JObject settings;

        private static JObject Settings
        {
            get
            {
                if (settings == null)
                {
                    string path = Environment.GetEnvironmentVariable("CLOUD_SETTINGS");
                    if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "cloud.settings.json");
                    if (!File.Exists(path)) throw new Exception("找不到配置文件：" + path);
                    settings = JObject.Parse(File.ReadAllText(path));
                }
                return settings;
            }
        }

        /// <summary>取一个配置值，没有时为空串</summary>
        public static string GetValue(string key)
        {
            JToken token = Settings[key];
            return token == null || token.Type == JTokenType.Null ? "" : token.ToString();
        }

        /// <summary>改一个配置值（本进程内）：key 为 "UserId" 或 "SystemParams.P1005013" 这样的路径，value 为 JSON 值或文本</summary>
        public static void Set(string key, string value)
        {
            JToken token;
            try
            {
                token = JToken.Parse(value);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                token = new JValue(value);
            }
            string[] path = key.Split('.');
            JObject target = Settings;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(target[path[i]] is JObject)) target[path[i]] = new JObject();
                target = (JObject)target[path[i]];
            }
            target[path[path.Length - 1]] = token;
        }

        /// <summary>取一组配置（系统参数、用户参数）</summary>
        public static DbObject GetObject(string key)
        {
            DbObject result = new DbObject();
            JObject section = Settings[key] as JObject;
            if (section != null)
            {
                foreach (var item in section) result.Set(item.Key, ((JValue)item.Value).Value);
            }
            return result;
        }
    }
}
