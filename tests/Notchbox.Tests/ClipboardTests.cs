/*
 * Tests the clipboard core. ClipboardHistory ordering, pinning, trimming and cleanup on load are
 * checked first. Then come ClipEntry construction from files, text and images, with link
 * detection, filters and search. The last two tests cover HexColor extraction and CopyFeedback
 * timing. The Text helper backdates entries so tests can control which one counts as older.
 */
using System;
using System.Linq;
using Notchbox.Core;
using Xunit;

namespace Notchbox.Tests;

public class ClipboardTests
{
    /// <summary>
    /// minutesAgo moves CreatedUtc back; for example, Text("x", 10) is ten minutes older than
    /// Text("x").
    /// </summary>
    static ClipEntry Text(string value, int minutesAgo = 0)
    {
        var entry = ClipEntry.FromText(value);
        entry.CreatedUtc = DateTime.UtcNow.AddMinutes(-minutesAgo);
        return entry;
    }

    [Fact]
    public void ReAddingMovesToTheFrontAndKeepsThePin()
    {
        var history = new ClipboardHistory();
        history.Add(Text("a"));
        history.Add(Text("b"));
        // Entries[1] is "a", because the newest entry comes first.
        Assert.True(history.TogglePin(history.Entries[1]));
        // Adding the same text again returns true and moves the entry to the front; it stays
        // pinned.
        Assert.True(history.Add(Text("a")));
        Assert.Equal(["a", "b"], history.Entries.Select(e => e.Text));
        Assert.True(history.Entries[0].Pinned);
        // Text made only of whitespace is refused, and Add returns false.
        Assert.False(history.Add(Text("   ")));
    }

    [Fact]
    public void PinningStopsAtTwentyButUnpinningIsAllowed()
    {
        // There are 21 entries, so pinning the 21st exceeds the limit of twenty.
        var history = new ClipboardHistory(Enumerable.Range(0, 21).Select(i => Text("entry " + i)));
        foreach (var entry in history.Entries.Take(20)) Assert.True(history.TogglePin(entry));
        Assert.False(history.TogglePin(history.Entries[20]));
        // Unpinning still works while the limit is reached.
        Assert.True(history.TogglePin(history.Entries[0]));
        Assert.False(history.Entries[0].Pinned);
        // An entry that is not in the history cannot be pinned.
        Assert.False(history.TogglePin(Text("not in the history")));
    }

    [Fact]
    public void TrimmingDropsTheOldestUnpinnedFirst()
    {
        // Entry i is i minutes old, so the last entry is the oldest. The assertions below imply
        // MaximumCount is 1000.
        var saved = Enumerable.Range(0, ClipboardHistory.MaximumCount).Select(i => Text("entry " + i, i)).ToList();
        saved[^1].Pinned = true;
        var history = new ClipboardHistory(saved);
        // One entry over the limit pushes out entry 998, the oldest unpinned one. The pinned entry
        // 999 stays last despite being older.
        Assert.True(history.Add(Text("new")));
        Assert.Equal(ClipboardHistory.MaximumCount, history.Entries.Count);
        Assert.Equal("entry 999", history.Entries[^1].Text);
        Assert.DoesNotContain(history.Entries, e => e.Text == "entry 998");
        // Clearing leaves only the pinned entry.
        history.ClearUnpinned();
        Assert.Equal("entry 999", Assert.Single(history.Entries).Text);
    }

    [Fact]
    public void LoadDropsInvalidAndDuplicatedEntries()
    {
        var pinnedOld = Text("same", 10);
        pinnedOld.Pinned = true;
        var broken = Text("broken");
        broken.Id = "not a hash";
        // The two "same" entries collapse into one, and it keeps the pin. The entry with a bad Id
        // is dropped, as is the null. What remains is ordered newest first.
        var history = new ClipboardHistory([Text("same", 1), pinnedOld, broken, null!, Text("newest")]);
        Assert.Equal(["newest", "same"], history.Entries.Select(e => e.Text));
        Assert.True(history.Entries[1].Pinned);
    }

    [Fact]
    public void FromFilesKeepsDistinctLocalPaths()
    {
        // Dropped: a case-insensitive duplicate, a relative path, and a path containing '|'. The
        // title is the file name of the first kept path.
        var entry = ClipEntry.FromFiles(["/tmp/Report.txt", "/tmp/report.TXT", "relative/file.txt", "/tmp/a|b"]);
        Assert.Equal(["/tmp/Report.txt"], entry.Files);
        Assert.Equal(ClipKind.Files, entry.Kind);
        Assert.Equal("Report.txt", entry.Title);
        // When no usable path remains, construction throws.
        Assert.Throws<ArgumentException>(() => ClipEntry.FromFiles(["relative.txt", ""]));
        // The kind is Image only if every extension is an image one, compared case-insensitively;
        // one PDF makes it Files.
        Assert.Equal(ClipKind.Image, ClipEntry.FromFiles(["/tmp/a.PNG", "/tmp/b.jpg"]).Kind);
        Assert.Equal(ClipKind.Files, ClipEntry.FromFiles(["/tmp/a.png", "/tmp/b.pdf"]).Kind);
    }

    [Fact]
    public void LinksAndFiltersSortEntries()
    {
        // After trimming, the whole text must be an http or https address. A URL inside a
        // sentence, or an ftp address, does not count.
        var link = Text(" https://example.com/a ");
        Assert.True(link.IsLink);
        Assert.False(Text("see https://example.com").IsLink);
        Assert.False(Text("ftp://example.com").IsLink);
        Assert.True(link.MatchesFilter("links"));
        Assert.False(link.MatchesFilter("text"));
        Assert.True(Text("plain").MatchesFilter("text"));
        Assert.False(Text("plain").MatchesFilter("pinned"));
        // An unknown filter name matches nothing.
        Assert.False(Text("plain").MatchesFilter("unknown"));
        Assert.True(ClipEntry.FromImage([1, 2]).MatchesFilter("images"));
    }

    [Fact]
    public void SearchFindsImagesByFixedWords()
    {
        var image = ClipEntry.FromImage([1, 2, 3]);
        image.SourceApp = "Paint";
        // Search ignores case and covers both a fixed word for images and the source app name.
        Assert.True(image.Matches("КАРТИНКА"));
        Assert.True(image.Matches("paint"));
        Assert.False(Text("just text").Matches("картинка"));
        Assert.Equal("Изображение", image.Title);
    }

    [Fact]
    public void HexColorsExpandShortFormsAndSkipGluedCodes()
    {
        // Skipped: x#abcdef because it is glued to a letter, #12345 because it has five digits,
        // and #F0A because it repeats #f0a. Codes come out in upper case.
        var colors = HexColor.Find("#f0a, #11223380, x#abcdef, #F0A, #12345 and #abc");
        Assert.Equal(["#F0A", "#11223380", "#ABC"], colors.Select(c => c.Code));
        // #f0a expands to FF 00 AA, which is 255 0 170, with alpha 255 by default. #11223380 gives
        // 17 34 51 with alpha 0x80, which is 128.
        Assert.Equal(["255 0 170 255", "17 34 51 128"], colors.Take(2).Select(c => $"{c.Red} {c.Green} {c.Blue} {c.Alpha}"));
        // The second argument caps how many colours are returned.
        Assert.Single(HexColor.Find("#111 #222 #333", 1));
    }

    [Fact]
    public void CopyFeedbackDismissesOnceAfterTheDelay()
    {
        var feedback = new CopyFeedback();
        var now = DateTime.UtcNow;
        feedback.Copied("id", now);
        // It is not yet due at 0.1 seconds and is due at 0.3. It then reports false at 1 second
        // because it dismisses only once, yet EntryId is kept.
        Assert.False(feedback.ShouldDismiss(now.AddSeconds(0.1)));
        Assert.True(feedback.ShouldDismiss(now.AddSeconds(0.3)));
        Assert.False(feedback.ShouldDismiss(now.AddSeconds(1)));
        Assert.Equal("id", feedback.EntryId);
    }
}
