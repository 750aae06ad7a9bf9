/*
 * Tests the index rules of QueueEdits, the round-based order of ShuffleOrder and the byte-by-byte
 * line reading of RemoteLineReader, each against small inputs whose results are traced by hand.
 */
using System.Text;
using raldaZa.Audio;
using Xunit;

namespace BackgroundTasks.Tests;

public class QueueRulesTests
{
    [Fact]
    public void Move_KeepsTheCurrentItemSelected()
    {
        var items = new List<string> { "a", "b", "c", "d" };
        // Moving "a" from 0 to 3 gives "bcda", and the current item "c" shifts from 2 to 1.
        Assert.Equal(1, QueueEdits.Move(items, 2, 0, 3));
        Assert.Equal("bcda", string.Concat(items));
        Assert.Equal(0, QueueEdits.Move(items, 1, 1, 0));
        // In "cbda" the current "b" at 1 is pushed to 2 when "a" moves in front of it.
        Assert.Equal(2, QueueEdits.Move(items, 1, 3, 0));
        Assert.Equal(2, QueueEdits.Move(items, 2, 0, 1));
        // A target equal to the count, 4, is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => QueueEdits.Move(items, 0, 0, 4));
    }

    [Fact]
    public void Remove_SelectsTheNextOrTheNewLastItem()
    {
        var items = new List<string> { "a", "b", "c", "d" };
        // Removing index 0 shifts the current "c" from 2 to 1.
        Assert.Equal(1, QueueEdits.Remove(items, 2, 0));
        Assert.Equal(1, QueueEdits.Remove(items, 1, 1));
        Assert.Equal("bd", string.Concat(items));
        // Removing the current last item selects the new last one, and emptying the list gives -1.
        Assert.Equal(0, QueueEdits.Remove(items, 1, 1));
        Assert.Equal(-1, QueueEdits.Remove(items, 0, 0));
    }

    [Fact]
    public void ShuffleOrder_PlaysEachOtherTrackOnceARound_AndPreviousWalksBack()
    {
        var order = new ShuffleOrder();
        string[] ids = { "a", "b", "c", "d", "e" };
        order.Reset(ids, "a");
        var played = new List<string> { "a" };
        for (int i = 0; i < 4; i++) played.Add(order.Next(played[^1], false));
        Assert.Equal(ids, played.OrderBy(id => id));
        // With all five ids used, the round ends in null unless wrapping is asked for.
        Assert.Null(order.Next(played[^1], false));
        string wrapped = order.Next(played[^1], true);
        Assert.NotEqual(played[^1], wrapped);
        // Previous walks back across the wrap into the earlier round.
        Assert.Equal(played[^1], order.Previous(wrapped));
        Assert.Equal(played[^2], order.Previous(played[^1]));
        order.Reset(ids, "a");
        Assert.Equal("a", order.Previous("a"));
        order.Reset(new[] { "a" }, "a");
        Assert.Equal("a", order.Next("a", true));
    }

    [Fact]
    public void RemoteLineReader_SplitsCrLfLines_AndThrowsOnOversizedLinesAndInvalidUtf8()
    {
        var reader = new RemoteLineReader(4);
        // The "\r" is dropped, and only the "\n" byte returns the line.
        Assert.Equal(new string[] { null, null, null, "ab" }, "ab\r\n"u8.ToArray().Select(reader.Push));
        Assert.Equal("é", Encoding.UTF8.GetBytes("é\n").Select(reader.Push).ToArray()[^1]);
        foreach (byte b in "abcd"u8.ToArray()) reader.Push(b);
        Assert.Throws<InvalidOperationException>(() => reader.Push((byte)'e'));
        // With a limit of 4, a fifth byte throws, and so does the byte after it.
        Assert.Throws<InvalidOperationException>(() => reader.Push((byte)'f'));
        var invalid = new RemoteLineReader();
        invalid.Push(0xC3); invalid.Push(0x28);
        // The error appears only at the newline byte, 10, when the line is decoded.
        Assert.Throws<DecoderFallbackException>(() => invalid.Push(10));
    }
}
