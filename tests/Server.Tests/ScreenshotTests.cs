using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Server.Tests;

public class ScreenshotTests
{
    [Fact]
    public async Task Reader_ReadsCaptureFilesInRangeInTimeOrder_ThumbnailUrlOnlyWhereThumbnailExists()
    {
        using var host = TestHost.Create();
        // Files are read from Screenshots/<user id>/<computer> under the data folder.
        var dir = Path.Combine(host.AppSettings.GetSnapshot().DataDir(), "Screenshots", "7", "pc");
        Directory.CreateDirectory(dir);
        // Written out of order. 11:00 falls after the 10:30 end and notes.jpg has no time name, so
        // both are left out. Only 10:00 has a thumbnail.
        foreach (var name in new[] { "20260101_100500.jpg", "20260101_100000.jpg", "20260101_100000.thumbnail.jpg", "20260101_110000.jpg", "notes.jpg" })
            File.WriteAllText(Path.Combine(dir, name), "");

        var state = await host.Get<ScreenshotListUpdateStateReaderService>().GetCurrentScreenshotStateAsync(new ScreenshotDocument("7", "pc"),
            new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 1, 1, 10, 30, 0, TimeSpan.Zero),
            a => "full/" + a.Key.Time.ToString("HHmm"), a => "thumb/" + a.Key.Time.ToString("HHmm"), CancellationToken.None);

        Assert.Equal(
            [new ScreenshotListUpdateStateEntry(new ScreenshotKey("pc", new DateTime(2026, 1, 1, 10, 0, 0)), "full/1000", "thumb/1000"),
                new ScreenshotListUpdateStateEntry(new ScreenshotKey("pc", new DateTime(2026, 1, 1, 10, 5, 0)), "full/1005", null)],
            state.Values);
    }

    [Fact]
    public void GetUpdates_DiffsAgainstPreviousState_KeepsStates_EvictsTheStateTwoPollsBack()
    {
        using var host = TestHost.Create();
        var service = host.Get<ScreenshotListUpdateStateService>();
        // The widest range, so no entry falls outside it.
        var first = ScreenshotListUpdateState.Create(Data(("a", "a.thumb")), DateTimeOffset.MinValue, DateTimeOffset.MaxValue);
        var second = first.CreateFromExisting(Data(("a", "a.thumb"), ("b", null)));
        var third = second.CreateFromExisting(Data(("b", "b.thumb")));

        // With no previous state, the single entry of the first state comes back as the one diff.
        var (firstTimestamp, firstDiffs) = service.GetUpdates(null, first);
        // Adding b with no thumbnail is one diff.
        var (secondTimestamp, secondDiffs) = service.GetUpdates(first, second);
        var firstKeptAfterSecond = service.TryGetState(first.Timestamp, out _);
        // This third poll evicts the first state but keeps the second. Two diffs: a removed and
        // b's thumbnail changed.
        var (thirdTimestamp, thirdDiffs) = service.GetUpdates(second, third);
        var firstKeptAfterThird = service.TryGetState(first.Timestamp, out _);
        var secondKeptAfterThird = service.TryGetState(second.Timestamp, out var kept);
        // When nothing changed, the timestamp answered is the previous state's.
        var (unchangedTimestamp, unchangedDiffs) = service.GetUpdates(third, third.CreateFromExisting(Data(("b", "b.thumb"))));

        Assert.Equal(first.Timestamp, firstTimestamp);
        Assert.Single(firstDiffs);
        Assert.Equal(second.Timestamp, secondTimestamp);
        Assert.Equal([new ScreenshotListUpdateDiff(Key("b"), "b", null)], secondDiffs);
        Assert.True(firstKeptAfterSecond);
        Assert.Equal(third.Timestamp, thirdTimestamp);
        Assert.Equal(2, thirdDiffs.Length);
        Assert.False(firstKeptAfterThird);
        Assert.True(secondKeptAfterThird);
        Assert.Same(second, kept);
        Assert.Equal(third.Timestamp, unchangedTimestamp);
        Assert.Empty(unchangedDiffs);
    }

    /// <summary>
    /// The minutes are the character code of the first letter: 'a' is 97, giving 01:37 on 1 Jan
    /// 2026.
    /// </summary>
    private static ScreenshotKey Key(string name) => new("pc", new DateTime(2026, 1, 1).AddMinutes(name[0]));

    private static Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> Data(params (string Name, string Thumbnail)[] entries) =>
        entries.ToDictionary(a => Key(a.Name), a => new ScreenshotListUpdateStateEntry(Key(a.Name), a.Name, a.Thumbnail));
}
