/*
 * JSON helpers built on Newtonsoft.Json: serialize and deserialize with shared settings, and read
 * typed values from a JObject by key, with strict variants that expect the key and optional
 * variants that fall back to a default.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using MelvaRex.Utils.Debug;

namespace MelvaRex.Utils
{
    public class JsonUtils
    {

        /// <summary>
        /// Null properties are skipped when writing and when reading, and the static constructor
        /// adds name-based enum conversion before any use.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};

        static JsonUtils()
        {
            jsonSerializerSettings.Converters.Add(new StringEnumConverter());
        }

        public static T DeserializeData<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data, jsonSerializerSettings);
        }

        [CanBeNull]
        public static T DeserializeDataOptional<T>(string key, JObject obj)
        {
            object value = null;
            var jData = GetStringValueOptional(key, obj);
            if (jData != null)
            {
                // A present key is reserialized to text first, then deserialized into T.
                value = DeserializeData<T>(jData);
            }
            
            return (T) value;
        }

        public static string SerializeData(object data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None, jsonSerializerSettings);
        }
        public static string GetStringValue(string key, JObject obj)
        {
            // GetValue returns null for an absent key, so this throws; the Optional variants
            // handle absence instead.
            return obj.GetValue(key).ToString();
        }

        public static string GetStringValueOptional(string key, JObject obj)
        {
            // An explicit JSON null is a token rather than a missing key, so it gives an empty
            // string, not null.
            var value = obj.GetValue(key);
            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }

        public static int GetIntValue(string key, JObject obj)
        {
            // The token's text is parsed, so a JSON string such as "42" is accepted as well as the
            // number 42.
            return int.Parse(GetStringValue(key, obj));
        }

        public static bool GetBoolValue(string key, JObject obj)
        {
            // A JSON boolean prints as "True" or "False", which bool.Parse accepts regardless of
            // case.
            return bool.Parse(GetStringValue(key, obj));
        }
        
        public static bool GetBoolValueOptional(string key, JObject obj)
        {
            var value = obj.GetValue(key);
            if (value == null)
            {
                return false;
            }
            
            return bool.Parse(GetStringValueOptional(key, obj));
        }

        public static int GetIntValueOptional(string key, JObject obj, int defaultValue = 0)
        {
            var value = GetStringValueOptional(key, obj);
            if (value == null)
            {
                return defaultValue;
            }
            
            // Only an absent key yields defaultValue; a present but non-numeric value makes
            // int.Parse throw.
            return int.Parse(value);
        }

        public static int? GetIntNullableValueOptional(string key, JObject obj)
        {
            var value = GetStringValueOptional(key, obj);
            if (value == null)
            {
                return default(int?);
            }
            
            return int.Parse(value);
        }
        
        public static DateTime GetDateTimeValueOptional(string key, JObject obj)
        {
            var value = GetStringValueOptional(key, obj);
            if (value == null)
            {
                // DateTime.MinValue marks an absent key, the same sentinel that
                // ComputeRemainingTimeSec turns into 0.
                return DateTime.MinValue;
            }
            
            return DateTime.Parse(value);
        }
        
        public static DateTime GetDateTimeValue(string key, JObject obj)
        {
            return DateTime.Parse(GetStringValue(key, obj));
        }

        public static T GetEnumValue<T>(string key, JObject obj)
        {
            // An absent key passes null to Enum.Parse, which throws; the overload with a default
            // logs and returns it instead.
            return EnumUtils.Parse<T>(GetStringValueOptional(key, obj));
        }

        public static T GetEnumValue<T>(string key, JObject obj, T defaultValue)
        {
            return EnumUtils.Parse(GetStringValueOptional(key, obj), defaultValue);
        }

        public static int[] GetIntArrayValue(string key, JObject obj)
        {
            // The array token is printed back to JSON text and deserialized with the shared
            // settings.
            return DeserializeData<int[]>(GetStringValue(key, obj));
        }

        public static T[] GetArrayValue<T>(string key, JObject obj)
        {
            return DeserializeData<T[]>(GetStringValue(key, obj));
        }
    }
}
