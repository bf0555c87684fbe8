// Stand-in for the "Cloud" platform library: DbObject (one row or one JSON object, keys looked up without regard
// to case, in the order they were set) and DbArray (a list of them).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cloud.Public
{
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DbObject(string key, object value) : this()
        {
            Set(key, value);
        }

        public void Set(string key, object value)
        {
            this[key] = value;
        }

        public object Get(string key)
        {
            object value;
            return TryGetValue(key, out value) && value != DBNull.Value ? value : null;
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        public string GetString(string key)
        {
            object value = Get(key);
            if (value == null) return "";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int GetInt32(string key)
        {
            return (int)GetDecimal(key);
        }

        private decimal GetDecimal(string key)
        {
            object value = Get(key);
            if (value is bool) return (bool)value ? 1 : 0;
            decimal result;
            return decimal.TryParse(GetString(key).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public bool GetBoolean(string key)
        {
            object value = Get(key);
            if (value is bool) return (bool)value;
            string text = GetString(key).Trim();
            bool result;
            if (bool.TryParse(text, out result)) return result;
            return GetDecimal(key) != 0;
        }

        public DateTime GetDateTime(string key)
        {
            object value = Get(key);
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(GetString(key), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }
    }

    public class DbArray : List<DbObject>
    {
        public DbArray()
        {
        }

        public DbArray(IEnumerable<DbObject> items) : base(items)
        {
        }
    }
}
