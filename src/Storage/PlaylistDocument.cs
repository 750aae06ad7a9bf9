/*
 * Converts between extended M3U playlist text and JSON track objects, and writes playlists back to
 * storage. Parse reads the lines in order, resolves each entry against the playlist's folder and
 * keeps only .mp3 files. Encode does the reverse, making paths relative through
 * MusicLibrary.Relative. WriteAsync runs the MusicLibrary checks, encodes against the library root
 * and replaces the file contents in one transacted write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Storage;

namespace raldaZa.Storage;

internal static class PlaylistDocument
{
    internal static JsonArray Parse(string text, string playlistPath)
    {
        var tracks = new JsonArray();
        // Tags from #EXTINF, #EXTART and #EXTALB apply to the next entry line and are then reset.
        string? title = null; var artist = ""; var album = "";
        foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Stripping the byte order mark lets a directive on the first line still match.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = line.IndexOf(',');
                // The title is the text after the first comma, so "#EXTINF:-1,Song" gives "Song".
                // With no comma it is null, and the file name is used instead.
                title = comma < 0 ? null : line.Substring(comma + 1);
            }
            else if (line.StartsWith("#EXTART:", StringComparison.OrdinalIgnoreCase)) artist = line.Substring(8);
            else if (line.StartsWith("#EXTALB:", StringComparison.OrdinalIgnoreCase)) album = line.Substring(8);
            else if (line.Length != 0 && !line.StartsWith("#"))
            {
                var file = line;
                // File URIs become local paths. A relative entry "a.mp3" in C:\Music\list.m3u
                // resolves to C:\Music\a.mp3.
                if (Uri.TryCreate(file, UriKind.Absolute, out var uri) && uri.IsFile) file = uri.LocalPath;
                if (!Path.IsPathRooted(file)) file = Path.Combine(Path.GetDirectoryName(playlistPath)!, file);
                file = Path.GetFullPath(file);
                if (string.Equals(Path.GetExtension(file), ".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    tracks.Add(new JsonObject
                    {
                        ["id"] = JsonValue.CreateStringValue(Guid.NewGuid().ToString()),
                        ["path"] = JsonValue.CreateStringValue(file),
                        ["title"] = JsonValue.CreateStringValue(string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(file) : title),
                        ["artist"] = JsonValue.CreateStringValue(artist),
                        ["album"] = JsonValue.CreateStringValue(album),
                        ["token"] = JsonValue.CreateStringValue("")
                    });
                }
                // The reset also runs for skipped non-.mp3 entries, so their tags never carry over
                // to the next track.
                title = null; artist = album = "";
            }
        }
        return tracks;
    }
    internal static string Encode(IEnumerable<JsonObject> tracks, string libraryPath)
    {
        var b = new System.Text.StringBuilder("#EXTM3U\r\n");
        foreach (var track in tracks)
        {
            b.AppendLine("#EXTINF:-1," + OneLine(track.GetNamedString("title", "")));
            var artist = track.GetNamedString("artist", ""); var album = track.GetNamedString("album", "");
            if (!string.IsNullOrWhiteSpace(artist)) b.AppendLine("#EXTART:" + OneLine(artist));
            if (!string.IsNullOrWhiteSpace(album)) b.AppendLine("#EXTALB:" + OneLine(album));
            b.AppendLine("./../" + OneLine(MusicLibrary.Relative(libraryPath, track.GetNamedString("path"))));
        }
        return b.ToString();
    }
    /// <summary>
    /// A line break inside a value would otherwise start a new line, which Parse would read as a
    /// separate entry.
    /// </summary>
    private static string OneLine(string text) => text.Replace("\r", " ").Replace("\n", " ");
    internal static async Task WriteAsync(StorageFile file, IEnumerable<JsonObject> tracks)
    {
        await MusicLibrary.CheckPlaylistAsync(file);
        await MusicLibrary.ValidateTracksAsync(tracks);
        var root = await MusicLibrary.RequireRootAsync();
        var text = Encode(tracks, root.Path);
        using var transaction = await file.OpenTransactedWriteAsync();
        // Truncating first means shorter new content leaves no old bytes behind.
        transaction.Stream.Size = 0;
        using (var writer = new Windows.Storage.Streams.DataWriter(transaction.Stream))
        {
            writer.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
            writer.WriteString(text);
            await writer.StoreAsync();
            // Detaching keeps the writer's disposal from closing the transaction stream before
            // CommitAsync.
            writer.DetachStream();
        }
        await transaction.CommitAsync();
    }
}
