using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Notchbox.Core;
using Forms = System.Windows.Forms;

namespace Notchbox.Windows;

/// <summary>
/// The notch at the top of the screen and the panel it opens into. This file holds the window:
/// placement, hover, hotkey, tray icon and the panel's frame; each tab lives in its own file.
/// </summary>
internal sealed partial class NotchWindow : Window
{
    private const string SettingsFile = "settings.json";
    private static readonly string[] TabNames = ["Медиа", "Буфер", "Таймер"];

    private readonly LocalStore store;
    private readonly HoverState hover = new();
    private readonly CompactVisibility visibility = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer frame = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly PreferencesEffects preferences;
    private readonly MouseWheelRouter wheel;
    private readonly Forms.NotifyIcon tray;
    /// <summary>
    /// Disposed on close, in the order they were started.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    private AppSettings settings;
    private IntPtr handle;
    private bool settingsOpen, draggingFiles;
    private ContextMenu? openMenu;
    private string notice = "";
    /// <summary>
    /// The monitor that holds the notch, in device pixels.
    /// </summary>
    private System.Drawing.Rectangle screen;
    // Built again by Build, so a theme change reaches every control.
    private Border notch = null!, panel = null!;
    private DockPanel header = null!;
    private TextBlock noticeText = null!;
    private ScrollViewer scroll = null!;

    public NotchWindow(LocalStore store)
    {
        this.store = store;
        settings = store.Load(SettingsFile, () => new AppSettings());
        settings.Normalize();
        // The registry, not the saved file, says whether autostart is on.
        settings.LaunchAtStartup = StartupService.IsEnabled;
        Title = "Notchbox";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        Topmost = settings.AlwaysOnTop;
        preferences = new PreferencesEffects(() => handle);
        // The hook thread posts the scroll, since the viewer belongs to this thread.
        wheel = new MouseWheelRouter(delta => Dispatcher.BeginInvoke(new Action(() =>
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - delta * 0.4))));
        owned.Add(wheel);
        tray = new Forms.NotifyIcon
        {
            Text = "Notchbox",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName),
            Visible = settings.ShowTrayIcon
        };
        tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Right) ShowTrayMenu(); else SetOpen(!hover.IsOpen); };
        owned.Add(tray);
        // Writes fail on a pool thread.
        store.WriteFailed += message => Dispatcher.BeginInvoke(new Action(() => Notice(message)));
        StartClipboard();
        StartMedia();
        StartTimer();
        StartSettings();
        Build();
        if (store.Warnings.Count > 0) Notice(string.Join("\n", store.Warnings));
        SizeChanged += (_, _) => Place();
        frame.Tick += (_, _) => Frame();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        handle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(handle).AddHook(WndProc);
        if (!preferences.RegisterShortcut(settings)) Notice("Сочетание клавиш занято другим приложением.");
        ListenClipboard();
        Place();
        frame.Start();
    }

    private IntPtr WndProc(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        var id = (uint)message;
        if (id == Native.WmHotKey && wParam.ToInt64() == PreferencesEffects.ShortcutId) SetOpen(!hover.IsOpen);
        else if (id == Native.ShowMessage)
        {
            // A second launch asks for the panel.
            SetOpen(true);
            Activate();
        }
        // Read after the message returns, since the owner may render its data on request.
        else if (id == Native.WmClipboardUpdate) Dispatcher.BeginInvoke(new Action(CaptureClipboard));
        return IntPtr.Zero;
    }

    protected override void OnClosed(EventArgs e)
    {
        frame.Stop();
        SaveSettings();
        foreach (var item in owned) item.Dispose();
        store.Flush();
        base.OnClosed(e);
    }

    private void SaveSettings() => store.Save(SettingsFile, LocalStore.Snapshot(settings));

    /// <summary>
    /// Top centre of the chosen monitor, or the primary one, shifted by Offset device pixels.
    /// </summary>
    private void Place()
    {
        var target = Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == settings.Monitor) ?? Forms.Screen.PrimaryScreen;
        screen = target.Bounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = (screen.Left + screen.Width / 2.0 + settings.Offset) / dpi.DpiScaleX - ActualWidth / 2;
        Top = screen.Top / dpi.DpiScaleY;
    }

    /// <summary>
    /// Builds the notch and the panel with the current brushes and settings.
    /// </summary>
    private void Build()
    {
        var compact = Ui.Row(PlayingBars(), CompactTimer(), CompactMetrics());
        compact.HorizontalAlignment = HorizontalAlignment.Center;
        notch = new Border
        {
            Width = settings.NotchWidth, Height = settings.NotchHeight, Background = Ui.Background,
            CornerRadius = new CornerRadius(0, 0, settings.NotchHeight / 2.0, settings.NotchHeight / 2.0),
            HorizontalAlignment = HorizontalAlignment.Center, Child = compact
        };
        header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
        noticeText = Ui.Text("", 11, Ui.Muted);
        noticeText.Margin = new Thickness(2, 0, 2, 10);
        noticeText.ToolTip = "Нажмите, чтобы скрыть";
        noticeText.MouseLeftButtonUp += (_, _) => Notice("");
        scroll = new ScrollViewer
        {
            MaxHeight = 460, Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        scroll.Resources.Add(typeof(ScrollBar), SlimScrollTrack.CreateStyle());
        var body = new StackPanel();
        body.Children.Add(header);
        body.Children.Add(noticeText);
        body.Children.Add(scroll);
        panel = new Border
        {
            Width = Ui.PanelWidth, Background = Ui.Background, CornerRadius = new CornerRadius(0, 0, 22, 22),
            Padding = new Thickness(16, 12, 16, 16), Child = body
        };
        var root = new StackPanel();
        root.Children.Add(notch);
        root.Children.Add(panel);
        Content = root;
        Notice(notice);
        ShowState();
        if (hover.IsOpen) ShowTab();
    }

    /// <summary>
    /// Shows the notch or the open panel. The notch stays hidden while CompactVisibility says so.
    /// </summary>
    private void ShowState()
    {
        var wasOpen = panel.Visibility == Visibility.Visible;
        notch.Visibility = hover.IsOpen ? Visibility.Collapsed : visibility.IsHidden ? Visibility.Hidden : Visibility.Visible;
        panel.Visibility = hover.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        if (hover.IsOpen && !wasOpen) ShowTab();
        if (!hover.IsOpen) { wheel.Clear(); settingsOpen = false; }
    }

    private void SetOpen(bool open)
    {
        if (open == hover.IsOpen) { if (open) ShowTab(); return; }
        // Opened without the pointer, the panel waits for it to come and go before closing.
        if (open) hover.Open(false); else hover.Close();
        ShowState();
    }

    /// <summary>
    /// Fills the tab row and the scrolled content for the selected tab or the settings view.
    /// </summary>
    private void ShowTab()
    {
        if (!hover.IsOpen) return;
        header.Children.Clear();
        var settingsButton = Ui.IconButton("settings", "Настройки", () => { settingsOpen = !settingsOpen; ShowTab(); }, surface: settingsOpen);
        DockPanel.SetDock(settingsButton, Dock.Right);
        header.Children.Add(settingsButton);
        var tabs = Ui.Row();
        for (var index = 0; index < TabNames.Length; index++)
        {
            var tab = index;
            tabs.Children.Add(Ui.Tab(TabNames[tab], () => SelectTab(tab), !settingsOpen && settings.SelectedTab == tab));
        }
        header.Children.Add(tabs);
        ShowContent();
    }

    /// <summary>
    /// Replaces only the scrolled content: a button of the tab row that is rebuilt under a press
    /// loses its click.
    /// </summary>
    private void ShowContent() => scroll.Content = settingsOpen ? SettingsView() : settings.SelectedTab switch
    {
        0 => MediaView(),
        1 => ClipboardView(),
        _ => TimerView()
    };

    private void SelectTab(int tab)
    {
        settingsOpen = false;
        settings.SelectedTab = tab;
        SaveSettings();
        ShowTab();
    }

    private bool TabShown(int tab) => hover.IsOpen && !settingsOpen && settings.SelectedTab == tab;

    /// <summary>
    /// Redraws the tab when it is the one on screen.
    /// </summary>
    private void ShowTabIf(int tab) { if (TabShown(tab)) ShowContent(); }

    private void Notice(string text)
    {
        notice = text;
        noticeText.Text = text;
        noticeText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowMenu(ContextMenu menu)
    {
        // While it is open, HoverState keeps the panel open.
        openMenu = menu;
        menu.IsOpen = true;
    }

    private void ShowTrayMenu()
    {
        var menu = Ui.Menu();
        menu.Items.Add(Ui.MenuItem("Открыть", () => SetOpen(true)));
        menu.Items.Add(Ui.MenuItem("Настройки", () => { SetOpen(true); settingsOpen = true; ShowTab(); }));
        menu.Items.Add(Ui.MenuItem("Выход", Close));
        menu.Placement = PlacementMode.MousePoint;
        // The menu closes on an outside click only while this window is active.
        Activate();
        ShowMenu(menu);
    }

    private void Frame()
    {
        var now = clock.Elapsed.TotalSeconds;
        Native.GetCursorPos(out var cursor);
        var open = hover.IsOpen;
        // The top band is the monitor's top edge as high as the notch; beside the notch it hides it.
        var shown = open ? panel : notch;
        var area = ScreenRect(shown);
        var overTopBand = !open && cursor.Y >= screen.Top && cursor.Y < area.Bottom && cursor.X >= screen.Left && cursor.X < screen.Right;
        var overCenter = !open && cursor.X >= area.Left && cursor.X < area.Right;
        if (visibility.Update(overTopBand, overCenter, open, draggingFiles, now)) ShowState();
        // A hidden notch keeps its place in the layout, so the rectangle still holds.
        var inside = shown.IsVisible && area.Contains(cursor.X, cursor.Y);
        // An open menu or drop-down holds the mouse and may reach past the panel: it stays open.
        if (hover.Update(inside, openMenu?.IsOpen == true || Mouse.Captured is not null, now)) ShowState();
        if (hover.IsOpen && !IsActive)
        {
            var bounds = ScreenRect(panel);
            wheel.SetBounds(handle, (int)bounds.Left, (int)bounds.Top, (int)bounds.Right, (int)bounds.Bottom);
        }
        else wheel.Clear();
        ClipboardFrame();
        MediaFrame(now);
        TimerFrame();
    }

    /// <summary>
    /// An element's rectangle on screen in device pixels; empty until a rebuilt element is laid
    /// out, since PointToScreen throws before that.
    /// </summary>
    private static Rect ScreenRect(FrameworkElement element) => PresentationSource.FromVisual(element) is null ? Rect.Empty :
        new(element.PointToScreen(new Point(0, 0)), element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight)));
}
