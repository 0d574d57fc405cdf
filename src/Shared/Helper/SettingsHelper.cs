/*
 * Reads and writes typed values in the app's default shared preferences, mapping each supported
 * type to one preference kind. An optional caller-supplied dictionary acts as a read-through
 * cache. GetSetting checks the cache, then reads the store and caches what it finds. SetSetting
 * writes the store, then updates the cache. CheckSetting writes only when the key is absent, and
 * unsupported types throw.
 */
using Android.App;
using AndroidX.Preference;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeltaRo
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Created once when the class is first used, and also used as the lock object around cache
        /// writes.
        /// </summary>
        private static Android.Content.ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
        public static T GetSetting<T>(string key, Dictionary<string, object> settingsCache)
        {
            // A cached entry wins even if the stored preference has changed since; passing a null
            // cache skips caching entirely.
            if (settingsCache != null && settingsCache.TryGetValue(key, out object val))
                return (T)val;

            if (typeof(T) == typeof(bool))
            {
                // A missing key yields false, 0, zero ticks, a null string or an empty array.
                val = (T)(object)prefs.GetBoolean(key, false);
            }
            else if (typeof(T) == typeof(int))
            {
                val = (T)(object)prefs.GetInt(key, 0);
            }
            else if (typeof(T) == typeof(long))
            {
                val = (T)(object)prefs.GetLong(key, 0);
            }
            else if (typeof(T) == typeof(DateTimeOffset))
            {
                // Stored as UTC ticks and read back with a zero offset, so the instant is kept but
                // the original offset is lost: 12:00 at +02:00 returns as 10:00 at +00:00.
                val = (T)(object)new DateTimeOffset(prefs.GetLong(key, 0), TimeSpan.Zero);
            }
            else if (typeof(T) == typeof(DateTime))
            {
                val = (T)(object)new DateTime(prefs.GetLong(key, 0));
            }
            else if (typeof(T) == typeof(TimeSpan))
            {
                val = (T)(object)new TimeSpan(prefs.GetLong(key, 0));
            }
            else if (typeof(T) == typeof(double))
            {
            // these double to float conversions are needed for unknown reasons because otherwise it just doesn't work
                val = (T)(object)Convert.ToDouble(prefs.GetFloat(key, 0));
            }
            else if (typeof(T) == typeof(string[]))
            {
                // A string set keeps neither order nor duplicates, so the array can differ in
                // order and length from what was written.
                val = (T)(object)prefs.GetStringSet(key, new string[] { }).ToArray();
            }
            else if (typeof(T) == typeof(string))
            {
                val = (T)(object)prefs.GetString(key, null);
            }
            else
            {
                throw new Exception();
            }

            if (settingsCache != null)
            {
                // Locking on prefs serializes writes from callers that share the same cache
                // dictionary.
                lock (prefs)
                {
                    settingsCache[key] = val;
                }
            }

            return (T)val;
        }

        public static void SetSetting<T>(string key, T value, Dictionary<string, object> settingsCache)
        {
            // A null value removes the key from preferences, while the cache still records null
            // for it.
            if (value == null)
            {
                prefs.Edit().Remove(key).Apply();
            }
            else if (value is bool)
            {
                // Each write opens its own editor and applies it, committing in memory at once and
                // saving to disk in the background.
                prefs.Edit().PutBoolean(key, (bool)(object)value).Apply();
            }
            else if (value is int)
            {
                prefs.Edit().PutInt(key, (int)(object)value).Apply();
            }
            else if (value is long)
            {
                prefs.Edit().PutLong(key, (long)(object)value).Apply();
            }
            else if (value is DateTimeOffset)
            {
                prefs.Edit().PutLong(key, ((DateTimeOffset)(object)value).UtcTicks).Apply();
            }
            else if (value is DateTime)
            {
                // Kind is not stored, so a UTC or local DateTime comes back as Unspecified.
                prefs.Edit().PutLong(key, ((DateTime)(object)value).Ticks).Apply();
            }
            else if (value is TimeSpan)
            {
                prefs.Edit().PutLong(key, ((TimeSpan)(object)value).Ticks).Apply();
            }
            else if (value is double)
            {
            // these double to float conversions are needed for unknown reasons because otherwise it just doesn't work
            prefs.Edit().PutFloat(key, Convert.ToSingle((double)(object)value)).Apply();
            }
            else if (value is string[])
            {
                prefs.Edit().PutStringSet(key, (string[])(object)value).Apply();
            }
            else if (value is string)
            {
                prefs.Edit().PutString(key, (string)(object)value).Apply();
            }
            else
            {
                throw new Exception();
            }

            if (settingsCache != null)
            {
                lock (prefs)
                {
                    settingsCache[key] = value;
                }
            }
        }

        /// <summary>
        /// Seeds a default without touching an existing value. Only keys in the store count, and
        /// the cache is not consulted.
        /// </summary>
        public static void CheckSetting<T>(string key, T value, Dictionary<string, object> settingsCache)
        {
            if (!prefs.Contains(key))
                SetSetting(key, value, settingsCache);
        }
    }
}
