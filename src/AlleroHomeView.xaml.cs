/*
 * Home screen control that turns a pasted subscription link into a server list, a selected server
 * and a one-button connect toggle, working over the shared main-window view model and the status
 * bar singleton. Init must be called after construction: it stores the view model, subscribes to
 * server-collection and proxy/TUN changes, then queues the startup chain of defaults, servers,
 * subscription info, pending TUN, update check and a delayed ping. Connection state is read and
 * written only through the status bar's BlSystemProxySet, SystemProxySelected and EnableTun, and
 * UpdateConnectUi redraws from those flags. Four page grids share one area and ShowPage switches
 * between them, while a per-frame particle loop, a comet ring and pulse animations decorate the
 * welcome page and the connected state.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using ServiceLib.Services;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>Главный экран: тонкий слой над готовым v2rayN — только сценарий Вейры.</summary>
public partial class AlleroHomeView : UserControl
{
    /// <summary>
    /// Raised by the advanced button; the control does nothing else on that click, so the host
    /// decides what to show.
    /// </summary>
    public event Action? AdvancedRequested;

    /// <summary>
    /// Null until Init runs; ImportLink and UpdateSubscription return early while it is null.
    /// </summary>
    private MainWindowViewModel? _vm;

    private StatusBarViewModel Bar => StatusBarViewModel.Instance;

    private readonly Config _config = AppManager.Instance.Config;
    /// <summary>
    /// Every 30 minutes re-reads subscription expiry and traffic through RefreshSubInfo; wired in
    /// the constructor but started only in Init.
    /// </summary>
    private readonly DispatcherTimer _subTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// One-second tick for the connected-time readout; UpdateConnectUi starts it when connected and
    /// stops it otherwise.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Cloud images for the disconnected, connecting and connected states, loaded once per type and
    /// frozen so all instances can share them.
    /// </summary>
    private static readonly ImageSource ImgCage = Img("allero_state_off.png");
    private static readonly ImageSource ImgBreak = Img("allero_state_connecting.png");
    private static readonly ImageSource ImgFree = Img("allero_state_on.png");

    /// <summary>
    /// Latest found update, kept so ApplyUpdate can act on it; null hides the update banner.
    /// </summary>
    private AlleroApp.UpdateInfo? _update;
    /// <summary>
    /// Guards RefreshServers against re-entry while its profile load is awaited, since collection
    /// change events can arrive one after another.
    /// </summary>
    private bool _refreshingServers;
    /// <summary>
    /// Display models rebuilt wholesale by RefreshServers; bound lists get a new ItemsSource rather
    /// than change notifications.
    /// </summary>
    private List<AlleroServerItem> _servers = new();
    /// <summary>
    /// Ping text by profile IndexId, kept across list rebuilds so a refreshed list still shows the
    /// last results.
    /// </summary>
    private readonly Dictionary<string, string> _pings = new();
    /// <summary>
    /// True during the 1.3 s connecting pause after a click; UpdateConnectUi ignores state changes
    /// until the pause ends so the connecting image stays up.
    /// </summary>
    private bool _breaking;
    /// <summary>
    /// Last connection state drawn; null before the first draw so the first UpdateConnectUi always
    /// sets image, glow and effects.
    /// </summary>
    private bool? _shownState;
    /// <summary>
    /// Set when the shown state turns to connected; UpdateTimer measures from it.
    /// </summary>
    private DateTime _connectedAt;
    /// <summary>
    /// Created on the first ping run and reused afterwards, so its result callback is registered
    /// once.
    /// </summary>
    private SpeedtestService? _speedtest;
    private bool _pingRetryPlanned;
    private bool _pingLoading;
    private Task? _pingTask;
    /// <summary>
    /// Only the latest toast timer is kept; a new toast stops the old one so an earlier timer
    /// cannot fade the newer message.
    /// </summary>
    private DispatcherTimer? _toastTimer;

    /// <summary>
    /// Live particles; each owns one Ellipse in the embers canvas, removed together with its entry.
    /// </summary>
    private readonly List<Ember> _embers = new();
    private readonly Random _rnd = new();
    /// <summary>
    /// Source of frame delta times for OnFxFrame; restarted each time the render hook is attached.
    /// </summary>
    private readonly Stopwatch _fxClock = new();

    public AlleroHomeView()
    {
        InitializeComponent();
        // The comet geometry is built once here; SetFx later only fades and rotates it.
        BuildComet();
        txtVersion.Text = "Вейра 1.0.0 · основан на v2rayN (GPL-3.0)";

        // Page buttons only switch visibility; no page content is rebuilt on navigation.
        btnSettings.Click += (_, _) => ShowPage(pageSettings);
        btnSettingsBack.Click += (_, _) => ShowPage(pageMain);
        btnServerCard.Click += (_, _) => OpenServers();
        btnServersBack.Click += (_, _) => ShowPage(pageMain);
        btnPing.Click += async (_, _) => await TestPing();
        btnAdvanced.Click += (_, _) => AdvancedRequested?.Invoke();
        btnPaste.Click += async (_, _) => await ImportFromClipboard();
        // Besides opening the external link, the trial button moves the welcome page to its paste
        // step for the link the user will bring back.
        btnStart.Click += (_, _) =>
        {
            ProcUtils.ProcessStart("https://t.me/ExampleVpnBot?start=trial");
            ShowWelcomeStep(true);
        };
        btnHaveSub.Click += (_, _) => ShowWelcomeStep(true);
        btnWelcomeBack.Click += (_, _) => ShowWelcomeStep(false);
        btnWelcomePaste.Click += async (_, _) => await ImportFromClipboard();
        btnWelcomeBot.Click += (_, _) => ProcUtils.ProcessStart("https://t.me/ExampleVpnBot");
        btnWelcomeSite.Click += (_, _) => ProcUtils.ProcessStart("https://vpn-service.example/");
        btnAddSub.Click += async (_, _) => await ImportFromClipboard();
        btnGetBot.Click += (_, _) => ProcUtils.ProcessStart("https://t.me/ExampleVpnBot");
        btnGetSite.Click += (_, _) => ProcUtils.ProcessStart("https://vpn-service.example/");
        btnSite.Click += (_, _) => ProcUtils.ProcessStart("https://vpn-service.example");
        btnInvite.Click += (_, _) => ProcUtils.ProcessStart("https://t.me/ExampleVpnBot?start=invite");
        btnCabinet.Click += (_, _) => ProcUtils.ProcessStart("https://vpn-service.example/");
        btnSupport.Click += (_, _) => ProcUtils.ProcessStart("https://t.me/ExampleVpnBot?start=support");
        btnSubRefresh.Click += async (_, _) => await UpdateSubscription();
        btnFire.Click += (_, _) => ToggleConnect();
        btnUpdate.Click += async (_, _) => await ApplyUpdate();
        btnModeProxy.Click += (_, _) => SetMode(false);
        btnModeTun.Click += (_, _) => SetMode(true);
        // Click fires after the checkbox has toggled, so the value passed is the new state.
        chkAutoRun.Click += async (_, _) => await SetAutoRun(chkAutoRun.IsChecked == true);

        // Both timers get their handlers here; _subTimer starts in Init and _clock in
        // UpdateConnectUi.
        _subTimer.Tick += async (_, _) => await RefreshSubInfo();
        _clock.Tick += (_, _) => UpdateTimer();
    }

    /// <summary>
    /// Builds a pack URI into the application's Resources folder; Freeze makes the bitmap
    /// immutable, which lets the static fields be shared.
    /// </summary>
    private static ImageSource Img(string name)
    {
        BitmapImage image = new(new Uri("pack://application:,,,/Resources/" + name, UriKind.Absolute));
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Every call adds its own collection and property handlers and restarts the subscription
    /// timer, so one call per instance keeps each change handled once.
    /// </summary>
    public void Init(MainWindowViewModel vm)
    {
        _vm = vm;
        chkAutoRun.IsChecked = _config.GuiItem.AutoRun;
        UpdateModeUi();

        // Rebuilds go through the dispatcher so RefreshServers touches controls on the UI thread
        // wherever the event is raised.
        Bar.Servers.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(async () => await RefreshServers());
        // Watching both flags together redraws the connect UI when either the system proxy or TUN
        // changes, on the main thread.
        Bar.WhenAnyValue(x => x.BlSystemProxySet, x => x.EnableTun)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateConnectUi());

        _subTimer.Start();
        // The order matters: subscriptions get defaults before servers load, and servers load
        // before RefreshSubInfo, which chooses between welcome and main partly from
        // _servers.Count.
        Dispatcher.InvokeAsync(async () =>
        {
            await EnsureSubscriptionDefaults();
            await RefreshServers();
            await RefreshSubInfo();
            // A TUN start saved before an elevated restart is finished here once the process has
            // admin rights; the flag is cleared and saved before switching so the next launch does
            // not start TUN again.
            if (AlleroApp.Settings.PendingTun && Utils.IsAdministrator())
            {
                AlleroApp.Settings.PendingTun = false;
                AlleroApp.SaveSettings();
                // Proxy selection goes to 0 before TUN is enabled, the same order StartTun uses.
                Bar.SystemProxySelected = 0;
                Bar.EnableTun = true;
            }
            if (AlleroApp.UpdateCheckDue())
                ShowUpdate(await AlleroApp.CheckUpdate());
            // The first ping run starts 4 s after the startup work, not at once.
            await Task.Delay(TimeSpan.FromSeconds(4));
            await TestPing();
        });
    }

    // === Страницы ===

    private void ShowPage(Grid page)
    {
        // Captured before visibilities change so the glow starts only when entering welcome and
        // fades only when leaving it.
        bool wasWelcome = pageWelcome.Visibility == Visibility.Visible;
        pageMain.Visibility = page == pageMain ? Visibility.Visible : Visibility.Collapsed;
        pageServers.Visibility = page == pageServers ? Visibility.Visible : Visibility.Collapsed;
        pageSettings.Visibility = page == pageSettings ? Visibility.Visible : Visibility.Collapsed;
        pageWelcome.Visibility = page == pageWelcome ? Visibility.Visible : Visibility.Collapsed;

        // Entering welcome starts the looping glow and ring pulses and the particle hook; the
        // return skips the leaving branch.
        if (page == pageWelcome && !wasWelcome)
        {
            bgGlow.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.7, 1, TimeSpan.FromSeconds(2.2))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            bgBottom.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(1)));
            welcomeRing.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(1.6))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            HookEmbers();
            return;
        }
        // Leaving welcome fades the background only while connected effects are off; when
        // connected, SetFx owns these animations and keeps them running.
        if (page != pageWelcome && wasWelcome && !_fxOn)
        {
            bgGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(400)));
            bgBottom.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(400)));
        }
    }

    /// <summary>
    /// The welcome page has a start step and a paste step; true shows the paste step.
    /// </summary>
    private void ShowWelcomeStep(bool paste)
    {
        spWelcomeStart.Visibility = paste ? Visibility.Collapsed : Visibility.Visible;
        spWelcomePaste.Visibility = paste ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool WelcomeShown => pageWelcome.Visibility == Visibility.Visible;

    // === Подписка ===

    private async Task<SubItem?> GetSub()
    {
        // Returns the first subscription with a non-empty URL; entries without a URL are skipped,
        // and a null or empty list gives null.
        List<SubItem>? subs = await AppManager.Instance.SubItems();
        return subs?.FirstOrDefault(t => t.Url.IsNotEmpty());
    }

    private async Task ImportFromClipboard()
    {
        // The text is trimmed before the emptiness check, so a clipboard holding only spaces
        // counts as empty.
        string? text = WindowsUtils.GetClipboardData()?.Trim();
        if (text.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue("В буфере обмена нет ссылки — скопируйте её из бота или личного кабинета");
            return;
        }
        await ImportLink(text!);
    }

    public async Task ImportLink(string text)
    {
        if (_vm == null)
            return;
        // When ParseLink returns null the raw text is passed on unchanged.
        string link = AlleroApp.ParseLink(text) ?? text;
        bool isSub = link.StartsWith("https://") || link.StartsWith("http://");
        // The import is refused only when nothing was added and the link is not http(s); an
        // http(s) link that adds zero servers still goes on, so the subscription update can fetch
        // it. Example: plain text that adds 0 shows the notice, an https link that adds 0
        // continues.
        if (await ConfigHandler.AddBatchServers(_config, link, _config.SubIndexId, false) <= 0 && !isSub)
        {
            NoticeManager.Instance.Enqueue("Не похоже на ссылку Вейры — скопируйте её из бота или личного кабинета ещё раз");
            return;
        }
        // Main page first, then defaults, then the update, so the new subscription is named and
        // scheduled before it is fetched.
        ShowPage(pageMain);
        await EnsureSubscriptionDefaults();
        await UpdateSubscription();
    }

    /// <summary>
    /// Fills in a missing name and auto-update interval for every subscription with a URL, saving
    /// one only when something changed.
    /// </summary>
    private async Task EnsureSubscriptionDefaults()
    {
        List<SubItem>? subs = await AppManager.Instance.SubItems();
        foreach (SubItem sub in subs ?? new List<SubItem>())
        {
            if (sub.Url.IsNullOrEmpty())
                continue;
            bool changed = false;
            // A blank remark or the default "import_sub" gets the display name.
            if (sub.Remarks.IsNullOrEmpty() || sub.Remarks == "import_sub")
            {
                sub.Remarks = "Вейра";
                changed = true;
            }
            // Zero or negative intervals become 360; positive values are kept.
            if (sub.AutoUpdateInterval <= 0)
            {
                sub.AutoUpdateInterval = 360;
                changed = true;
            }
            if (changed)
                await ConfigHandler.AddSubItem(_config, sub);
        }
    }

    private async Task UpdateSubscription()
    {
        if (_vm == null)
            return;
        // All import and refresh buttons are disabled during the update so a second one cannot
        // start beside it; finally re-enables them even if a step throws.
        btnSubRefresh.IsEnabled = false;
        btnPaste.IsEnabled = false;
        btnWelcomePaste.IsEnabled = false;
        NoticeManager.Instance.Enqueue("Обновляю подписку…");
        try
        {
            // The view model's subscription update runs first; the server list, subscription info
            // and ping run then read its results in that order.
            await _vm.UpdateSubscriptionProcess("", false);
            await RefreshServers();
            await RefreshSubInfo();
            await TestPing();
        }
        finally
        {
            btnSubRefresh.IsEnabled = true;
            btnPaste.IsEnabled = true;
            btnWelcomePaste.IsEnabled = true;
        }
    }

    private async Task RefreshSubInfo()
    {
        SubItem? sub = await GetSub();
        // Welcome is left when either a subscription or any server exists, so servers added from a
        // single link without a subscription still show the main page.
        SetHasSub(sub != null || _servers.Count > 0);
        if (sub == null)
        {
            txtSubTitle.Text = "Вейра";
            txtSubLeft.Text = "Нет подписки";
            txtTraffic.Text = "";
            return;
        }
        txtSubTitle.Text = sub.Remarks.IsNullOrEmpty() ? "Вейра" : sub.Remarks;

        // When the fetch returns null, the title from remarks stays and the expiry and traffic
        // lines keep their previous text.
        AlleroApp.SubInfo? info = await AlleroApp.FetchSubInfo(sub.Url);
        if (info == null)
            return;
        if (info.Title.IsNotEmpty())
            txtSubTitle.Text = info.Title;

        // Examples: 2 days 5 h left gives "Осталось 2 дня 5 ч", 3 h left gives "Осталось 3 ч", 20
        // minutes rounds up to 1 ч through Math.Max, and a past date shows the expired text. The
        // date is formatted in Russian whatever the system culture.
        if (info.Expire is DateTime expire)
        {
            TimeSpan left = expire - DateTime.Now;
            string date = expire.ToString("d MMMM yyyy", new CultureInfo("ru-RU"));
            txtSubLeft.Text = left <= TimeSpan.Zero
                ? "Срок истёк " + date
                : left.TotalDays >= 1
                    ? $"Осталось {DaysText((int)left.TotalDays)} {(left.Hours > 0 ? $"{left.Hours} ч" : "")} · до {date}"
                    : $"Осталось {Math.Max(1, (int)left.TotalHours)} ч · до {date}";
        }
        else
        {
            txtSubLeft.Text = "Без ограничения срока";
        }
        // A total of zero or less shows ∞ as the limit.
        txtTraffic.Text = "Трафик: " + AlleroApp.FormatBytes(info.Used) + " из "
                          + (info.Total > 0 ? AlleroApp.FormatBytes(info.Total) : "∞");
    }

    private static string DaysText(int n)
    {
        // Russian plural rules: 1, 21 and 101 give "день"; 2 to 4 and 22 to 24 give "дня"; 0, 5 to
        // 20 and 111 give "дней". Trace for 12: n % 10 is 2 but n % 100 is 12, inside 10..19, so
        // "дней".
        string word = n % 10 == 1 && n % 100 != 11 ? "день"
            : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? "дня"
            : "дней";
        return $"{n} {word}";
    }

    private void SetHasSub(bool hasSub)
    {
        // The inner welcome banner is always collapsed here.
        bdWelcome.Visibility = Visibility.Collapsed;
        // Welcome replaces only the main page, so a user on the settings or servers page is not
        // moved.
        if (!hasSub && pageMain.Visibility == Visibility.Visible)
        {
            ShowWelcomeStep(false);
            ShowPage(pageWelcome);
        }
        else if (hasSub && WelcomeShown)
        {
            ShowPage(pageMain);
        }
        btnServerCard.Visibility = hasSub ? Visibility.Visible : Visibility.Collapsed;
        // The quick row needs more than one server; Hidden rather than Collapsed keeps its layout
        // space.
        spQuick.Visibility = hasSub && _servers.Count > 1 ? Visibility.Visible : Visibility.Hidden;
    }

    // === Серверы ===

    private async Task RefreshServers()
    {
        if (_refreshingServers)
            return;
        _refreshingServers = true;
        try
        {
            // A null profile list is treated as empty, which sends the screen back to welcome if
            // no subscription exists either.
            List<ProfileItemModel> profiles = await AppManager.Instance.ProfileModels("", "") ?? new List<ProfileItemModel>();
            _servers = profiles.Select(t =>
            {
                // A remark without a recognised code shows the cloud symbol; otherwise the code is
                // shown upper-case.
                string? code = AlleroFlags.CountryCode(t.Remarks);
                return new AlleroServerItem
                {
                    IndexId = t.IndexId,
                    Name = AlleroFlags.StripFlags(t.Remarks),
                    Country = AlleroFlags.CountryName(code),
                    CodeText = code?.ToUpperInvariant() ?? "☁",
                    Flag = AlleroFlags.Get(code),
                    Ping = _pings.TryGetValue(t.IndexId, out string? ping) ? ping : ""
                };
            }).ToList();

            // If the configured server is not in the list, the first server becomes default
            // through the status bar and is marked at once rather than waiting for the config to
            // change.
            if (_servers.Count > 0 && _servers.All(t => t.IndexId != _config.IndexId))
            {
                Bar.SetDefaultServerRequested.Publish(_servers[0].IndexId);
                MarkSelected(_servers[0].IndexId);
            }
            else
            {
                MarkSelected(_config.IndexId);
            }

            icServers.ItemsSource = _servers;
            // The quick row shows the first four servers in list order.
            icQuick.ItemsSource = _servers.Take(4).ToList();
            // Checked after the list is filled, so _servers.Count here is the new count.
            SetHasSub(await GetSub() != null || _servers.Count > 0);
        }
        finally
        {
            _refreshingServers = false;
        }
    }

    private void MarkSelected(string indexId)
    {
        // Clears the flag on every other item; if no item matches, nothing is selected and the
        // card shows the prompt text.
        AlleroServerItem? selected = null;
        foreach (AlleroServerItem item in _servers)
        {
            item.IsSelected = item.IndexId == indexId;
            if (item.IsSelected)
                selected = item;
        }
        ccServerFlag.Content = selected;
        txtServerName.Text = selected?.Name ?? "Выберите сервер";
        // Joins the non-empty parts, e.g. a country and "42 мс" give "country · 42 мс", and with
        // no ping only the country shows.
        txtServerSub.Text = selected == null
            ? ""
            : string.Join(" · ", new[] { selected.Country, selected.Ping }.Where(t => t.IsNotEmpty()));
        txtQuickName.Text = selected?.Name ?? "";
    }

    private void SelectServer(AlleroServerItem item)
    {
        // Publishes only on a change, so clicking the current server sends nothing.
        if (item.IndexId != _config.IndexId)
            Bar.SetDefaultServerRequested.Publish(item.IndexId);
        MarkSelected(item.IndexId);
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        // The clicked template element's DataContext is the server item it was bound to.
        if ((sender as FrameworkElement)?.DataContext is AlleroServerItem item)
            SelectServer(item);
    }

    private void Server_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is AlleroServerItem item)
        {
            // Choosing from the full list also returns to the main page; the quick row stays on
            // main.
            SelectServer(item);
            ShowPage(pageMain);
        }
    }

    private void OpenServers()
    {
        ShowPage(pageServers);
        // The ping run starts without being awaited; TestPing itself turns away overlapping runs.
        _ = TestPing();
    }

    private async Task TestPing()
    {
        // One ping run at a time. _pingLoading covers the profile load, whose await would otherwise
        // let a second call past this check.
        if (_pingLoading || _pingTask is { IsCompleted: false })
            return;
        _pingLoading = true;
        List<ProfileItem>? profiles;
        try
        {
            profiles = await AppManager.Instance.ProfileItems("");
        }
        finally
        {
            _pingLoading = false;
        }
        // With no profiles no run starts and the shown ping texts stay as they were.
        if (profiles == null || profiles.Count == 0)
            return;
        // Items show "…" until their result arrives; _pings keeps the old values until each result
        // overwrites them.
        foreach (AlleroServerItem item in _servers)
            item.Ping = "…";
        // Results are marshalled to the dispatcher and the callback returns a completed task at
        // once, so the service never waits on the UI.
        _speedtest ??= new SpeedtestService(_config, result =>
        {
            Dispatcher.InvokeAsync(() => SetPing(result));
            return Task.CompletedTask;
        });
        // The run task is stored, not awaited, so TestPing returns as soon as the run starts and
        // later calls check it; the default token means nothing here cancels it.
        _pingTask = _speedtest.RunLoop(ESpeedActionType.Realping, profiles, default);
    }

    private void SetPing(SpeedTestResult result)
    {
        // Results without an id or delay, or whose delay is not an integer, are dropped.
        if (result.IndexId.IsNullOrEmpty() || result.Delay.IsNullOrEmpty())
            return;
        if (!int.TryParse(result.Delay.Trim(), out int delay))
            return;
        // The first zero or negative delay schedules one retry, 8 s on and after the run ends, and
        // is not recorded. _pingRetryPlanned is never reset, so later zero results show "нет ответа".
        if (delay <= 0 && !_pingRetryPlanned)
        {
            _pingRetryPlanned = true;
            Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(8));
                // TestPing turns a call away while a run is going, so the retry waits for it to end.
                while (_pingTask is { IsCompleted: false })
                    await Task.WhenAny(_pingTask);
                await TestPing();
            });
            return;
        }
        // A positive delay such as 42 becomes "42 мс".
        string text = delay > 0 ? $"{delay} мс" : "нет ответа";
        // Stored even when the server is not in the current list, so the next rebuild picks it up.
        _pings[result.IndexId] = text;
        AlleroServerItem? item = _servers.FirstOrDefault(t => t.IndexId == result.IndexId);
        if (item != null)
        {
            item.Ping = text;
            // The selected card is redrawn so its subtitle shows the new ping.
            if (item.IsSelected)
                MarkSelected(item.IndexId);
        }
    }

    // === Подключение ===

    private bool IsConnected => Bar.BlSystemProxySet || Bar.EnableTun;

    private void ToggleConnect()
    {
        // Disconnecting clears TUN and sets proxy selection to 0; connecting needs at least one
        // server.
        if (IsConnected)
        {
            Bar.EnableTun = false;
            Bar.SystemProxySelected = 0;
            return;
        }
        if (_servers.Count == 0)
        {
            NoticeManager.Instance.Enqueue("Сначала вставьте ссылку-подписку из бота или личного кабинета");
            return;
        }
        // The connecting image and burst show for 1.3 s; then the pause ends and UpdateConnectUi
        // draws whatever state the status bar holds by then.
        _breaking = true;
        SetFireImage(ImgBreak);
        Burst();
        txtStatus.Text = "Подключение…";
        DispatcherTimer pause = new() { Interval = TimeSpan.FromSeconds(1.3) };
        pause.Tick += (_, _) =>
        {
            pause.Stop();
            _breaking = false;
            UpdateConnectUi();
        };
        pause.Start();
        // Full-device mode connects through TUN; otherwise proxy selection 1 connects through the
        // system proxy.
        if (AlleroApp.Settings.FullDevice)
        {
            StartTun();
            return;
        }
        Bar.SystemProxySelected = 1;
    }

    private void StartTun()
    {
        // Without admin rights PendingTun is saved so Init can finish the switch after an elevated
        // restart; the status bar flags are set here either way.
        if (!Utils.IsAdministrator())
        {
            AlleroApp.Settings.PendingTun = true;
            AlleroApp.SaveSettings();
            NoticeManager.Instance.Enqueue("Для туннеля Вейра перезапустится от имени администратора");
        }
        Bar.SystemProxySelected = 0;
        Bar.EnableTun = true;
    }

    private void SetMode(bool tun)
    {
        // Nothing happens when the chosen mode is already active; otherwise the choice is saved
        // before any switch.
        if (AlleroApp.Settings.FullDevice == tun)
            return;
        AlleroApp.Settings.FullDevice = tun;
        AlleroApp.SaveSettings();
        UpdateModeUi();
        if (tun && !Utils.IsAdministrator())
        {
            // PendingTun records whether a connection was active, so after the elevated restart
            // Init turns TUN on only if it was.
            AlleroApp.Settings.PendingTun = IsConnected;
            AlleroApp.SaveSettings();
            NoticeManager.Instance.Enqueue("Туннелю нужны права администратора — Вейра перезапускается с ними");
            AppManager.Instance.RebootAsAdmin();
            return;
        }
        // While disconnected only the preference changes; the next connect uses it.
        if (!IsConnected)
            return;
        if (tun)
        {
            StartTun();
            return;
        }
        // Back to proxy mode while connected: TUN off first, then system proxy on.
        Bar.EnableTun = false;
        Bar.SystemProxySelected = 1;
    }

    private void UpdateModeUi()
    {
        // Each mode button's Tag is the string "True" for the active mode and "False" for the
        // other.
        btnModeProxy.Tag = AlleroApp.Settings.FullDevice ? "False" : "True";
        btnModeTun.Tag = AlleroApp.Settings.FullDevice ? "True" : "False";
        bool admin = Utils.IsAdministrator();
        txtAdmin.Text = admin ? "✅ Права администратора есть" : "Сейчас без прав администратора";
        // Admin status is read on each call, so the settings text matches the current process.
        txtAdmin.Foreground = (Brush)FindResource(admin ? "AlleroAccent" : "AlleroDim");
    }

    private async Task SetAutoRun(bool on)
    {
        // The flag is set first because both the startup task update and the save read it from the
        // config.
        _config.GuiItem.AutoRun = on;
        await AutoStartupHandler.UpdateTask(_config);
        await ConfigHandler.SaveConfig(_config);
    }

    private void UpdateConnectUi()
    {
        // During the connecting pause nothing is redrawn; the pause timer calls this method again
        // when it ends.
        if (_breaking)
            return;
        bool connected = IsConnected;
        // Image, glow and effects change only on a transition, so repeated notifications do not
        // restart animations or reset the start time.
        if (_shownState != connected)
        {
            // After a click this is the end of the 1.3 s pause, so the timer counts from there.
            if (connected)
                _connectedAt = DateTime.Now;
            _shownState = connected;
            SetFireImage(connected ? ImgFree : ImgCage);
            AnimateGlow(connected);
            SetFx(connected);
        }
        elRing.Stroke = (Brush)FindResource(connected ? "AlleroFill" : "AlleroRingOff");
        txtStatus.Text = connected
            ? (Bar.EnableTun ? "Подключено · весь компьютер" : "Подключено")
            : "Не подключено";
        txtStatus.Foreground = (Brush)FindResource(connected ? "AlleroAccent" : "AlleroMuted");
        txtTimer.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        txtHint.Text = connected ? "Нажмите, чтобы отключиться" : "Нажмите на облачко, чтобы включить защиту";
        if (connected)
        {
            // The timer text is set at once so it does not show a stale value until the first
            // tick.
            UpdateTimer();
            _clock.Start();
            return;
        }
        _clock.Stop();
    }

    private void UpdateTimer()
    {
        TimeSpan elapsed = DateTime.Now - _connectedAt;
        // Hours come from TotalHours so a session over a day keeps counting, e.g. 26 h 5 min 9 s
        // shows "26:05:09".
        txtTimer.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void SetFireImage(ImageSource img)
    {
        elFire.Source = img;
        // Each change fades the image in from 0.35 and pops the cloud from 0.94 scale with a
        // slight overshoot; one animation object drives both axes.
        elFire.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(450)));
        DoubleAnimation pop = new(0.94, 1, TimeSpan.FromMilliseconds(450))
        {
            EasingFunction = new BackEase { Amplitude = 0.4 }
        };
        cloudScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        cloudScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    // === Эффекты подключения ===

    private void SetFx(bool on)
    {
        // Set first so HookEmbers at the end sees the new state.
        _fxOn = on;
        // Effects fade in over 900 ms and out over 400 ms.
        TimeSpan dur = TimeSpan.FromMilliseconds(on ? 900 : 400);
        comet.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, dur));
        if (on)
        {
            cometRotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever });
            StartWave(wave1, TimeSpan.Zero);
            // The second wave starts half a period later, so one ring grows while the other is
            // halfway out.
            StartWave(wave2, TimeSpan.FromSeconds(1.2));
            bgGlow.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.65, 1, TimeSpan.FromSeconds(2.2))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            bgBottom.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(1.2)));
        }
        else
        {
            // A null animation removes the spin and returns the angle to its base value.
            cometRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            foreach (Ellipse wave in new[] { wave1, wave2 })
                wave.BeginAnimation(OpacityProperty, new DoubleAnimation(0, dur));
            bgGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, dur));
            bgBottom.BeginAnimation(OpacityProperty, new DoubleAnimation(0, dur));
        }
        // Attaches the render loop when needed; turning off does not detach it, OnFxFrame does
        // that once the last particle is gone.
        HookEmbers();
    }

    /// <summary>
    /// Расходящаяся от кнопки волна: растёт и гаснет по кругу.
    /// </summary>
    private static void StartWave(Ellipse wave, TimeSpan delay)
    {
        // Scale and fade share the period and delay, so each ring reaches 0 opacity as it reaches
        // 1.32 scale.
        TimeSpan period = TimeSpan.FromSeconds(2.4);
        DoubleAnimation grow = new(1, 1.32, period)
        {
            BeginTime = delay,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // The ellipse's RenderTransform must be a ScaleTransform; the cast throws otherwise.
        ScaleTransform scale = (ScaleTransform)wave.RenderTransform;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        wave.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.85, 0, period) { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever });
    }

    // === Комета на кольце ===

    private static readonly Color[] EmberColors =
    {
        Color.FromRgb(200, 252, 255),
        Color.FromRgb(125, 249, 255),
        Color.FromRgb(46, 139, 255),
        Color.FromRgb(76, 111, 255)
    };

    /// <summary>
    /// Процедурное рисование хвоста кометы: 26 сегментов дуги по 5°,
    /// цвет переходит от белого через голубой к синему, хвост тоньше и прозрачнее к концу.
    /// </summary>
    private void BuildComet()
    {
        // Ring centre is at 118,118 on the canvas and -90° is the top, where the head sits.
        const double radius = 115.5, start = -90;
        const int tailSegments = 26;
        for (int seg = 0; seg < tailSegments; seg++)
        {
            // Each segment runs 5° further counterclockwise, and its end goes 0.5° past the next
            // start so neighbouring arcs overlap; 26 segments give a 130° tail.
            double a1 = (start - seg * 5.0) * Math.PI / 180;
            double a2 = (start - (seg + 1) * 5.0 - 0.5) * Math.PI / 180;
            PathFigure fig = new()
            {
                StartPoint = new Point(118 + radius * Math.Cos(a1), 118 + radius * Math.Sin(a1))
            };
            fig.Segments.Add(new ArcSegment(
                new Point(118 + radius * Math.Cos(a2), 118 + radius * Math.Sin(a2)),
                new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true));
            // Segments 0 to 3 are near white, then each later band takes the next ember colour,
            // the last band running from segment 23 to 25.
            Color color = seg < 4 ? Color.FromRgb(242, 254, 255)
                        : seg < 10 ? EmberColors[0]
                        : seg < 16 ? EmberColors[1]
                        : seg < 23 ? EmberColors[2]
                                   : EmberColors[3];
            // For segment 0, t is 0, giving opacity 1 and thickness 10; for segment 25, t is about
            // 0.96, giving opacity about 0.04 and thickness about 3.3.
            double t = seg / (double)tailSegments;
            comet.Children.Add(new Path
            {
                Data = new PathGeometry(new[] { fig }),
                Stroke = new SolidColorBrush(color) { Opacity = 1 - t },
                StrokeThickness = 10 - 7 * t,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
        Ellipse head = new()
        {
            Width = 13, Height = 13,
            Fill = new SolidColorBrush(Color.FromRgb(242, 254, 255)),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(125, 249, 255), BlurRadius = 22, ShadowDepth = 0, Opacity = 1
            }
        };
        // The 13 px head is centred on the top of the ring: left 111.5 and top 118 - 115.5 - 6.5 =
        // -4.
        Canvas.SetLeft(head, 118 - 6.5);
        Canvas.SetTop(head, 118 - radius - 6.5);
        comet.Children.Add(head);
        // The shadow is on the whole group, so tail and head glow together.
        comet.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(46, 139, 255), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9
        };
    }

    // === Искры ===

    private sealed class Ember
    {
        /// <summary>
        /// Position in canvas pixels, velocity in pixels per second, remaining and starting life in
        /// seconds, and a phase for sway and flicker.
        /// </summary>
        public required Ellipse El;
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double Life;
        public double MaxLife;
        public double Phase;
    }

    /// <summary>Вспышка искр вокруг кнопки при подключении</summary>
    private void Burst()
    {
        // 60 sparks start 70 to 120 px out from the cloud centre, fly out at 140 to 400 px/s with
        // a 60 px/s upward bias, live 0.7 to 1.4 s and are 1.8 times normal size.
        Point c = CloudCenter();
        for (int i = 0; i < 60; i++)
        {
            double ang = _rnd.NextDouble() * Math.PI * 2;
            double speed = 140 + _rnd.NextDouble() * 260;
            double start = 70 + _rnd.NextDouble() * 50;
            Spawn(c.X + Math.Cos(ang) * start, c.Y + Math.Sin(ang) * start,
                Math.Cos(ang) * speed, Math.Sin(ang) * speed - 60, 0.7 + _rnd.NextDouble() * 0.7, 1.8);
        }
        HookEmbers();
    }

    /// <summary>Центр кнопки в координатах слоя искр</summary>
    private Point CloudCenter()
    {
        try
        {
            // TranslatePoint throws when the two elements share no visual ancestor; the catch then
            // uses the canvas centre.
            return btnFire.TranslatePoint(
                new Point(btnFire.ActualWidth / 2, btnFire.ActualHeight / 2), embers);
        }
        catch
        {
            return new Point(embers.ActualWidth / 2, embers.ActualHeight / 2);
        }
    }

    /// <summary>
    /// Caps only the ambient spawning in OnFxFrame; Spawn itself refuses past 120, so a burst can
    /// go above 70.
    /// </summary>
    private const int MaxEmbers = 70;

    private void Spawn(double x, double y, double vx, double vy, double life, double sizeMul = 1)
    {
        if (_embers.Count >= 120)
            return;
        // Base size is 2 to 6 px, so a burst spark is 3.6 to 10.8 px.
        double size = (2 + _rnd.NextDouble() * 4) * sizeMul;
        Color c = EmberColors[_rnd.Next(EmberColors.Length)];
        Ellipse dot = new()
        {
            Width = size,
            Height = size,
            Fill = new RadialGradientBrush(Color.FromArgb(255, 240, 253, 255), c),
            IsHitTestVisible = false
        };
        embers.Children.Add(dot);
        _embers.Add(new Ember
        {
            El = dot, X = x, Y = y, Vx = vx, Vy = vy,
            Life = life, MaxLife = life, Phase = _rnd.NextDouble() * 6.28
        });
    }

    private bool _fxOn;
    private bool _fxHooked;

    /// <summary>Подписка на кадры отрисовки — только пока есть что анимировать.</summary>
    private void HookEmbers()
    {
        // Attaches once, and only when connected effects are on, welcome is showing or particles
        // remain.
        if (_fxHooked || (!_fxOn && !WelcomeShown && _embers.Count == 0))
            return;
        _fxHooked = true;
        // Clock and last frame time restart together so the first delta is measured from the hook,
        // not from an earlier session.
        _fxClock.Restart();
        _fxLast = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFxFrame;
    }

    private TimeSpan _fxLast;

    /// <summary>Кадр анимации — по реальному времени отрисовки (~60/с, без дискретного таймера).</summary>
    private void OnFxFrame(object? sender, EventArgs e)
    {
        TimeSpan now = _fxClock.Elapsed;
        // The delta is capped at 50 ms, so after a 200 ms stall particles move as if 0.05 s had
        // passed instead of jumping.
        double dt = Math.Min(0.05, (now - _fxLast).TotalSeconds);
        _fxLast = now;
        // A zero delta means the clock has not moved since the last frame.
        if (dt <= 0)
            return;
        double w = embers.ActualWidth;
        double h = embers.ActualHeight;
        // Ambient spawning runs only while connected on the main page or while welcome shows;
        // existing particles keep moving either way.
        bool running = (_fxOn && pageMain.Visibility == Visibility.Visible) || WelcomeShown;
        if (running && _embers.Count < MaxEmbers && w > 0)
        {
            // The chance per frame is dt × 22, about 22 spawns a second; at 60 fps that is about
            // 0.37 per frame.
            if (_rnd.NextDouble() < dt * 22)
            {
                // On welcome every spark rises from below the bottom edge; when connected 70% do,
                // and the rest start on a 118 px circle around the cloud.
                if (WelcomeShown || _rnd.NextDouble() < 0.7)
                    Spawn(_rnd.NextDouble() * w, h + 6,
                        (_rnd.NextDouble() - 0.5) * 20, -(45 + _rnd.NextDouble() * 90), 3 + _rnd.NextDouble() * 4);
                else
                {
                    Point c = CloudCenter();
                    double ang = _rnd.NextDouble() * Math.PI * 2;
                    Spawn(c.X + Math.Cos(ang) * 118, c.Y + Math.Sin(ang) * 118,
                        Math.Cos(ang) * 25, -(30 + _rnd.NextDouble() * 60), 1.6 + _rnd.NextDouble() * 1.6);
                }
            }
        }
        // Walking backwards lets RemoveAt drop an entry without skipping the next one.
        for (int i = _embers.Count - 1; i >= 0; i--)
        {
            Ember em = _embers[i];
            em.Life -= dt;
            // A particle is removed when its life runs out or it rises more than 10 px above the
            // top.
            if (em.Life <= 0 || em.Y < -10)
            {
                embers.Children.Remove(em.El);
                _embers.RemoveAt(i);
                continue;
            }
            em.Phase += dt * 3;
            // Horizontal speed decays by 1.2 per second; vertical speed decays by 0.6 per second
            // and gains 12 px/s² upward, so sparks drift up.
            em.Vx *= 1 - dt * 1.2;
            em.Vy = em.Vy * (1 - dt * 0.6) - dt * 12;
            // A sine sway adds up to 14 px/s sideways.
            em.X += (em.Vx + Math.Sin(em.Phase) * 14) * dt;
            em.Y += em.Vy * dt;
            double alpha = em.Life / em.MaxLife;
            // Opacity stays full until the life fraction drops below 0.625 (1/1.6), then falls
            // linearly, times a flicker between 0.5 and 1.
            em.El.Opacity = Math.Min(1, alpha * 1.6) * (0.75 + 0.25 * Math.Sin(em.Phase * 2.3));
            Canvas.SetLeft(em.El, em.X);
            Canvas.SetTop(em.El, em.Y);
        }
        // The hook detaches only when nothing is left to draw; HookEmbers attaches it again later.
        if (!_fxOn && !WelcomeShown && _embers.Count == 0)
        {
            CompositionTarget.Rendering -= OnFxFrame;
            _fxHooked = false;
        }
    }

    // === Пульс свечения позади + смена облака ===

    private void AnimateGlow(bool on)
    {
        if (on)
        {
            // Connected glow pulses between 0.55 and 1 every 1.6 s each way; disconnecting fades
            // it to 0 in 300 ms.
            glow.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            });
        }
        else
        {
            glow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        }
    }

    public void ShowToast(string text)
    {
        // The humanized text is the one shown and the one whose length sets the duration.
        text = AlleroCountries.Humanize(text);
        txtToast.Text = text;
        toast.Visibility = Visibility.Visible;
        toast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        toastShift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        _toastTimer?.Stop();
        // Duration is 2.5 s plus 0.04 s per character, clamped to 3..7 s: 20 characters give 3.3
        // s, 10 give 3, 150 give 7.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(2.5 + text.Length * 0.04, 3, 7)) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer?.Stop();
            DoubleAnimation fade = new(0, TimeSpan.FromMilliseconds(300));
            fade.Completed += (_, _) =>
            {
                // The toast collapses only if its opacity really reached 0 when the fade
                // completed.
                if (toast.Opacity == 0)
                    toast.Visibility = Visibility.Collapsed;
            };
            toast.BeginAnimation(OpacityProperty, fade);
            toastShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, TimeSpan.FromMilliseconds(300)));
        };
        _toastTimer.Start();
    }

    // === Обновление ===

    private void ShowUpdate(AlleroApp.UpdateInfo? update)
    {
        // A null update hides the banner; otherwise its version and notes fill it.
        _update = update;
        bdUpdate.Visibility = update == null ? Visibility.Collapsed : Visibility.Visible;
        if (update != null)
        {
            txtUpdateTitle.Text = "Доступна версия " + update.Version;
            txtUpdateNotes.Text = update.Notes;
        }
    }

    private async Task ApplyUpdate()
    {
        if (_update == null)
            return;
        btnUpdate.IsEnabled = false;
        // Progress is marshalled to the dispatcher and shown as a percentage on the button.
        bool ok = await AlleroApp.DownloadAndUpgrade(_update, p => Dispatcher.InvokeAsync(() => btnUpdate.Content = $"{p}%"));
        // On failure the button is restored and the download page opens; after a success the
        // button stays disabled.
        if (!ok)
        {
            btnUpdate.Content = "Обновить";
            btnUpdate.IsEnabled = true;
            NoticeManager.Instance.Enqueue("Не удалось обновить — скачайте новую версию на сайте Вейры");
            ProcUtils.ProcessStart("https://vpn-service.example/download/");
        }
    }
}
