/*
 * Tests LocalStore in a temporary folder unique to each test, deleted afterwards. The tests cover
 * a plain round trip, recovery from the .bak copy when the main file is broken, and the case where
 * both files are broken. Errors reach the errors list through the callback given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Notchbox.Core;
using Notchbox.Windows;
using Xunit;

namespace Notchbox.Tests;

public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "notchbox-" + Guid.NewGuid().ToString("N"));
    readonly List<Exception> errors = [];

    LocalStore Store() => new(folder, errors.Add);

    static void Save(LocalStore store, int width)
    {
        store.Save("settings.json", LocalStore.Snapshot(new AppSettings { NotchWidth = width }));
        // The tests flush before reading files, so the write is on disk when they check.
        store.Flush();
    }

    string DataFile(string name) => Path.Combine(folder, name);

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new AppSettings { NotchWidth = 250, Theme = "light", HistoryPaused = true };
        var store = Store();
        store.Save("settings.json", LocalStore.Snapshot(settings));
        // Changing the object after Save does not alter what is written; the loaded width is still
        // 250.
        settings.NotchWidth = 300;
        store.Flush();
        var loaded = Store().Load("settings.json", () => new AppSettings());
        Assert.Equal((250, "light", true), (loaded.NotchWidth, loaded.Theme, loaded.HistoryPaused));
        Assert.Empty(errors);
    }

    [Fact]
    public void ABrokenFileLoadsFromItsBackupAndIsKeptAside()
    {
        var store = Store();
        Save(store, 200);
        // Two saves leave 200 in the backup and 300 in the main file.
        Save(store, 300);
        File.WriteAllText(DataFile("settings.json"), "{broken");
        var recovered = Store();
        Assert.Equal(200, recovered.Load("settings.json", () => new AppSettings()).NotchWidth);
        // Loading from the backup counts as recovery, not as a warning.
        Assert.Empty(recovered.Warnings);
        Save(recovered, 400);
        // The backup that saved the data stays; the broken file is kept under another name.
        Assert.Equal(400, Store().Load("settings.json", () => new AppSettings()).NotchWidth);
        // The save after recovery leaves the backup that still holds 200.
        Assert.Contains("\"NotchWidth\":200", File.ReadAllText(DataFile("settings.json.bak")));
        // The broken main file is renamed aside under an unreadable- suffix, not deleted.
        Assert.Single(Directory.GetFiles(folder, "settings.json.unreadable-*"));
    }

    [Fact]
    public void WithBothFilesBrokenTheFallbackServesAndTheFilesStay()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(DataFile("timer.json"), "{broken");
        // An empty backup is as unreadable as the broken main file.
        File.WriteAllText(DataFile("timer.json.bak"), "");
        var store = Store();
        var timer = store.Load("timer.json", () => new FocusTimer());
        Assert.Equal(TimerStatus.Idle, timer.Status);
        Assert.Contains("timer.json", Assert.Single(store.Warnings));
        // One error is reported per unreadable file, and the caller gets a single warning naming
        // timer.json.
        Assert.Equal(2, errors.Count);
        store.Save("timer.json", LocalStore.Snapshot(timer));
        store.Flush();
        // With both files broken, saving leaves the main file untouched, and no new files appear.
        Assert.Equal("{broken", File.ReadAllText(DataFile("timer.json")));
        Assert.Equal(["timer.json", "timer.json.bak"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }
}
