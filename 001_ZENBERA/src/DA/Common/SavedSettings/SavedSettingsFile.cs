using System;
using System.IO;
using Newtonsoft.Json;

namespace DA.Common.SavedSettings
{
    /// <summary>
    /// Settings of type T kept as JSON in the user's application data folder, under
    /// appName\(fileName ?? T's name + ".json"). Instance is read once per object; a missing or
    /// unreadable file gives a new T. Edits go to that object (or one set in its place) and are written by Save.
    /// </summary>
    public class SavedSettingsFile<T> where T : class, new()
    {
        private readonly object saveLock = new object();
        private readonly JsonSerializerSettings jsonSettings;
        private readonly string filePath;
        private T instance;

        public SavedSettingsFile(string appName, string fileName = null, JsonSerializerSettings settings = null)
        {
            jsonSettings = settings;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName ?? "");
            filePath = Path.Combine(folder, fileName ?? typeof(T).Name + ".json");
        }

        public T Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        if (File.Exists(filePath))
                            instance = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath), jsonSettings);
                    }
                    catch { }
                    instance = instance ?? new T();
                }
                return instance;
            }
            set => instance = value;
        }

        public void Save()
        {
            lock (saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, JsonConvert.SerializeObject(Instance, jsonSettings));
            }
        }
    }
}
