/*
 * Stores one user-chosen music library folder in the future access list, with its token kept in
 * local settings, and converts track paths between absolute and library-relative forms. Choose
 * records the folder and issues a new generation value. TryGetRootAsync reads the folder back and
 * returns null on any lookup failure; RequireRootAsync turns that null into an IOException. The
 * playlist and track checks all start from RequireRootAsync, so they fail until a folder has been
 * chosen. LibraryPaths does the path arithmetic: Relative rejects anything outside the root, and
 * Resolve joins a path back and rechecks containment.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
namespace raldaZa.Storage
{
    internal static class MusicLibrary
    {
        /// <summary>
        /// This key holds the access-list token, which Choose always sets to the same fixed value.
        /// </summary>
        const string SettingKey = "musicLibraryToken";
        internal static async Task<StorageFolder> TryGetRootAsync()
        {
            var value = ApplicationData.Current.LocalSettings.Values[SettingKey] as string;
            // A missing setting, or a token no longer in the access list, returns null instead of
            // throwing.
            if (string.IsNullOrEmpty(value) || !StorageApplicationPermissions.FutureAccessList.ContainsItem(value)) return null;
            // A failed retrieval, such as for a deleted or unavailable folder, also yields null.
            try { return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(value); } catch { return null; }
        }
        internal static async Task<StorageFolder> RequireRootAsync()
        {
            var root = await TryGetRootAsync(); if (root == null) throw new System.IO.IOException("Hãy chọn thư mục thư viện nhạc."); return root;
        }
        internal static string Generation
        {
            get
            {
                var v = ApplicationData.Current.LocalSettings.Values; var value = v["musicLibraryGeneration"] as string;
                // The GUID is created lazily on first read and replaced by each Choose call, so
                // the value changes whenever a folder is chosen.
                if (string.IsNullOrEmpty(value)) { value = Guid.NewGuid().ToString(); v["musicLibraryGeneration"] = value; } return value;
            }
        }
        internal static void Choose(StorageFolder folder)
        {
            // Folders with no file system path are rejected before anything is stored.
            if (string.IsNullOrWhiteSpace(folder.Path)) throw new System.IO.IOException("Hãy chọn thư mục nhạc trên thiết bị hoặc thẻ nhớ.");
            // Because the token is fixed, AddOrReplace keeps only one library folder, and choosing
            // again overwrites it.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace("raldaza-music-library", folder, "folder:" + folder.Path);
            ApplicationData.Current.LocalSettings.Values[SettingKey] = "raldaza-music-library";
            ApplicationData.Current.LocalSettings.Values["musicLibraryGeneration"] = Guid.NewGuid().ToString();
        }
        internal static async Task<StorageFolder> PlaylistsAsync()
        {
            var root = await RequireRootAsync();
            // OpenIfExists reuses an existing playlists folder and creates it on first use.
            return await root.CreateFolderAsync("playlists", CreationCollisionOption.OpenIfExists);
        }
        internal static string Relative(string root, string path) { return LibraryPaths.Relative(root, path); }
        internal static string Resolve(string root, string relative) { return LibraryPaths.Resolve(root, relative); }
        internal static async Task ValidateTracksAsync(IEnumerable<Windows.Data.Json.JsonObject> tracks)
        {
            var root = await RequireRootAsync();
            foreach (var track in tracks)
            {
                var path = track.GetNamedString("path"); string rel = null;
                // Relative throws for paths outside the root, and the catch replaces that error
                // with one naming the file.
                try { rel = Relative(root.Path, path); }
                catch { throw new System.IO.IOException("Playlist chỉ hỗ trợ nhạc trong thư viện và đúng vị trí. Hãy chuyển bài hát vào thư viện rồi mở lại trước khi lưu.\n" + System.IO.Path.GetFileName(path)); }
                // Lookup needs backslash separators. A missing file and a non-.mp3 file raise the
                // same error, and the case-insensitive check lets ".MP3" pass.
                try { var f = await root.GetFileAsync(rel.Replace('/', '\\')); if (!string.Equals(f.FileType, ".mp3", StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException(); }
                catch { throw new System.IO.IOException("Không tìm thấy bài hát ở đúng vị trí trong thư viện. Hãy kiểm tra file rồi mở lại trước khi lưu playlist.\n" + rel); }
            }
        }
        internal static async Task CheckPlaylistAsync(StorageFile file)
        {
            var root = await RequireRootAsync();
            // Only files directly inside playlists pass: a file in playlists/sub or at the root
            // yields another directory name.
            if (!string.Equals(System.IO.Path.GetDirectoryName(Relative(root.Path, file.Path).Replace('/', System.IO.Path.DirectorySeparatorChar)), "playlists", StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("Hãy chọn file M3U trong thư mục playlists của thư viện nhạc.");
        }
    }
    internal static class LibraryPaths
    {
        internal static string Relative(string root, string path)
        {
            // The trailing separator keeps a sibling such as Music2/a.mp3 from matching the root
            // Music, since "Music/" is not its prefix.
            var fullRoot = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(path);
            // For example, with root C:\Music and path C:\Music\Rock\a.mp3, fullRoot is
            // "C:\Music\" and the result is "Rock/a.mp3". The match ignores case.
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("Bài hát phải nằm trong thư viện nhạc đã chọn.");
            return full.Substring(fullRoot.Length).Replace(System.IO.Path.DirectorySeparatorChar, '/');
        }
        internal static string Resolve(string root, string relative)
        {
            // Rooted input is refused up front, because Combine would otherwise return it
            // unchanged and ignore the root.
            if (System.IO.Path.IsPathRooted(relative)) throw new System.IO.IOException("Đường dẫn thư viện không hợp lệ.");
            // The Relative call only rechecks containment, and its result is discarded. With root
            // C:\Music, "../x.mp3" normalizes to C:\x.mp3 and throws.
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar))); Relative(root, full); return full;
        }
    }
}
