// Stand-in for the "Cloud" platform library: JsonHelper, on Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss"
        };

        public static string ModelToJson(object model)
        {
            return JsonConvert.SerializeObject(model, settings);
        }

        public static string ModelToJson<T>(object model)
        {
            return ModelToJson(model);
        }

        public static string ModelTofastJSON(object model)
        {
            return ModelToJson(model);
        }

        public static string ModelTofastJSON<T>(object model)
        {
            return ModelToJson(model);
        }

        public static T JsonToModel<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        public static DbArray JsonToDbArray(string json)
        {
            DbArray result = new DbArray();
            if (string.IsNullOrWhiteSpace(json)) return result;
            foreach (JToken item in JArray.Parse(json))
            {
                result.Add(ToDbObject((JObject)item));
            }
            return result;
        }

        /// <summary>JSON 对象转为 DbObject；嵌套的对象和数组保留为 JSON 文本，如平台收到的表单值</summary>
        public static DbObject ToDbObject(JObject json)
        {
            DbObject result = new DbObject();
            foreach (var item in json)
            {
                JValue value = item.Value as JValue;
                result.Set(item.Key, value != null ? value.Value : item.Value.ToString(Formatting.None));
            }
            return result;
        }
    }
}
