/*
 * Drives the media tab and the playing bars in the notch from a MediaService. StartMedia creates
 * the service, subscribes to its events and starts a one-second timer whose ticks ask it to
 * refresh. On each Changed the bars are updated and, if tab 0 is on screen, the tab is either
 * rebuilt or only has its position moved, depending on whether MediaState still equals the
 * mediaShown recorded when MediaView last ran. MediaFrame advances the service and the bars each
 * frame. Buttons and the seek track start service calls through Run, so their exceptions end up in
 * the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Notchbox.Core;

namespace Notchbox.Windows;

/// <summary>
/// The media tab: what plays, its controls, the music apps when nothing plays, and the bars in
/// the notch.
/// </summary>
internal sealed partial class NotchWindow
{
    /// <summary>
    /// A dispatcher timer, so its ticks run on the window's thread.
    /// </summary>
    private readonly DispatcherTimer mediaRefresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private MediaService media = null!;
    private PlaybackActivity bars = null!;
    /// <summary>
    /// Null until the lookup finishes; an empty list means none were found.
    /// </summary>
    private List<MusicApplication>? musicApps;
    /// <summary>
    /// Set before the lookup starts, so a redraw while musicApps is still null does not start a
    /// second one.
    /// </summary>
    private bool musicAppsAsked;
    /// <summary>
    /// The tab is drawn again on each play, pause or command, so the artwork is decoded once a track.
    /// </summary>
    private (string Identity, BitmapSource? Image) artwork = ("", null);
    // What the media view on screen was built for, and the parts that follow the position in place.
    private (string? Track, bool Playing, bool Toggle, bool Previous, bool Next, bool Seek, TimeSpan Duration, bool Sending, bool Loading) mediaShown;
    /// <summary>
    /// Set by Progress and cleared by MediaView; while null, ShowPosition does nothing, as when
    /// nothing plays.
    /// </summary>
    private (TextBlock Elapsed, ColumnDefinition Played, ColumnDefinition Unplayed)? mediaPosition;

    private void StartMedia()
    {
        media = new MediaService();
        owned.Add(media);
        media.Changed += () =>
        {
            // The bars follow every change, whichever tab is shown.
            ShowBars();
            if (!TabShown(0)) return;
            // While a track plays on, only its position moves: the buttons under the mouse stay.
            if (MediaState() == mediaShown) ShowPosition(); else ShowContent();
        };
        media.Notice += Notice;
        mediaRefresh.Tick += (_, _) => Run(media.RefreshAsync());
        // The first read comes a second after start, once the notch exists.
        mediaRefresh.Start();
    }

    /// <summary>
    /// Awaits a call that nobody waits for, so that its errors reach the log.
    /// </summary>
    private static async void Run(Task task)
    {
        // An async void method raises its exceptions on the dispatcher, so catching here is what
        // keeps a failed call from taking the program down.
        try { await task; }
        catch (Exception exception) { Log.Write(exception); }
    }

    private void MediaFrame(double now)
    {
        // The service moves first, then the bars read the frame time.
        media.Advance();
        bars.Advance(now);
    }

    private UIElement PlayingBars()
    {
        // The bars are created here, so this must run before ShowBars or MediaFrame touch them.
        bars = new PlaybackActivity { Width = 22, Height = 12, Color = Ui.Accent, Margin = new Thickness(6, 0, 6, 0) };
        ShowBars();
        return bars;
    }

    private void ShowBars()
    {
        // The bars play only when a snapshot reports playing, and are hidden while there is no
        // snapshot.
        bars.Playing = media.Current?.IsPlaying == true;
        bars.Visibility = media.Current is null ? Visibility.Collapsed : Visibility.Visible;
        // Asks the bars to draw again after the flags change.
        bars.InvalidateVisual();
    }

    /// <summary>
    /// Everything that the media view shows besides the position.
    /// </summary>
    private (string?, bool, bool, bool, bool, bool, TimeSpan, bool, bool) MediaState()
    {
        // Tuples compare field by field, so any change here, such as pause, a new track or a
        // command in flight, rebuilds the view; with no snapshot it is null, false for each flag,
        // zero duration and the two service flags.
        var current = media.Current;
        return (current?.Identity, current?.IsPlaying == true, current?.CanToggle == true, current?.CanPrevious == true,
            current?.CanNext == true, current?.CanSeek == true, current?.Duration ?? TimeSpan.Zero, media.IsSending, media.IsLoading);
    }

    private UIElement MediaView()
    {
        // Recorded before building, so later Changed events can tell whether this view still fits.
        mediaShown = MediaState();
        // Cleared here; only Progress sets it again, which happens only when a snapshot exists.
        mediaPosition = null;
        var view = new StackPanel();
        var current = media.Current;
        if (current is null)
        {
            // Loading until the first read answers, then the empty message; the controls and the
            // music apps follow either way.
            view.Children.Add(Ui.Text(media.IsLoading ? "Загрузка…" : "Сейчас ничего не играет.", 12, Ui.Muted));
            view.Children.Add(MediaControls(null));
            view.Children.Add(MusicApps());
            return view;
        }
        // Decoded once per track identity.
        var art = ArtworkOf(current);
        var cover = new Border { Width = 72, Height = 72, CornerRadius = new CornerRadius(10), Background = Ui.Card, Margin = new Thickness(0, 0, 14, 0) };
        if (art is not null) cover.Background = new ImageBrush(art) { Stretch = Stretch.UniformToFill };
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The source name stands in when the title is empty.
        texts.Children.Add(Ui.SemiBold(current.Title.Length > 0 ? current.Title : current.Source, 15, Ui.Foreground));
        // Artist and album joined by a dash, with empty parts left out.
        var artist = string.Join(" — ", new[] { current.Artist, current.Album }.Where(part => part.Length > 0));
        if (artist.Length > 0) texts.Children.Add(Ui.Text(artist, 12, Ui.Muted));
        texts.Children.Add(Ui.Label(current.Source));
        var top = new DockPanel();
        DockPanel.SetDock(cover, Dock.Left);
        top.Children.Add(cover);
        top.Children.Add(texts);
        view.Children.Add(top);
        view.Children.Add(Progress(current));
        view.Children.Add(MediaControls(current));
        return view;
    }

    private BitmapSource? ArtworkOf(MediaSnapshot current)
    {
        // A cached null counts too, so artwork that failed to decode is not tried again for the
        // same track.
        if (artwork.Identity == current.Identity) return artwork.Image;
        BitmapSource? image = null;
        if (current.Artwork is { Length: > 0 } bytes)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream in EndInit, so the MemoryStream is not needed
                // afterwards; Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decoded at 144 pixels wide, twice the 72-pixel cover.
                bitmap.DecodePixelWidth = 144;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch (Exception exception) when (exception is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
            {
                // The failure is logged and the track is cached with no image.
                Log.Write(exception);
            }
        }
        artwork = (current.Identity, image);
        return image;
    }

    /// <summary>
    /// Position and duration around a track that seeks on click when the source can.
    /// </summary>
    private UIElement Progress(MediaSnapshot current)
    {
        var duration = current.Duration.TotalSeconds;
        // The transparent background makes the whole 16-pixel row take clicks, not only the
        // 4-pixel bars.
        var track = new Grid { Height = 16, Background = Brushes.Transparent, Margin = new Thickness(10, 0, 10, 0) };
        // Two star columns that ShowPosition sizes to the played fraction and the rest.
        track.ColumnDefinitions.Add(new ColumnDefinition());
        track.ColumnDefinitions.Add(new ColumnDefinition());
        var rail = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Ui.Tint(Ui.Foreground, 0.13) };
        Grid.SetColumnSpan(rail, 2);
        track.Children.Add(rail);
        // This bar sits in column 0, so its width is the played part.
        track.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Ui.Accent });
        // Seeking is offered only when the source can seek and the duration is known.
        if (current.CanSeek && duration > 0)
        {
            track.Cursor = Cursors.Hand;
            // The click's share of the width times the duration: a click at 150 of 300 pixels on a
            // 240-second track seeks to 120 seconds. The identity of the track this view was built
            // for goes with it.
            track.MouseLeftButtonUp += (_, e) => Run(media.SeekAsync(
                TimeSpan.FromSeconds(e.GetPosition(track).X / track.ActualWidth * duration), current.Identity));
        }
        var start = Ui.Text("", 11, Ui.Muted);
        // Stored before ShowPosition so the first call fills the elapsed text.
        mediaPosition = (start, track.ColumnDefinitions[0], track.ColumnDefinitions[1]);
        ShowPosition();
        // The end label stays empty when the duration is unknown.
        var end = Ui.Text(duration > 0 ? FocusTimer.Format(duration) : "", 11, Ui.Muted);
        var row = new DockPanel { Margin = new Thickness(0, 14, 0, 10) };
        DockPanel.SetDock(start, Dock.Left);
        DockPanel.SetDock(end, Dock.Right);
        row.Children.Add(start);
        row.Children.Add(end);
        // Added last so it fills the space between the two labels.
        row.Children.Add(track);
        return row;
    }

    /// <summary>
    /// Moves the elapsed time and the played part of the track without building them again.
    /// </summary>
    private void ShowPosition()
    {
        if (mediaPosition is not { } shown || media.Current is not { } current) return;
        // The position is moved on by the clock since the last read.
        var position = media.PositionAt(DateTime.UtcNow);
        var duration = current.Duration.TotalSeconds;
        // Capped at 1, and 0 without a duration; 90 seconds of 240 gives columns of 0.375 and
        // 0.625 stars.
        var fraction = duration > 0 ? Math.Min(1, position / duration) : 0;
        shown.Elapsed.Text = FocusTimer.Format(position);
        shown.Played.Width = new GridLength(fraction, GridUnitType.Star);
        shown.Unplayed.Width = new GridLength(1 - fraction, GridUnitType.Star);
    }

    /// <summary>
    /// Without a snapshot the buttons stay enabled: MediaService then sends media keys.
    /// </summary>
    private UIElement MediaControls(MediaSnapshot? current)
    {
        // All three buttons are disabled while a command is in flight or the first read is
        // pending.
        var ready = !media.IsSending && !media.IsLoading;
        var previous = Ui.IconButton("previous", "Предыдущий трек", () => Run(media.SendAsync(MediaCommand.Previous)), 36, true);
        // With no snapshot the ?? true keeps the button enabled.
        previous.IsEnabled = ready && (current?.CanPrevious ?? true);
        var playing = current?.IsPlaying == true;
        // Icon and tooltip show the current state; the same Play command is sent either way.
        var play = Ui.IconButton(playing ? "pause" : "play", playing ? "Пауза" : "Играть", () => Run(media.SendAsync(MediaCommand.Play)), 44, true);
        play.IsEnabled = ready && (current?.CanToggle ?? true);
        play.Margin = new Thickness(12, 0, 12, 0);
        var next = Ui.IconButton("next", "Следующий трек", () => Run(media.SendAsync(MediaCommand.Next)), 36, true);
        next.IsEnabled = ready && (current?.CanNext ?? true);
        var row = Ui.Row(previous, play, next);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 12, 0, 12);
        return row;
    }

    /// <summary>
    /// The installed music apps, looked up once.
    /// </summary>
    private UIElement MusicApps()
    {
        var apps = new WrapPanel();
        if (!musicAppsAsked)
        {
            musicAppsAsked = true;
            Run(FindMusicApps());
        }
        if (musicApps is null) return apps;
        if (musicApps.Count == 0) return Ui.Text("Музыкальные приложения не найдены.", 11, Ui.Muted);
        foreach (var app in musicApps)
        {
            var button = Ui.Button(app.OpenTitle, app.Open);
            button.Margin = new Thickness(0, 0, 6, 6);
            apps.Children.Add(button);
        }
        return apps;
    }

    private async Task FindMusicApps()
    {
        // The continuation runs on the window thread, then tab 0 is asked for again so the found
        // apps can appear.
        musicApps = await MusicApplications.FindInstalledAsync();
        ShowTabIf(0);
    }
}
