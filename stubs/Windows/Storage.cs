// Stands in for the Windows Runtime's Windows.Storage on this machine: app data, files, folders and the
// future-access list over System.IO, kept under the folder named by WINDOWS_APPDATA (else ./appdata).
using Windows.Data.Json;
using IOPath = System.IO.Path;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting, FailIfExists, OpenIfExists }
    public enum NameCollisionOption { ReplaceExisting }
    public enum FileAccessMode { Read }

    public sealed class ApplicationData
    {
        private static readonly Dictionary<string, ApplicationData> opened = new Dictionary<string, ApplicationData>();

        private ApplicationData(string root)
        {
            Directory.CreateDirectory(root);
            LocalFolder = new StorageFolder(root);
            LocalSettings = new ApplicationDataContainer(new ApplicationDataContainerSettings(Path.Combine(root, ".settings.json")));
            FutureAccessList = new StorageItemAccessList(Path.Combine(root, ".future-access.json"));
        }

        /// <summary>One instance a folder, so each run, or test, may name its own.</summary>
        public static ApplicationData Current
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("WINDOWS_APPDATA");
                string root = Path.GetFullPath(string.IsNullOrEmpty(named) ? "appdata" : named);
                lock (opened)
                {
                    if (!opened.TryGetValue(root, out var data)) opened[root] = data = new ApplicationData(root);
                    return data;
                }
            }
        }

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }
        internal StorageItemAccessList FutureAccessList { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(ApplicationDataContainerSettings values) { Values = values; }
        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>Strings, booleans and numbers, saved to a file on every change so the next run reads them.</summary>
    public sealed class ApplicationDataContainerSettings
    {
        private readonly string file;
        private readonly JsonObject values;

        internal ApplicationDataContainerSettings(string file)
        {
            this.file = file;
            values = Load(file);
        }

        public object this[string key]
        {
            get
            {
                lock (values)
                {
                    if (!values.TryGetValue(key, out var value)) return null;
                    switch (value.ValueType)
                    {
                        case JsonValueType.String: return value.GetString();
                        case JsonValueType.Boolean: return value.GetBoolean();
                        case JsonValueType.Number: return value.GetNumber();
                        default: return null;
                    }
                }
            }
            set
            {
                IJsonValue json = value switch
                {
                    string text => JsonValue.CreateStringValue(text),
                    bool flag => JsonValue.CreateBooleanValue(flag),
                    null => null,
                    _ => JsonValue.CreateNumberValue(Convert.ToDouble(value))
                };
                lock (values)
                {
                    if (json == null) { Remove(key); return; }
                    if (values.TryGetValue(key, out var old) && old.Stringify() == json.Stringify()) return;
                    // No size is checked here, whereas Windows limits each setting to 8 KB.
                    values[key] = json;
                    Save(file, values);
                }
            }
        }

        public bool Remove(string key)
        {
            lock (values)
            {
                if (!values.Remove(key)) return false;
                Save(file, values);
                return true;
            }
        }

        internal static JsonObject Load(string file) => File.Exists(file) ? JsonObject.Parse(File.ReadAllText(file)) : new JsonObject();

        internal static void Save(string file, JsonObject content)
        {
            string temporary = file + ".tmp";
            File.WriteAllText(temporary, content.Stringify());
            File.Move(temporary, file, true);
        }
    }

    public interface IStorageItem
    {
        string Path { get; }
        string Name { get; }
        Task DeleteAsync();
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) { Path = path; }
        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);

        /// <summary>
        /// Only existence is checked, whereas Windows also requires the app to have access to the
        /// path.
        /// </summary>
        public static async Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("No folder at " + path + ".");
            return new StorageFolder(IOPath.GetFullPath(path));
        }

        /// <summary>A relative name may use '\' as its separator, as on Windows.</summary>
        private string Child(string name) => IOPath.Combine(Path, name.Replace('\\', IOPath.DirectorySeparatorChar));

        public async Task<StorageFile> GetFileAsync(string name)
        {
            string path = Child(name);
            if (!File.Exists(path)) throw new FileNotFoundException("No file at " + path + ".", path);
            return new StorageFile(path);
        }

        public async Task<IStorageItem> TryGetItemAsync(string name)
        {
            string path = Child(name);
            if (File.Exists(path)) return new StorageFile(path);
            return Directory.Exists(path) ? new StorageFolder(path) : null;
        }

        public async Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Directory.GetFiles(Path).OrderBy(file => file, StringComparer.Ordinal).Select(file => new StorageFile(file)).ToList();
        }

        public async Task<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            string path = Child(name);
            // The collision option is ignored and an existing folder is simply opened, whereas
            // Windows throws for FailIfExists and replaces the folder for ReplaceExisting.
            Directory.CreateDirectory(path);
            return new StorageFolder(path);
        }

        public async Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            string path = Child(name);
            FileMode mode = option == CreationCollisionOption.ReplaceExisting ? FileMode.Create
                : option == CreationCollisionOption.FailIfExists ? FileMode.CreateNew : FileMode.OpenOrCreate;
            using (new FileStream(path, mode, FileAccess.Write)) { }
            return new StorageFile(path);
        }

        public async Task DeleteAsync() { Directory.Delete(Path, true); }
    }

    public sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path) { Path = path; }
        public string Path { get; private set; }
        public string Name => IOPath.GetFileName(Path);
        public string FileType => IOPath.GetExtension(Path);

        public static async Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No file at " + path + ".", path);
            return new StorageFile(IOPath.GetFullPath(path));
        }

        public async Task<IRandomAccessStream> OpenAsync(FileAccessMode mode)
        {
            return new NetStream(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        /// <summary>Writes go to a temporary file that CommitAsync moves over this one.</summary>
        public async Task<StorageStreamTransaction> OpenTransactedWriteAsync()
        {
            return new StorageStreamTransaction(Path);
        }

        public async Task RenameAsync(string desiredName, NameCollisionOption option)
        {
            string target = IOPath.Combine(IOPath.GetDirectoryName(Path), desiredName);
            File.Move(Path, target, true);
            Path = target;
        }

        public async Task DeleteAsync() { File.Delete(Path); }
    }

    public sealed class StorageStreamTransaction : IDisposable
    {
        private readonly string target;
        private readonly string temporary;

        internal StorageStreamTransaction(string target)
        {
            this.target = target;
            temporary = target + ".~tmp";
            Stream = new NetStream(new FileStream(temporary, FileMode.Create, FileAccess.ReadWrite));
        }

        public IRandomAccessStream Stream { get; }

        public async Task CommitAsync()
        {
            Stream.Dispose();
            File.Move(temporary, target, true);
        }

        public void Dispose()
        {
            Stream.Dispose();
            File.Delete(temporary);
        }
    }

    public static class FileIO
    {
        public static async Task<string> ReadTextAsync(StorageFile file) => File.ReadAllText(file.Path);
        public static async Task WriteTextAsync(StorageFile file, string contents) => File.WriteAllText(file.Path, contents);
    }
}

namespace Windows.Storage.AccessCache
{
    public struct AccessListEntry
    {
        public string Token;
        public string Metadata;
    }

    public static class StorageApplicationPermissions
    {
        public static StorageItemAccessList FutureAccessList => ApplicationData.Current.FutureAccessList;
    }

    /// <summary>Token, path and metadata of each granted item, kept in a file beside the settings.</summary>
    public sealed class StorageItemAccessList
    {
        private readonly string file;
        private readonly JsonObject items;

        internal StorageItemAccessList(string file)
        {
            this.file = file;
            items = ApplicationDataContainerSettings.Load(file);
        }

        public IReadOnlyList<AccessListEntry> Entries
        {
            get { lock (items) return items.Select(pair => new AccessListEntry { Token = pair.Key, Metadata = pair.Value.GetObject().GetNamedString("metadata") }).ToList(); }
        }

        public bool ContainsItem(string token) { lock (items) return items.ContainsKey(token); }

        /// <summary>
        /// No item limit is enforced, whereas Windows caps the future-access list at 1000 entries.
        /// Only the path is stored, so a file that is moved or renamed is no longer found, whereas
        /// Windows keeps track of such items.
        /// </summary>
        public void AddOrReplace(string token, IStorageItem file, string metadata)
        {
            lock (items)
            {
                items[token] = new JsonObject { ["path"] = JsonValue.CreateStringValue(file.Path), ["metadata"] = JsonValue.CreateStringValue(metadata) };
                ApplicationDataContainerSettings.Save(this.file, items);
            }
        }

        private string PathOf(string token) { lock (items) return items[token].GetObject().GetNamedString("path"); }

        public Task<StorageFile> GetFileAsync(string token) => StorageFile.GetFileFromPathAsync(PathOf(token));
        public Task<StorageFolder> GetFolderAsync(string token) => StorageFolder.GetFolderFromPathAsync(PathOf(token));
    }
}
