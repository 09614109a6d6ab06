/*
 * Runs the window of a tunnel client. It first shows a login screen that takes a 16-character
 * code, then a main view with home, servers, stats and account tabs. Connecting, changing the hop
 * count and picking a server all pass through ChainForHop, which builds the ordered node list
 * handed to the tunnel manager. RefreshStatus reads the tunnel state on each one-second poll tick
 * and repaints the orb, badge, location, timer and tray text. A shared _busy flag keeps login,
 * connect and switch work from overlapping, and RefreshStatus skips while it is set so labels such
 * as "Switching…" stay visible. Closing and minimizing hide the window to the tray unless Quit
 * from the tray menu is used, and both sign-out and the wordmark gesture return to the login
 * screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using WelneTor.Controls;
using WelneTor.Services;

namespace WelneTor;

public partial class MainWindow : Window
{
    // ----- State -----
    private readonly TunnelManager _tunnel = new();
    /// <summary>
    /// Pool from which ChainForHop takes entry and middle hops, in this order, after removing the
    /// exit; for exit "fi" the others are "is" then "my".
    /// </summary>
    private readonly string[] _regions = { "is", "fi", "my" };

    private string _account = "";
    /// <summary>
    /// Exit node id; ChainForHop falls back to "is" if this is not a catalog key.
    /// </summary>
    private string _selectedNode = "is";
    private int _daysLeft;
    /// <summary>
    /// Set only by HopChanged; any value other than 2 or 3 makes ChainForHop return the exit alone.
    /// </summary>
    private int _hop = 1;            // 1 / 2 / 3
    /// <summary>
    /// Shared guard for login, connect, hop switch and server switch; while set, RefreshStatus
    /// leaves the screen untouched.
    /// </summary>
    private bool _busy;
    private bool _codeShown;
    /// <summary>
    /// Read by OnClosing; only the tray menu's Quit sets it, just before calling Close.
    /// </summary>
    private bool _reallyQuit;        // true → X actually quits (else it hides to tray)
    /// <summary>
    /// UTC start of the current session, used by RefreshStatus for the elapsed timer; null hides
    /// the timer.
    /// </summary>
    private DateTime? _connectedSince;
    /// <summary>
    /// Tap count and first-tap time for the five-taps-in-two-seconds wordmark gesture.
    /// </summary>
    private int _wordmarkTaps;
    private DateTime _wordmarkWindowStart;

    /// <summary>
    /// Started by ShowMain and stopped on sign-out and panic wipe, so polling only runs while the
    /// main view is shown.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until SetupTray runs in the constructor, so later uses go through null checks.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _tray;

    // Server/node catalog
    private static readonly Dictionary<string, (string City, string Code, string Ping)> _nodeCatalog = new()
    {
        ["is"] = ("REYKJAVIK",    "IS", "45 MS"),
        ["fi"] = ("HELSINKI",     "FI", "52 MS"),
        ["my"] = ("KUALA LUMPUR", "MY", "182 MS"),
    };

    /// <summary>
    /// Static brushes shared by every row and label built here; Fail colours the unselected ping
    /// labels and failed self-test rows.
    /// </summary>
    private static readonly Brush Gray         = new SolidColorBrush(Color.FromRgb(136, 146, 166)); // #8892a6
    private static readonly Brush ActiveTab    = new SolidColorBrush(Color.FromRgb(0, 229, 255));   // Cyan
    private static readonly Brush Fail          = new SolidColorBrush(Color.FromRgb(255, 122, 182));
    private static readonly Brush SelectedBg   = new SolidColorBrush(Color.FromRgb(22, 32, 58));    // #16203a
    private static readonly Brush UnselectedBg = new SolidColorBrush(Color.FromRgb(20, 27, 46));    // #141b2e
    private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromArgb(128, 0, 229, 255));

    public MainWindow()
    {
        // Components must exist before the handlers are attached to Orb, and SetupTray must run
        // before RefreshStatus can update the tray tooltip.
        InitializeComponent();
        Orb.Clicked += ConnectClick;
        _poll.Tick += (_, _) => RefreshStatus();
        StateChanged += OnStateChanged;
        Closing += OnClosing;   // close button hides to tray instead of quitting

        SetupTray();

        // A saved account skips the login screen; _account is set first because RevalidateAsync
        // sends it to the server in the background.
        var saved = CaltanoDevice.LoadAccount();
        if (saved != null)
        {
            _account = saved;
            ShowMain();
            _ = RevalidateAsync();
        }

        // The exit-node lambda is evaluated on each call, so the monitor follows later server and
        // hop changes; its warnings appear as tray balloons and are dropped if there is no tray.
        LeakMonitor.Start(
            _tunnel,
            () => ChainForHop().LastOrDefault(),
            (title, body) => _tray?.ShowBalloonTip(10000, title, body, System.Windows.Forms.ToolTipIcon.Warning)
        );
    }

    // ============================== LOGIN ==============================

    private void CodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Keeps at most 16 normalized characters and regroups them in fours as the user types.
        var clean = CaltanoApi.Normalize(CodeBox.Text);
        if (clean.Length > 16) clean = clean[..16];
        // Group count rounds up: 10 characters give (10+3)/4 = 3 groups, so "ABCDEFGHJK" becomes
        // "ABCD-EFGH-JK".
        var grouped = string.Join("-", Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(i => clean.Substring(i * 4, Math.Min(4, clean.Length - i * 4))));
        // Writing back only when the text differs stops the nested TextChanged call, which
        // produces the same string, from looping; the caret is moved to the end so typing
        // continues after an inserted dash.
        if (grouped != CodeBox.Text)
        {
            CodeBox.Text = grouped;
            CodeBox.CaretIndex = grouped.Length;
        }
        LoginError.Text = "";
    }

    /// <summary>
    /// The _busy check blocks a second submit while a validation is pending; the length check runs
    /// on the normalized code rather than on the displayed grouped text.
    /// </summary>
    private async void LoginClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        var code = CaltanoApi.Normalize(CodeBox.Text);
        if (code.Length != 16) { LoginError.Text = "A code is 16 characters."; return; }
        _busy = true;
        LoginBtnText.Text = "Checking…";

        var result = await CaltanoApi.ValidateAsync(code, CaltanoDevice.DeviceId());

        // _busy and the button label are reset before the result is examined, so both the valid
        // and invalid branches leave the button usable.
        _busy = false;
        LoginBtnText.Text = "Connect";

        if (result.Valid)
        {
            _account = code;
            // Saving the code lets the constructor's LoadAccount path skip login on the next
            // start.
            CaltanoDevice.SaveAccount(code);
            _daysLeft = result.DaysLeft;
            ShowMain();
        }
        else
        {
            // Server status strings are mapped to user text, and any unrecognised status falls
            // through to a generic message.
            LoginError.Text = result.Status switch
            {
                "expired"       => "This code has expired. Add time at tunnel-service.example.",
                "not_found"     => "Code not found. Check for I, L, O, U — codes never use them.",
                "network_error" => "Can't reach the server. Check your connection.",
                _               => "That code didn't work.",
            };
        }
    }

    // ============================== TABS ==============================

    private void TabClick(object sender, MouseButtonEventArgs e)
    {
        // The tab index comes from the clicked element's Tag; a missing or non-numeric Tag does
        // nothing.
        if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var idx))
            ShowTab(idx);
    }

    private void ShowTab(int index)
    {
        // An index outside 0 to 3 collapses every view and greys every icon.
        HomeView.Visibility    = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        ServersView.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        StatsView.Visibility   = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        AccountView.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;

        TabHomeIcon.Foreground    = index == 0 ? ActiveTab : Gray;
        TabServersIcon.Foreground = index == 1 ? ActiveTab : Gray;
        TabStatsIcon.Foreground   = index == 2 ? ActiveTab : Gray;
        TabAccountIcon.Foreground = index == 3 ? ActiveTab : Gray;

        // The account panel is rebuilt each time its tab opens, which also starts a fresh device
        // list request.
        if (index == 3) LoadAccountPanel();
    }

    // ============================== STATUS / CONNECT ==============================

    private async Task RevalidateAsync()
    {
        // Only a valid result updates _daysLeft; an invalid one leaves the cached value and the
        // account unchanged.
        var r = await CaltanoApi.ValidateAsync(_account, CaltanoDevice.DeviceId());
        if (r.Valid) _daysLeft = r.DaysLeft;
        RefreshStatus();
    }

    /// <summary>
    /// The exit is always last. For exit "my": hop 3 gives ["is","fi","my"], hop 2 gives
    /// ["is","my"], and hop 1 gives ["my"]. This ordering is why LeakMonitor and the self-test take
    /// LastOrDefault.
    /// </summary>
    private List<string> ChainForHop()
    {
        var exit = _nodeCatalog.ContainsKey(_selectedNode) ? _selectedNode : "is";
        var others = _regions.Where(r => r != exit).ToList();
        return _hop switch
        {
            2 when others.Count >= 1                  => new() { others[0], exit },
            3 when others.Count >= 2                  => new() { others[0], others[1], exit },
            _                                          => new() { exit },
        };
    }

    /// <summary>
    /// Toggles the tunnel: disconnects if it is up, otherwise connects with the current chain. The
    /// tray menu also calls it directly.
    /// </summary>
    private async void ConnectClick(object? sender, EventArgs e)
    {
        if (_busy) return;
        _busy = true;
        Orb.State = CaltanoOrb.OrbState.Connecting;
        StatusText.Text = "Working…";

        if (_tunnel.IsUp())
        {
            await _tunnel.DisconnectAsync();
            _connectedSince = null;
        }
        else
        {
            // The filter switches are read at connect time, with a null IsChecked counted as off;
            // changing them later does not reconnect.
            var result = await _tunnel.ConnectAsync(_account, ChainForHop(),
                adblockEnabled: SwAdblock.IsChecked ?? false,
                blockAdult: SwBlockAdult.IsChecked ?? false);
            // A failed connect shows a message for its status and leaves _connectedSince null.
            if (result.Ok) _connectedSince = DateTime.UtcNow;
            else MessageBox.Show(this, MessageFor(result.Status), "WELNETOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // _busy must be cleared before RefreshStatus, which returns early while it is set.
        _busy = false;
        RefreshStatus();
    }

    /// <summary>
    /// Set while one switch handler changes the other switch, so the change it causes does not run
    /// the paired handler again.
    /// </summary>
    private bool _syncingAdblockToggles;
    /// <summary>
    /// Kept separate from _busy, so a self-test can run during a connect or switch.
    /// </summary>
    private bool _selfTestRunning;

    private void SwAdblock_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while XAML is still loading, before both switches exist.
        if (!IsInitialized || _syncingAdblockToggles) return;
        // Block Adult Content is a child setting of Adblock.
        if (SwAdblock.IsChecked != true && SwBlockAdult.IsChecked == true)
        {
            _syncingAdblockToggles = true;
            SwBlockAdult.IsChecked = false;
            _syncingAdblockToggles = false;
        }
    }

    private void SwBlockAdult_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _syncingAdblockToggles) return;
        // Reverse direction: Block Adult on forces Adblock on.
        // (Turning Adblock off is handled by the forward handler above.)
        if (SwBlockAdult.IsChecked == true && SwAdblock.IsChecked != true)
        {
            _syncingAdblockToggles = true;
            SwAdblock.IsChecked = true;
            _syncingAdblockToggles = false;
        }
    }

    private async void HopChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        // Hop3 takes priority over Hop2; if neither is checked the count is 1.
        _hop = Hop3.IsChecked == true ? 3 : Hop2.IsChecked == true ? 2 : 1;
        // When connected, a hop change reconnects with the new chain. When disconnected or busy,
        // the new count is only stored and used at the next connect.
        if (_tunnel.IsUp() && !_busy)
        {
            _busy = true;
            Orb.State = CaltanoOrb.OrbState.Connecting;
            StatusText.Text = "Switching…";
            await _tunnel.DisconnectAsync();
            var r = await _tunnel.ConnectAsync(_account, ChainForHop(),
                adblockEnabled: SwAdblock.IsChecked ?? false,
                blockAdult: SwBlockAdult.IsChecked ?? false);
            // A failed reconnect clears the timer without showing a message, unlike ConnectClick.
            _connectedSince = r.Ok ? DateTime.UtcNow : null;
            _busy = false;
            RefreshStatus();
        }
    }

    private void RefreshStatus()
    {
        if (_busy) return;
        bool up = _tunnel.IsUp();
        Orb.State = up ? CaltanoOrb.OrbState.Connected : CaltanoOrb.OrbState.Disconnected;
        StatusText.Text = up ? "Connected" : "Disconnected";
        // The "Cyan" brush comes from the window's resources, not from the static fields.
        StatusText.Foreground = up ? (Brush)FindResource("Cyan") : Gray;
        BadgeText.Text = up ? "PROTECTED" : "NOT PROTECTED";
        BadgeDot.Fill = up ? (Brush)FindResource("Cyan") : Gray;
        LocationText.Text = up ? LocationLabel() : "";
        if (_tray != null) _tray.Text = up ? "WELNETOR — Protected" : "WELNETOR — Not protected";

        if (up && _connectedSince is DateTime since)
        {
            var d = DateTime.UtcNow - since;
            // TotalHours lets the hour field pass 24: 26 h 5 min 3 s shows as "26:05:03".
            TimerText.Text = $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
            TimerText.Visibility = Visibility.Visible;
        }
        else TimerText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A single hop shows city and ping, e.g. "REYKJAVIK · 45 MS"; more hops show only the cities,
    /// e.g. "REYKJAVIK → HELSINKI".
    /// </summary>
    private string LocationLabel()
    {
        var list = ChainForHop();
        if (list.Count == 1) return _nodeCatalog[list[0]].City + " · " + _nodeCatalog[list[0]].Ping;
        return string.Join(" → ", list.Select(id => _nodeCatalog[id].City));
    }

    // ============================== SERVERS ==============================

    private async void ServerClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        // The Tag must be a catalog id; clicking the already selected server does nothing.
        if (sender is not FrameworkElement fe || fe.Tag is not string nodeId) return;
        if (!_nodeCatalog.ContainsKey(nodeId) || nodeId == _selectedNode) return;

        // The selection is kept even when disconnected and becomes the exit at the next connect.
        _selectedNode = nodeId;
        HighlightSelectedServer();

        if (_tunnel.IsUp())
        {
            _busy = true;
            Orb.State = CaltanoOrb.OrbState.Connecting;
            StatusText.Text = "Switching…";
            await _tunnel.DisconnectAsync();
            var r = await _tunnel.ConnectAsync(_account, ChainForHop(),
                adblockEnabled: SwAdblock.IsChecked ?? false,
                blockAdult: SwBlockAdult.IsChecked ?? false);
            _connectedSince = r.Ok ? DateTime.UtcNow : null;
            _busy = false;
            RefreshStatus();
        }
    }

    private void HighlightSelectedServer()
    {
        // The three server borders are fixed here, so a new catalog entry also needs a border
        // added to this list.
        foreach (var (border, id) in new[] { (SrvIS, "is"), (SrvFI, "fi"), (SrvMY, "my") })
        {
            bool selected = id == _selectedNode;
            border.Background  = selected ? SelectedBg : UnselectedBg;
            border.BorderBrush = selected ? SelectedBorder : Brushes.Transparent;
            border.BorderThickness = new Thickness(selected ? 1 : 0);
        }
        // Ping labels are fixed text; the check mark marks the selected node.
        SrvISPing.Text = _selectedNode == "is" ? "45 ms ✓" : "45 ms";
        SrvFIPing.Text = _selectedNode == "fi" ? "52 ms ✓" : "52 ms";
        SrvMYPing.Text = _selectedNode == "my" ? "182 ms ✓" : "182 ms";
        // Cyan for the selected node, pink for the others
        SrvISPing.Foreground = _selectedNode == "is" ? (Brush)FindResource("Cyan") : Fail;
        SrvFIPing.Foreground = _selectedNode == "fi" ? (Brush)FindResource("Cyan") : Fail;
        SrvMYPing.Foreground = _selectedNode == "my" ? (Brush)FindResource("Cyan") : Fail;
    }

    // ============================== ACCOUNT ==============================

    private void LoadAccountPanel()
    {
        AcctNumberText.Text = _codeShown ? Grouped(_account) : "••••-••••-••••-••••";
        ShowBtnText.Text = _codeShown ? "HIDE" : "SHOW";
        if (_daysLeft > 0)
        {
            DaysLeftText.Text = $"{_daysLeft} days left";
            // The expiry date is worked out from the local date plus _daysLeft each time the panel
            // loads, e.g. 30 days from today.
            ExpiresText.Text = "Expires " + DateTime.Now.AddDays(_daysLeft).ToString("MMM d, yyyy");
        }
        else
        {
            DaysLeftText.Text = "—";
            ExpiresText.Text = "";
        }
        // Device count + per-device rows load asynchronously.
        _ = LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        // The fourth tuple element is ignored; max is shown even when the request fails, as "— /
        // max".
        var (ok, max, devices, _) = await CaltanoApi.ListDevicesAsync(_account);
        DevCountText.Text = ok ? $"{devices.Count} / {max}" : $"— / {max}";
        // The panel is cleared after the await, so each reload replaces the rows instead of adding
        // to them.
        DevicesPanel.Children.Clear();

        if (!ok)
        {
            DevicesPanel.Children.Add(Line("Couldn't load devices.", Gray));
            return;
        }
        if (devices.Count == 0)
        {
            DevicesPanel.Children.Add(Line("No devices enrolled yet.", Gray));
            return;
        }

        var thisKey = CaltanoDevice.PublicKeyBase64();
        foreach (var dev in devices)
        {
            // The current machine is found by comparing its public key with each listed device
            // key.
            bool isThis = dev.Key == thisKey;
            string label = isThis ? "This PC" : dev.Label;
            // With no added date, only the upper-cased node is shown.
            string sub = string.IsNullOrEmpty(dev.Added)
                ? dev.Node.ToUpperInvariant()
                : $"{dev.Node.ToUpperInvariant()} · added {dev.Added}";
            DevicesPanel.Children.Add(DeviceRow(label, sub, highlight: isThis));
        }
    }

    /// <summary>
    /// Builds a plain status line for the devices panel.
    /// </summary>
    private System.Windows.Controls.TextBlock Line(string text, Brush color) =>
        new() { Text = text, Foreground = color, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Builds a two-line device row; the current PC gets a dot and the active colour.
    /// </summary>
    private FrameworkElement DeviceRow(string label, string sub, bool highlight)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 5, 0, 5) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = (highlight ? "● " : "") + label,
            Foreground = highlight ? ActiveTab : Brushes.White,
            FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = sub,
            Foreground = Gray,
            FontSize = 11,
        });
        return panel;
    }

    private async void RunSelfTestClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores clicks while a run is in progress; results are tested against the current exit
        // node.
        if (_selfTestRunning) return;
        _selfTestRunning = true;
        RunSelfTestBtnText.Text = "CHECKING...";
        SelfTestResultsPanel.Children.Clear();

        var results = await SelfTestRunner.RunAllAsync(_tunnel, ChainForHop().LastOrDefault());

        // Cleared again after the await so only this run's rows appear.
        SelfTestResultsPanel.Children.Clear();
        foreach (var r in results)
            SelfTestResultsPanel.Children.Add(SelfTestRow(r.Title, r.Detail, r.Passed));

        RunSelfTestBtnText.Text = "RUN AGAIN";
        _selfTestRunning = false;
    }

    /// <summary>
    /// Builds a two-line result row: a tick or cross title, then wrapped detail text.
    /// </summary>
    private FrameworkElement SelfTestRow(string title, string detail, bool passed)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 5, 0, 5) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = (passed ? "✓ " : "✕ ") + title,
            Foreground = passed ? ActiveTab : Fail,
            FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = detail,
            Foreground = Gray,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>
    /// Uses the same four-character grouping as CodeBox_TextChanged, but with no 16-character cap.
    /// </summary>
    private static string Grouped(string code)
    {
        var clean = CaltanoApi.Normalize(code);
        return string.Join("-", Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(i => clean.Substring(i * 4, Math.Min(4, clean.Length - i * 4))));
    }

    private void ToggleShowCode(object sender, MouseButtonEventArgs e)
    {
        _codeShown = !_codeShown;
        AcctNumberText.Text = _codeShown ? Grouped(_account) : "••••-••••-••••-••••";
        ShowBtnText.Text = _codeShown ? "HIDE" : "SHOW";
    }

    private void CopyCode(object sender, MouseButtonEventArgs e)
    {
        // Any clipboard exception is ignored, so a failed copy shows nothing.
        try { Clipboard.SetText(Grouped(_account)); } catch { }
    }

    private void ManageWeb(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://tunnel-service.example/account.html") { UseShellExecute = true });

    private void SignOutClick(object sender, MouseButtonEventArgs e)
    {
        // The disconnect is not awaited; local state is cleared straight away.
        _ = _tunnel.DisconnectAsync();
        CaltanoDevice.ClearAccount();
        _account = "";
        _connectedSince = null;
        _codeShown = false;
        MainPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        _poll.Stop();
    }

    /// <summary>Hidden panic-wipe gesture: tap the CALTANO wordmark 5 times within 2 s
    /// on the main view. No-op while the login screen is showing.</summary>
    private void WordmarkClick(object sender, MouseButtonEventArgs e)
    {
        if (LoginPanel.Visibility == Visibility.Visible) return;   // ignore on login screen
        var now = DateTime.UtcNow;
        // The two-second window counts from the first tap, not the last. Taps at 0, 0.5, 1.0, 1.5
        // and 1.9 s fire the wipe; a tap 2.1 s after the first starts a new count at 1.
        if (_wordmarkTaps == 0 || (now - _wordmarkWindowStart).TotalMilliseconds > 2000)
        {
            _wordmarkTaps = 1;
            _wordmarkWindowStart = now;
            return;
        }
        _wordmarkTaps++;
        if (_wordmarkTaps >= 5)
        {
            _wordmarkTaps = 0;
            TriggerPanicWipe();
        }
    }

    /// <summary>
    /// The tunnel is stopped first and its result awaited; the local wipe runs whether or not the
    /// stop was confirmed.
    /// </summary>
    private async void TriggerPanicWipe()
    {
        // Stop the tunnel first and wait for the result, then wipe.
        bool stopped = await _tunnel.PanicWipeAsync();

        // Always wipe the account/key locally, even if the stop wasn't confirmed.
        CaltanoDevice.WipeAll();

        _account = "";
        _connectedSince = null;
        _codeShown = false;
        _daysLeft = 0;
        // Clears the login field as well as the in-memory account, then returns to login and stops
        // polling.
        CodeBox.Text = "";
        MainPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        _poll.Stop();

        // The warning needs the tray icon; without it an unconfirmed stop is not reported.
        if (!stopped)
            _tray?.ShowBalloonTip(10000, "Panic wipe incomplete",
                "Your account was cleared, but the tunnel couldn't be confirmed stopped. " +
                "Reopen WELNETOR and run panic wipe again.",
                System.Windows.Forms.ToolTipIcon.Warning);
    }

    // ============================== NAV / META ==============================

    private void ShowMain()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        // ??= keeps an existing start time; if the tunnel is already up at launch, the timer
        // counts from now.
        if (_tunnel.IsUp()) _connectedSince ??= DateTime.UtcNow;
        ShowTab(0);
        RefreshStatus();
        _poll.Start();
    }

    /// <summary>
    /// Maps connect status strings to dialog text; several helper and tunnel errors share one
    /// message, and unknown statuses get a generic one.
    /// </summary>
    private static string MessageFor(string status) => status switch
    {
        "expired"        => "Code expired — add time at tunnel-service.example.",
        "device_limit"   => "Device limit reached — free a slot in your account.",
        "not_found"      => "Code not found.",
        "network_error"  => "Can't reach the server.",
        "needs_setup"    => "First-time setup needs admin once to install the CALTANO helper. Tap connect again and choose Yes.",
        "manager_error" or "manager_unreachable" => "The CALTANO helper service isn't responding. Try again, or reinstall the app.",
        "tunnel_error" or "create_error" or "start_error" => "Couldn't start the tunnel. Make sure tunnel.dll is present next to the app.",
        _                => "Couldn't connect.",
    };

    private void OpenLink(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link in the default shell handler and marks the event handled so the hyperlink
        // itself does not navigate.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    // ============================== SYSTEM TRAY ==============================

    private void SetupTray()
    {
        // The icon is visible from startup, even on the login screen.
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "WELNETOR",
            Visible = true,
            Icon = LoadTrayIcon(),
        };

        // A context menu so quit is always one right-click away.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open WELNETOR", null, (_, _) => RestoreFromTray());
        // Restores the window first, then runs ConnectClick, which applies its own _busy guard.
        menu.Items.Add("Connect / Disconnect", null, (_, _) => { RestoreFromTray(); ConnectClick(this, EventArgs.Empty); });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // The flag must be set before Close so OnClosing lets the window close.
        menu.Items.Add("Quit", null, (_, _) => { _reallyQuit = true; Close(); });
        _tray.ContextMenuStrip = menu;

        _tray.DoubleClick += (_, _) => RestoreFromTray();
        // Clicking a balloon opens the account tab.
        _tray.BalloonTipClicked += (_, _) => { RestoreFromTray(); ShowTab(3); };
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            // Looks for the icon next to the executable; if the file is missing or fails to load,
            // the generic application icon is used.
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "caltano.ico");
            if (System.IO.File.Exists(path)) return new System.Drawing.Icon(path);
        }
        catch { /* fall through to the generic icon */ }
        return System.Drawing.SystemIcons.Application;
    }

    private void RestoreFromTray()
    {
        Show();
        // Hide does not reset the minimized state, so it is set back to Normal before the window
        // is activated.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing hides the window; the tray menu or a double-click brings it back.
        if (WindowState == WindowState.Minimized) Hide();   // minimize → tray
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_reallyQuit)
        {
            // On a real quit the tray icon is hidden and disposed so it does not stay in the
            // notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            return;
        }
        // The close button doesn't quit — it hides to the tray only, and the
        // tunnel is left as it is.
        e.Cancel = true;
        // Cancelling the close keeps the window object alive, so RestoreFromTray can show it
        // again.
        Hide();
    }
}
