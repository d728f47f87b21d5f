using System;
using System.IO;
using Newtonsoft.Json;

namespace DA.Common.SavedSettings
{
    /// <summary>
    /// Settings of type T kept as JSON by a derived class. Instance is read once per object; a missing or
    /// unreadable value gives a new T. Edits go to that object (or one set in its place) and are written by Save.
    /// </summary>
    public abstract class SavedSettingsStore<T> where T : class, new()
    {
        private static readonly object saveLock = new object();
        private readonly JsonSerializerSettings jsonSettings;
        private T instance;

        protected SavedSettingsStore(JsonSerializerSettings settings) => jsonSettings = settings;

        public T Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        if (Read() is string json)
                            instance = JsonConvert.DeserializeObject<T>(json, jsonSettings);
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
                Write(JsonConvert.SerializeObject(Instance, jsonSettings));
        }

        /// <summary>
        /// The stored JSON, or null when there is none.
        /// </summary>
        protected abstract string Read();

        protected abstract void Write(string json);
    }

    /// <summary>
    /// Settings kept in the user's application data folder, under appName\(fileName ?? T's name + ".json").
    /// </summary>
    public class SavedSettingsFile<T> : SavedSettingsStore<T> where T : class, new()
    {
        private readonly string filePath;

        public SavedSettingsFile(string appName, string fileName = null, JsonSerializerSettings settings = null) : base(settings)
            => filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName ?? "", fileName ?? typeof(T).Name + ".json");

        protected override string Read() => File.Exists(filePath) ? File.ReadAllText(filePath) : null;

        protected override void Write(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, json);
        }
    }
}
