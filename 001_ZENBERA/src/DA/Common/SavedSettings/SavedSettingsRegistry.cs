using Microsoft.Win32;
using Newtonsoft.Json;

namespace DA.Common.SavedSettings
{
    /// <summary>
    /// The same contract as SavedSettingsFile, kept as a JSON value in the current user's registry:
    /// HKCU\Software\(appName ?? "ZENBERA"), value (name ?? T's name).
    /// </summary>
    public class SavedSettingsRegistry<T> where T : class, new()
    {
        private static readonly object saveLock = new object();
        private readonly JsonSerializerSettings jsonSettings;
        private readonly string keyPath;
        private readonly string valueName;
        private T instance;

        public SavedSettingsRegistry(string appName = null, string name = null, JsonSerializerSettings settings = null)
        {
            jsonSettings = settings;
            keyPath = @"Software\" + (appName ?? "ZENBERA");
            valueName = name ?? typeof(T).Name;
        }

        public T Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                        {
                            if (key?.GetValue(valueName) is string json)
                                instance = JsonConvert.DeserializeObject<T>(json, jsonSettings);
                        }
                    }
                    catch { }
                    instance = instance ?? new T();
                }
                return instance;
            }
        }

        public void Save()
        {
            lock (saveLock)
            {
                var json = JsonConvert.SerializeObject(Instance, jsonSettings);
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue(valueName, json);
                }
            }
        }
    }
}
