/*
 * Helpers for Base64 text conversion and Newtonsoft.Json serialization, exposed partly as
 * extension methods on strings and objects. Both Base64 methods return their input unchanged when
 * conversion fails, and ToJson writes dates as yyyy-MM-dd HH:mm:ss.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace EVMETOR.Food.Mobile.Middleware
{
    public static class Utility
    {
        public static string Base64Encode(string source)
        {
            return Base64Encode(Encoding.UTF8, source);
        }

        /// <summary>
        /// Encodes the bytes of source in the given encoding, e.g. "hi" in UTF-8 gives "aGk=".
        /// GetBytes runs before the try, so a null source throws instead of being returned.
        /// </summary>
        public static string Base64Encode(Encoding encodeType, string source)
        {
            string encode = string.Empty;
            byte[] bytes = encodeType.GetBytes(source);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = source;
            }
            return encode;
        }

        public static string Base64Decode(string result)
        {
            return Base64Decode(Encoding.UTF8, result);
        }


        /// <summary>
        /// Text that is not valid Base64 comes back unchanged, so a caller cannot tell a failed
        /// decode from a decoded value.
        /// </summary>
        public static string Base64Decode(Encoding encodeType, string result)
        {
            string decode = string.Empty;
            try
            {
                byte[] bytes = Convert.FromBase64String(result);
                decode = encodeType.GetString(bytes);
            }
            catch
            {
                decode = result;
            }
            return decode;
        }

        public static T ConvertToObject<T>(this string json)
        {
            // JSON nulls are skipped, so the target members keep their default values instead of
            // being set to null.
            var setting = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.DeserializeObject<T>(json, setting);

        }
        public static string ToJson(this object obj)
        {
            return ToJson(obj, false);
        }
        /// <summary>
        /// Serializes through a JsonTextWriter into a StringBuilder and returns its text;
        /// formatjson true gives indented output.
        /// </summary>
        public static string ToJson(object obj, bool formatjson)
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                Newtonsoft.Json.Converters.IsoDateTimeConverter timeConverter = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
                timeConverter.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
                JsonSerializer serializer = new JsonSerializer();
                serializer.Converters.Add(timeConverter);
                JsonWriter jw = new JsonTextWriter(sw);
                if (formatjson)
                {
                    jw.Formatting = Formatting.Indented;
                }
                serializer.Serialize(jw, obj);

            }
            return sb.ToString();
        }
    }
}
