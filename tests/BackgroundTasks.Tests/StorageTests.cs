/*
 * Tests storage. QueueStateDatabase keeps only its last saved payload across reopening.
 * PlaylistDocument reads and writes M3U text with extended tags and refuses to write outside the
 * playlists folder. LibraryPaths converts between root-relative and full paths and refuses any
 * path that leaves the root.
 */
using raldaZa.Audio;
using raldaZa.Storage;
using Windows.Data.Json;
using Windows.Storage;
using Xunit;

namespace BackgroundTasks.Tests;

public class StorageTests
{
    [Fact]
    public void QueueStateDatabase_KeepsThePayloadAcrossReopening_AndClearReadsNull()
    {
        // A new temporary folder keeps each run's database file apart.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "q.sqlite");
        // The second Save replaces the first, so only index 2 is read back after reopening.
        using (var database = new QueueStateDatabase(path)) { database.Save("{\"index\":1}"); database.Save("{\"index\":2}"); }
        using (var database = new QueueStateDatabase(path))
        {
            Assert.Equal("{\"index\":2}", database.Read());
            database.Clear();
            Assert.Null(database.Read());
        }
    }

    [Fact]
    public void Parse_ReadsTags_RelativeAndFileLines_AndSkipsNonMp3WithItsTags()
    {
        // The text mixes CRLF and LF endings after a BOM, and the "Skipped" and "Gone" tags belong
        // to notes.txt, so they must be dropped with it.
        string text = "\uFEFF#EXTM3U\r\n#EXTINF:-1,One, two\r\n#EXTART:Art\r\n#EXTALB:Alb\r\n../songs/a.mp3\r\n"
            + "#EXTINF:-1,Skipped\n#EXTART:Gone\nnotes.txt\nfile:///music/b.MP3\n";
        var tracks = PlaylistDocument.Parse(text, "/music/playlists/p.m3u");
        Assert.Equal(2, tracks.Count);
        var a = tracks[0].GetObject(); var b = tracks[1].GetObject();
        // The relative entry resolves against the playlist's folder, and the title is the text
        // after the first comma, so it keeps "One, two".
        Assert.Equal(("/music/songs/a.mp3", "One, two", "Art", "Alb"), (a.GetNamedString("path"), a.GetNamedString("title"), a.GetNamedString("artist"), a.GetNamedString("album")));
        // The extension check ignores case, and an untagged entry takes its file name without
        // extension as title, with empty artist and album.
        Assert.Equal(("/music/b.MP3", "b", "", ""), (b.GetNamedString("path"), b.GetNamedString("title"), b.GetNamedString("artist"), b.GetNamedString("album")));
    }

    [Fact]
    public async Task WriteAsync_RoundTripsThroughParse_AndRefusesAPlaylistOutsidePlaylists()
    {
        using var h = new Harness(1, 1);
        var tracks = new[]
        {
            new JsonObject { ["path"] = JsonValue.CreateStringValue(h.Track(0)), ["title"] = JsonValue.CreateStringValue("Zero"), ["artist"] = JsonValue.CreateStringValue("Ann\nB"), ["album"] = JsonValue.CreateStringValue("") },
            new JsonObject { ["path"] = JsonValue.CreateStringValue(h.Track(1)), ["title"] = JsonValue.CreateStringValue("One"), ["album"] = JsonValue.CreateStringValue("Alb") }
        };
        StorageFile file = await (await MusicLibrary.PlaylistsAsync()).CreateFileAsync("p.m3u", CreationCollisionOption.ReplaceExisting);
        await PlaylistDocument.WriteAsync(file, tracks);
        var read = PlaylistDocument.Parse(File.ReadAllText(file.Path), file.Path).Select(t => t.GetObject()).ToList();
        Assert.Equal(new[] { h.Track(0), h.Track(1) }, read.Select(t => t.GetNamedString("path")));
        // The newline in "Ann\nB" comes back as a space, and the missing artist reads as empty.
        Assert.Equal(new[] { "Zero|Ann B|", "One||Alb" }, read.Select(t => t.GetNamedString("title") + "|" + t.GetNamedString("artist") + "|" + t.GetNamedString("album")));
        // Track paths are written relative to the playlist's own folder.
        Assert.Contains("./../t0.mp3", File.ReadAllText(file.Path));

        StorageFile outside = await (await StorageFolder.GetFolderFromPathAsync(h.Library)).CreateFileAsync("x.m3u", CreationCollisionOption.ReplaceExisting);
        // The refusal leaves the file empty, so nothing is written before the check fails.
        await Assert.ThrowsAsync<IOException>(() => PlaylistDocument.WriteAsync(outside, tracks));
        Assert.Equal("", File.ReadAllText(outside.Path));
    }

    [Fact]
    public void LibraryPaths_RefuseASiblingFolderAndADotDotEscape()
    {
        // A trailing slash on the root does not change the result.
        Assert.Equal("sub/a.mp3", LibraryPaths.Relative("/m/lib/", "/m/lib/sub/a.mp3"));
        Assert.Equal("/m/lib/sub/a.mp3", LibraryPaths.Resolve("/m/lib", "sub/a.mp3"));
        // "lib2" only starts with the root's name and is not inside the root.
        Assert.Throws<IOException>(() => LibraryPaths.Relative("/m/lib", "/m/lib2/a.mp3"));
        Assert.Throws<IOException>(() => LibraryPaths.Resolve("/m/lib", "sub/../../x.mp3"));
        // An absolute path is refused even when it lies under the root.
        Assert.Throws<IOException>(() => LibraryPaths.Resolve("/m/lib", "/m/lib/a.mp3"));
    }
}
