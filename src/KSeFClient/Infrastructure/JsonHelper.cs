/*
 * Turns JSON text into the serializer's generic dictionaries and lists, then reads typed values
 * out of them, returning null, "" or a default instead of throwing. Parse feeds the getters.
 * GetValue and GetNestedValue chain parsing and lookup in one call. ParseException builds a
 * KSeFExceptionInfo from an error body using the same helpers and the shared serializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using KSeFClient.Models;

namespace KSeFClient.Infrastructure
{
    /// <summary>
    /// Helpery JSON (JavaScriptSerializer).
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// One static instance serves Parse, ParseArray and the re-serialization in ParseException.
        /// Raising MaxJsonLength stops large responses from hitting the serializer's default length
        /// limit.
        /// </summary>
        private static readonly JavaScriptSerializer _serializer =
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Throws when the root is not an object, such as an array, or when the text is
            // invalid. The catch maps both to null, so null means empty, malformed or non-object
            // input.
            try { return _serializer.Deserialize<Dictionary<string, object>>(json); }
            catch { return null; }
        }

        public static ArrayList ParseArray(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // Arrays usually arrive as object[] from DeserializeObject, so both list shapes
                // are normalised to ArrayList below.
                object parsed = _serializer.DeserializeObject(json);
                if (parsed is ArrayList) return (ArrayList)parsed;
                if (parsed is object[]) { var al = new ArrayList(); al.AddRange((object[])parsed); return al; }
                // A root that is an object or a scalar yields an empty list, unlike the null
                // returned for empty or invalid text.
                return new ArrayList();
            }
            catch { return null; }
        }

        public static string GetString(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null) return "";
            // Numbers and booleans are stringified by ToString, so a decimal such as 1.5 follows
            // the current culture, e.g. "1,5", and true becomes "True".
            return obj[key].ToString();
        }

        public static long GetLong(Dictionary<string, object> obj, string key, long defaultVal = 0)
        {
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null) return defaultVal;
            // Convert accepts numeric strings too. A decimal rounds to nearest even, so 2.5 gives
            // 2. Overflow or non-numeric text falls back to defaultVal.
            try { return Convert.ToInt64(obj[key]); }
            catch { return defaultVal; }
        }

        public static int GetInt(Dictionary<string, object> obj, string key, int defaultVal = 0)
        {
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null) return defaultVal;
            // A value above int.MaxValue overflows here and returns defaultVal rather than a
            // truncated number.
            try { return Convert.ToInt32(obj[key]); }
            catch { return defaultVal; }
        }

        public static Dictionary<string, object> GetDict(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.ContainsKey(key)) return null;
            // Yields null when the value exists but is an array, scalar or null.
            return obj[key] as Dictionary<string, object>;
        }

        public static ArrayList GetArray(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.ContainsKey(key)) return null;
            object val = obj[key];
            if (val is ArrayList) return (ArrayList)val;
            if (val is object[]) { var al = new ArrayList(); al.AddRange((object[])val); return al; }
            return null;
        }

        /// <summary>
        /// Pobiera tablicę stringów i łączy ją separatorem ", ".
        /// </summary>
        public static string GetArrayAsString(Dictionary<string, object> obj, string key)
        {
            var arr = GetArray(obj, key);
            if (arr == null || arr.Count == 0) return "";

            var parts = new List<string>();
            foreach (object item in arr)
            {
                if (item != null)
                {
                    // Trim removes quote characters from both ends, so ["a","b"] becomes "a, b".
                    // Null elements are dropped before joining.
                    string val = item.ToString().Trim('"');
                    parts.Add(val);
                }
            }
            return string.Join(", ", parts);
        }

        public static string GetValue(string json, string key)
        {
            return GetString(Parse(json), key);
        }

        /// <summary>
        /// Pobiera wartość z zagnieżdżonego JSON po dot-path, np. "details.message".
        /// </summary>
        public static string GetNestedValue(string json, string dotPath)
        {
            if (string.IsNullOrEmpty(json)) return "";
            try
            {
                var root = Parse(json);
                if (root == null) return "";

                // A null dotPath throws here and is caught as "". Each segment is a dictionary
                // key, so array elements and keys containing dots cannot be reached.
                var parts = dotPath.Split('.');
                object current = root;

                foreach (string part in parts)
                {
                    var dict = current as Dictionary<string, object>;
                    if (dict == null || !dict.ContainsKey(part)) return "";
                    current = dict[part];
                }

                // If the path ends on an object or array, ToString gives its type name rather than
                // JSON.
                return current != null ? current.ToString() : "";
            }
            catch { return ""; }
        }

        // ==================== KSeF Exception ====================

        /// <summary>
        /// Parsuje odpowiedź błędu KSeF API na obiekt KSeFExceptionInfo.
        /// </summary>
        public static KSeFExceptionInfo ParseException(string json, int httpStatus)
        {
            var info = new KSeFExceptionInfo { HttpStatus = httpStatus };
            if (string.IsNullOrEmpty(json)) return info;

            try
            {
                var d = Parse(json);
                // A non-JSON body, e.g. an HTML error page, is kept as the description, cut to its
                // first 500 characters.
                if (d == null) { info.ExceptionDescription = json.Length > 500 ? json.Substring(0, 500) : json; return info; }

                info.ExceptionCode = GetLong(d, "exceptionCode");
                info.ExceptionDescription = GetString(d, "exceptionDescription");
                // exceptionDetailList is normally an array; it is kept as its JSON text, since its
                // ToString would give only the collection's type name.
                var detailList = GetArray(d, "exceptionDetailList");
                info.Details = detailList != null ? _serializer.Serialize(detailList) : GetString(d, "exceptionDetailList");
                info.ReferenceNumber = GetString(d, "referenceNumber");
                info.Timestamp = GetString(d, "timestamp");

                // An error status with code 0 and no description still leaves HasException false.
                // Only the body's fields decide it.
                info.HasException = info.ExceptionCode != 0
                    || !string.IsNullOrEmpty(info.ExceptionDescription);
            }
            catch
            {
                info.ExceptionDescription = json.Length > 500 ? json.Substring(0, 500) : json;
            }

            return info;
        }
    }
}
