using System;
using CalbeTor.Package;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalbeTor.Communication.Serialization
{
    public class NewtonSerializer : IJsonSerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        /// <summary>
        /// Sets the property at a dotted path (objects on the way are created) and returns the
        /// changed JSON; no JSON counts as an empty object. Null when the JSON is invalid or the path
        /// runs through a value that is not an object.
        /// </summary>
        public static string SetJsonProperty(string json, string propertyPath, object value)
        {
            try
            {
                var root = JObject.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
                var names = propertyPath.Split('.');
                var current = root;
                for (var i = 0; i < names.Length - 1; i++)
                {
                    if (current[names[i]] == null)
                        current[names[i]] = new JObject();
                    current = (JObject)current[names[i]];
                }
                current[names[names.Length - 1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                return root.ToString(Formatting.None);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
