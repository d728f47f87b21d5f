/*
 * Keeps the settings as one JSON string value under a current-user registry key. The base class
 * calls Read when Instance is first used and Write on Save.
 */
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DA.Common.SavedSettings
{
    /// <summary>
    /// Settings kept as a JSON value in the current user's registry: HKCU\Software\(appName ?? "ZENBERA"),
    /// value (name ?? T's name).
    /// </summary>
    public class SavedSettingsRegistry<T> : SavedSettingsStore<T> where T : class, new()
    {
        private readonly string keyPath;
        private readonly string valueName;

        public SavedSettingsRegistry(string appName = null, string name = null, JsonSerializerSettings settings = null) : base(settings)
        {
            keyPath = @"Software\" + (appName ?? "ZENBERA");
            valueName = name ?? typeof(T).Name;
        }

        protected override string Read()
        {
            // OpenSubKey opens read-only and gives null for a missing key. A missing or non-string
            // value also reads as null, so the base class falls back to a new T.
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key?.GetValue(valueName) as string;
        }

        protected override void Write(string json)
        {
            // CreateSubKey opens the key for writing and creates it when absent.
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                key.SetValue(valueName, json);
        }
    }
}
