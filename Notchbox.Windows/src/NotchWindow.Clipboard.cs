/*
 * Runs the clipboard tab of the notch window. StartClipboard loads the saved history, sets up the
 * screenshot monitor and handles file drags onto the window. ListenClipboard registers the window
 * handle for clipboard changes, and CaptureClipboard turns the current clipboard contents into one
 * ClipEntry. Every change to the history goes through SaveHistory, which stores a copy of the
 * entries and calls ShowEntries to refill the list; ShowEntries does nothing unless tab 1 is on
 * screen. A left click on a card copies the entry back and marks it through copyFeedback until
 * ClipboardFrame sees the mark expire; a right click opens pin, delete and clear commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Notchbox.Core;

namespace Notchbox.Windows;

/// <summary>
/// The clipboard tab: capture of copies, the history list, the drop zone and screenshots.
/// </summary>
internal sealed partial class NotchWindow
{
    /// <summary>
    /// The name under which store loads and saves the history.
    /// </summary>
    private const string HistoryFile = "history.json";
    /// <summary>
    /// The keys are saved in settings.ClipboardFilter and handed to ClipEntry.MatchesFilter; the
    /// titles label the chips.
    /// </summary>
    private static readonly (string Key, string Title)[] ClipboardFilters =
        [("all", "Все"), ("text", "Текст"), ("images", "Изображения"), ("files", "Файлы"), ("links", "Ссылки"), ("pinned", "Закреплённые")];
    /// <summary>
    /// ShowEntries and EntryView test for "list" and "cards"; any other key gets the grid sizes.
    /// </summary>
    private static readonly (string Key, string Title)[] ClipboardLayouts = [("grid", "Сетка"), ("list", "Список"), ("cards", "Карточки")];

    /// <summary>
    /// Remembers which entry was copied back and when, so its card shows a confirmation until
    /// ShouldDismiss says otherwise.
    /// </summary>
    private readonly CopyFeedback copyFeedback = new();
    private readonly ThumbnailCache thumbnails = new();
    /// <summary>
    /// Assigned in StartClipboard, which must run before any capture, drop or redraw uses them.
    /// </summary>
    private ClipboardHistory history = null!;
    private ScreenshotMonitor screenshots = null!;
    private string search = "";
    /// <summary>
    /// The Border inside the currently built tab that ShowEntries refills; each ClipboardView
    /// replaces it with a new one.
    /// </summary>
    private Border clipEntries = null!;

    private void StartClipboard()
    {
        // The lambda builds an empty list, the starting history when the store has none to give.
        history = new ClipboardHistory(store.Load(HistoryFile, () => new List<ClipEntry>()));
        // New screenshots arrive through AddFiles, the same path that dropped files take.
        screenshots = new ScreenshotMonitor(AddFiles);
        screenshots.Configure(settings.CaptureScreenshots, settings.ScreenshotFolder);
        owned.Add(screenshots);
        // With AllowDrop false the window raises none of the drag events below, so the setting
        // turns the whole drop zone off.
        AllowDrop = settings.ShowDropZone;
        DragEnter += (_, e) =>
        {
            // DragEnter fires again each time the pointer crosses into another child, so the flag
            // makes the panel open once per drag; drags without files are ignored.
            if (draggingFiles || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The panel opens on this tab with its drop target.
            draggingFiles = true;
            settingsOpen = false;
            settings.SelectedTab = 1;
            SetOpen(true);
        };
        DragOver += (_, e) =>
        {
            // Copy for file drops, None otherwise, which shows the no-drop cursor; Handled keeps
            // the default handling from replacing this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        // Leaving one child for another raises DragLeave too, so only a pointer outside ends it.
        DragLeave += (_, _) =>
        {
            // GetCursorPos gives screen pixels, checked against whichever element is visible: the
            // panel while hover is open, the notch otherwise.
            Native.GetCursorPos(out var pointer);
            if (!ScreenRect(hover.IsOpen ? panel : notch).Contains(pointer.X, pointer.Y)) EndDrag();
        };
        Drop += (_, e) =>
        {
            // The drag ends before the paths are read, so the drop target goes away even when the
            // data holds no file list.
            EndDrag();
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
        };
    }

    private void EndDrag()
    {
        // Cleared before the tab is drawn again, because ClipboardView adds the drop target only
        // while this is true.
        draggingFiles = false;
        ShowTabIf(1);
    }

    private void ListenClipboard()
    {
        // Needs the window handle to exist. A failure is logged with the Win32 error and leaves
        // capture off.
        if (!Native.AddClipboardFormatListener(handle))
            Log.Write(new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось следить за буфером обмена."));
    }

    private void CaptureClipboard()
    {
        // While paused, changes are dropped, not queued for later.
        if (settings.HistoryPaused) return;
        // owner is the id of the process whose window owns the clipboard.
        Native.GetWindowThreadProcessId(Native.GetClipboardOwner(), out var owner);
        // The panel's own copy-back changes the clipboard too; it is no new entry.
        if (owner == Process.GetCurrentProcess().Id) return;
        ClipEntry entry;
        try
        {
            // Formats are tried in order files, image, text, so a copy that carries several
            // becomes one entry of the first kind found, for example a file copy that also carries
            // text becomes a file entry.
            if (Clipboard.ContainsFileDropList()) entry = ClipEntry.FromFiles(Clipboard.GetFileDropList().Cast<string>());
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image) entry = ClipEntry.FromImage(Png(image));
            else if (Clipboard.ContainsText()) entry = ClipEntry.FromText(Clipboard.GetText());
            else return;
        }
        catch (Exception exception) when (exception is ExternalException or ArgumentException or NotSupportedException)
        {
            // A busy clipboard, or data that is gone or cannot be read.
            Log.Write(exception);
            // Nothing is added for a failed read.
            return;
        }
        // The source name is filled after the entry is built; ProcessName gives "" for id 0 or a
        // process that has gone.
        entry.SourceApp = ProcessName(owner);
        // Only a true result from Add leads to saving and redrawing.
        if (history.Add(entry)) SaveHistory();
    }

    private static string ProcessName(uint id)
    {
        if (id == 0) return "";
        // GetProcessById throws ArgumentException when the process is no longer running, which
        // ends in "".
        try { using var process = Process.GetProcessById((int)id); return process.ProcessName; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return ""; }
    }

    /// <summary>
    /// Encodes the clipboard bitmap as PNG bytes so the entry holds plain bytes; CopyBack decodes
    /// them again.
    /// </summary>
    private static byte[] Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Dropped files and new screenshots join the history.
    /// </summary>
    private void AddFiles(string[] paths)
    {
        // The text of an ArgumentException from FromFiles is shown to the user as it stands.
        try { if (history.Add(ClipEntry.FromFiles(paths))) SaveHistory(); }
        catch (ArgumentException exception) { Notice(exception.Message); }
    }

    private void SaveHistory()
    {
        // The entries are copied into a list before the store gets them, then the tab is redrawn.
        store.Save(HistoryFile, LocalStore.Snapshot(history.Entries.ToList()));
        ShowEntries();
    }

    private void ClipboardFrame()
    {
        // Does nothing until the copy confirmation is due to go; then the mark is cleared and the
        // cards are rebuilt so the copied card shows its details again.
        if (!copyFeedback.ShouldDismiss(DateTime.UtcNow)) return;
        copyFeedback.Clear();
        ShowEntries();
    }

    private UIElement ClipboardView()
    {
        var view = new StackPanel();
        if (draggingFiles)
        {
            // Shown only while a file drag is over the window.
            var target = Ui.Surface(Ui.Text("Отпустите файлы, чтобы добавить их в историю", 12, Ui.Accent), new Thickness(16));
            target.BorderBrush = Ui.Accent;
            target.BorderThickness = new Thickness(1);
            target.Margin = new Thickness(0, 0, 0, 10);
            view.Children.Add(target);
        }
        // search is a field, so the box keeps its text when the tab is built again.
        var searchBox = Ui.Input(search);
        searchBox.ToolTip = "Поиск";
        searchBox.TextChanged += (_, _) => { search = searchBox.Text; ShowEntries(); };
        // The switch saves the setting at once; CaptureClipboard reads it on the next change.
        var paused = Ui.Row(Ui.Text("Пауза", 11, Ui.Muted), Ui.Switch(settings.HistoryPaused, value => { settings.HistoryPaused = value; SaveSettings(); }));
        paused.Margin = new Thickness(12, 0, 0, 0);
        var top = new DockPanel();
        // The switch is docked and added first, so the search box, as the last child, fills the
        // rest of the row.
        DockPanel.SetDock(paused, Dock.Right);
        top.Children.Add(paused);
        top.Children.Add(searchBox);
        view.Children.Add(top);
        // Each chip row rebuilds the whole tab through ShowContent after saving the choice.
        view.Children.Add(Chips(ClipboardFilters, settings.ClipboardFilter, key => settings.ClipboardFilter = key));
        var layouts = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var clear = Ui.Button("Очистить незакреплённые", ClearUnpinned);
        DockPanel.SetDock(clear, Dock.Right);
        layouts.Children.Add(clear);
        layouts.Children.Add(Chips(ClipboardLayouts, settings.ClipboardLayout, key => settings.ClipboardLayout = key));
        view.Children.Add(layouts);
        // A fresh container for each build; ShowEntries fills it at once and on every later
        // change.
        clipEntries = new Border();
        view.Children.Add(clipEntries);
        ShowEntries();
        return view;
    }

    /// <summary>
    /// A row of chips for one setting; a click saves it and redraws the tab.
    /// </summary>
    private WrapPanel Chips((string Key, string Title)[] choices, string current, Action<string> select)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        foreach (var choice in choices)
        {
            // Each chip captures its own choice; the order select, save, redraw makes the new chip
            // appear selected.
            var chip = Ui.Chip(choice.Title, () => { select(choice.Key); SaveSettings(); ShowContent(); }, choice.Key == current);
            chip.Margin = new Thickness(0, 0, 6, 4);
            row.Children.Add(chip);
        }
        return row;
    }

    /// <summary>
    /// Fills the entries of the clipboard tab when it is on screen, so the search box keeps its
    /// focus.
    /// </summary>
    private void ShowEntries()
    {
        // When the tab is not on screen nothing is built; the next ClipboardView calls this again
        // with the current history.
        if (!TabShown(1)) return;
        // An entry is shown only when it passes both the chosen filter and the search text.
        var shown = history.Entries.Where(e => e.MatchesFilter(settings.ClipboardFilter) && e.Matches(search)).ToList();
        if (shown.Count == 0)
        {
            clipEntries.Child = Ui.Text("Здесь пока ничего нет.", 11, Ui.Muted);
            return;
        }
        // The list layout stacks cards vertically; grid and cards wrap them.
        Panel host = settings.ClipboardLayout == "list" ? new StackPanel() : new WrapPanel();
        foreach (var entry in shown) host.Children.Add(EntryView(entry));
        clipEntries.Child = host;
    }

    private FrameworkElement EntryView(ClipEntry entry)
    {
        var layout = settings.ClipboardLayout;
        var content = new StackPanel();
        if (entry.Kind != ClipKind.Text)
        {
            // Thumbnail height follows the layout: 32 in the list, 120 for cards, 64 in the grid.
            var image = new Image { Height = layout == "list" ? 32 : layout == "cards" ? 120 : 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            thumbnails.Apply(entry, image);
            content.Children.Add(image);
        }
        // Cards show more of the text; a long text is cut before layout, not only on screen.
        var limit = layout == "cards" ? 600 : layout == "list" ? 120 : 160;
        // For example a 200-character title in the grid becomes its first 160 characters followed
        // by "…".
        var title = Ui.Text(entry.Title.Length > limit ? entry.Title.Substring(0, limit) + "…" : entry.Title, 12);
        // The height caps how many lines show: 16 keeps list titles to about one line.
        title.MaxHeight = layout == "cards" ? 150 : layout == "list" ? 16 : 48;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(title);
        var swatches = Ui.Row();
        // One swatch for each hex color found in the text; the row stays empty when there is none.
        foreach (var color in HexColor.Find(entry.Text))
        {
            swatches.Children.Add(new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 6, 4, 0), ToolTip = color.Code,
                Background = new SolidColorBrush(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue)),
                BorderBrush = Ui.Tint(Ui.Foreground, 0.2), BorderThickness = new Thickness(1)
            });
        }
        content.Children.Add(swatches);
        // Empty parts are dropped so no separator doubles; an unpinned entry without a source app
        // shows only its local date and time.
        var details = string.Join(" · ", new[] { entry.Pinned ? "Закреплено" : "", entry.SourceApp, entry.CreatedUtc.ToLocalTime().ToString("dd.MM HH:mm") }.Where(part => part.Length > 0));
        // The confirmation replaces the details only on the card whose id copyFeedback holds.
        var meta = copyFeedback.EntryId == entry.Id ? Ui.Label("Скопировано", Ui.Green) : Ui.Label(details, entry.Pinned ? Ui.Accent : null);
        meta.Margin = new Thickness(0, 6, 0, 0);
        content.Children.Add(meta);
        var card = Ui.Surface(content, new Thickness(10));
        // NaN lets list cards take the full width; cards are 312 and grid tiles 204 wide.
        card.Width = layout == "list" ? double.NaN : layout == "cards" ? 312 : 204;
        card.Margin = new Thickness(0, 0, 6, 6);
        card.Cursor = Cursors.Hand;
        card.MouseLeftButtonUp += (_, _) => CopyBack(entry);
        // Marked handled so the right click goes no further than this card.
        card.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowEntryMenu(entry); };
        return card;
    }

    private void CopyBack(ClipEntry entry)
    {
        try
        {
            // Files win over an image and an image over text, the same order that capture uses.
            if (entry.Files.Length > 0)
            {
                var files = new StringCollection();
                files.AddRange(entry.Files);
                Clipboard.SetFileDropList(files);
            }
            else if (entry.Png is { } png) Clipboard.SetImage(BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            else Clipboard.SetText(entry.Text);
        }
        catch (Exception exception) when (exception is ExternalException or NotSupportedException or ArgumentException)
        {
            // On a failed copy the card is not marked as copied.
            Log.Write(exception);
            Notice("Не удалось скопировать: буфер обмена занят.");
            return;
        }
        // Recorded in UTC, the same clock that ClipboardFrame passes to ShouldDismiss.
        copyFeedback.Copied(entry.Id, DateTime.UtcNow);
        ShowEntries();
    }

    private void ShowEntryMenu(ClipEntry entry)
    {
        var menu = Ui.Menu();
        menu.Items.Add(Ui.MenuItem(entry.Pinned ? "Открепить" : "Закрепить", () =>
        {
            // A false result leaves the pin state as it was and reports the pin limit to the user.
            if (history.TogglePin(entry)) SaveHistory();
            else Notice($"Закрепить можно не больше {ClipboardHistory.MaximumPinned} записей.");
        }));
        // Removing an entry is saved and redrawn at once.
        menu.Items.Add(Ui.MenuItem("Удалить", () => { history.Remove(entry); SaveHistory(); }));
        menu.Items.Add(Ui.MenuItem("Очистить незакреплённые", ClearUnpinned));
        ShowMenu(menu);
    }

    private void ClearUnpinned()
    {
        // Pinned entries stay; the result is saved and redrawn.
        history.ClearUnpinned();
        SaveHistory();
    }
}
