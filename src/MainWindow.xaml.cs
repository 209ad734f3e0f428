/*
 * Runs the main window of a DNS switcher. It finds the active network adapter and its current DNS
 * servers, lists built-in and user-defined DNS entries sorted by measured latency, and applies or
 * resets the adapter's DNS through NetworkHelper. Two DispatcherTimers run on the UI thread: a
 * five-second one re-reads the active DNS and probes every entry, keeping up to five samples each,
 * and a one-second one turns the adapter's byte counters into upload and download rates.
 * RenderList and UpdateStatus read shared state such as _order, _pingHistory, _activeId and
 * _selectedId, so each change rebuilds the order before it renders. The _busy flag, set around
 * apply and reset, blocks overlapping adapter changes, the editor, deletion and Best selection,
 * and _pinging blocks overlapping probe rounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GamingDnsChanger
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each kind maps to a text colour in LogBrushes; Offline is used when a DNS entry stops
        /// answering.
        /// </summary>
        private enum LogKind { Info, Success, Error, Warning, Change, Offline }
        /// <summary>
        /// List filter: Game keeps entries with IsGame, Personal keeps entries with IsCustom, and
        /// All keeps everything.
        /// </summary>
        private enum Filter { All, Game, Personal }

        /// <summary>
        /// Number of probe results kept per DNS entry; PingOf takes the median of the successful
        /// ones among them.
        /// </summary>
        private const int HistorySize = 5;
        /// <summary>
        /// Once the log panel holds more lines than this, Log drops the oldest ones.
        /// </summary>
        private const int LogLimit = 200;

        // رنگ‌ها در طول برنامه عوض نمی‌شن، پس یک‌بار ساخته می‌شن و برای همیشه استفاده می‌شن
        private static readonly SolidColorBrush RedBrush = Frozen("#E10600");
        private static readonly SolidColorBrush GreenBrush = Frozen("#3DD68C");
        private static readonly SolidColorBrush LineBrush = Frozen("#262626");
        private static readonly SolidColorBrush InnerBrush = Frozen("#0B0B0B");
        private static readonly SolidColorBrush CardBrush = Frozen("#121212");
        private static readonly SolidColorBrush MutedBrush = Frozen("#8F8F8F");
        private static readonly SolidColorBrush DimBrush = Frozen("#555555");
        private static readonly SolidColorBrush TextBrush = Frozen("#F5F5F5");
        private static readonly SolidColorBrush TagGrayBrush = Frozen("#222222");
        private static readonly SolidColorBrush RadioBrush = Frozen("#4A4A4A");
        private static readonly SolidColorBrush TrackBrush = Frozen("#1F1F1F");
        private static readonly SolidColorBrush OffDotBrush = Frozen("#444444");
        private static readonly SolidColorBrush WhiteBrush = Frozen("#FFFFFF");
        private static readonly SolidColorBrush BlackBrush = Frozen("#000000");

        /// <summary>
        /// Upper bounds in milliseconds for the colour bands; PingColor walks these and indexes
        /// PingBrushes with the first bound the value does not exceed.
        /// </summary>
        private static readonly long[] PingSteps = { 15, 30, 45, 60, 75, 95, 150 };
        /// <summary>
        /// Holds one brush more than PingSteps has bounds, so a ping above the last bound still
        /// finds a colour.
        /// </summary>
        private static readonly SolidColorBrush[] PingBrushes =
        {
            Frozen("#3DD68C"), Frozen("#A8E05F"), Frozen("#FFD43B"),
            Frozen("#FFB13B"), Frozen("#FF8A2A"), Frozen("#FF5A2A"),
            Frozen("#FF2D2D"), Frozen("#9E0F14")
        };

        /// <summary>
        /// Holds an entry for every LogKind value, so the indexer in Log always finds a brush.
        /// </summary>
        private static readonly Dictionary<LogKind, SolidColorBrush> LogBrushes = new()
        {
            [LogKind.Info] = Frozen("#9A9A9A"),
            [LogKind.Success] = Frozen("#3DD68C"),
            [LogKind.Error] = Frozen("#FF5A5A"),
            [LogKind.Warning] = Frozen("#FFD43B"),
            [LogKind.Change] = Frozen("#4DA3FF"),
            [LogKind.Offline] = Frozen("#FF8A2A")
        };

        /// <summary>
        /// Drives the periodic re-read of the active DNS and the latency probes; it ticks on the UI
        /// thread, so handlers may touch controls directly.
        /// </summary>
        private readonly DispatcherTimer _pingTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Ticks once per second, so the byte difference between two ticks reads as bytes per
        /// second.
        /// </summary>
        private readonly DispatcherTimer _speedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Latency samples per DNS id, oldest first; a null sample means that probe failed.
        /// </summary>
        private readonly Dictionary<string, List<long?>> _pingHistory = new();
        /// <summary>
        /// Last known reachability per DNS id, used to log only actual transitions; an id with no
        /// entry yet produces no message.
        /// </summary>
        private readonly Dictionary<string, bool> _online = new();

        /// <summary>
        /// Loaded once in the constructor and written back whenever the language or the custom
        /// entries change.
        /// </summary>
        private readonly AppSettings _settings;

        // کادرهای آی‌پی: هر آدرس از چهار بخش تشکیل می‌شه
        private TextBox[] _mainP = Array.Empty<TextBox>();
        /// <summary>
        /// Each array holds the four octet boxes of one address row: main primary and secondary,
        /// then editor primary and secondary.
        /// </summary>
        private TextBox[] _mainS = Array.Empty<TextBox>();
        private TextBox[] _edP = Array.Empty<TextBox>();
        private TextBox[] _edS = Array.Empty<TextBox>();

        // DNSهای شخصی کاربر و ترتیب ثابت همه DNSها
        private List<DnsInfo> _customs = new();
        /// <summary>
        /// All entries sorted by current median ping, with unreachable ones last; rendering and
        /// Best selection both read this list.
        /// </summary>
        private List<DnsInfo> _order = new();

        /// <summary>
        /// Adapter found at load time; while it is null, apply and reset do nothing and their
        /// buttons stay disabled.
        /// </summary>
        private NetInfo? _net;
        /// <summary>
        /// The system interface with the same Id as _net, read for byte counters.
        /// </summary>
        private NetworkInterface? _nic;
        /// <summary>
        /// -1 means no reading has been taken yet, so the first speed tick only records a baseline.
        /// </summary>
        private long _lastRx = -1;
        private long _lastTx = -1;

        /// <summary>
        /// Entry the user picked in the list, which fills the input boxes without applying
        /// anything.
        /// </summary>
        private string? _selectedId;
        /// <summary>
        /// Entry whose primary and secondary match the adapter's current DNS exactly; it stays null
        /// when the DNS matches no entry.
        /// </summary>
        private string? _activeId;
        /// <summary>
        /// Id of the custom entry open in the editor; null means the editor is adding a new one.
        /// </summary>
        private string? _editingId;

        /// <summary>
        /// Display name of the current DNS; it falls back to the primary address when no entry
        /// matches.
        /// </summary>
        private string _activeName = "";
        private string _activeP = "";
        private string _activeS = "";
        /// <summary>
        /// True when the adapter has no static DNS, that is, when it uses automatic (DHCP) servers.
        /// </summary>
        private bool _isAuto = true;

        private Filter _filter = Filter.All;
        private bool _busy;
        private bool _pinging;
        /// <summary>
        /// Fingerprint of the last rendered ping state, used to skip redrawing when a timer round
        /// changes nothing.
        /// </summary>
        private string _lastSignature = "";

        /// <summary>
        /// Setup order matters: language before any text is read, the IP rows before the handlers
        /// that use them, and RebuildOrder before RenderList, because RenderList reads _order.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // پنجره نباید بیشتر از فضای قابل دسترس صفحه، ارتفاع یا عرض داشته باشد
            MaxHeight = SystemParameters.WorkArea.Height;
            // Keeps a maximized borderless window from covering the taskbar area.
            MaxWidth = SystemParameters.WorkArea.Width;

            _settings = AppStorage.Load();
            // Sets the language before ApplyLanguage and the first log line read texts.
            Texts.SetLanguage(_settings.Language);
            // Turns the saved records into list entries with the same positional flags that
            // SaveBtn_Click uses for new custom entries.
            _customs = _settings.CustomDns.Select(c => new DnsInfo(c.Id, c.Name, c.P, c.S, false, true)).ToList();

            // Each call builds four octet boxes inside the given host border and returns them in
            // left-to-right order.
            _mainP = CreateIpRow(PrimaryHost);
            _mainS = CreateIpRow(SecondaryHost);
            _edP = CreateIpRow(EditPrimaryHost);
            _edS = CreateIpRow(EditSecondaryHost);

            // رفتار تایپ در کادرهای آی‌پی
            IpBoxBehavior.Attach(_mainP, _mainP, _mainS);
            // Each row is passed together with both rows of its pair, main or editor.
            IpBoxBehavior.Attach(_mainS, _mainP, _mainS);
            IpBoxBehavior.Attach(_edP, _edP, _edS);
            IpBoxBehavior.Attach(_edS, _edP, _edS);
            // Only the main rows affect the Apply button, so only their edits trigger
            // UpdateButtons.
            foreach (var box in _mainP.Concat(_mainS))
            {
                box.TextChanged += (s, e) => UpdateButtons();
            }

            // کشیدن پنجره با گرفتن نوار عنوان
            TitleBar.MouseLeftButtonDown += (s, e) =>
            {
                // Drags only on a single click that did not start on a button, so title-bar
                // buttons still receive their clicks.
                if (e.ClickCount == 1 && e.OriginalSource is not Button)
                {
                    DragMove();
                }
            };

            // Each filter option re-renders the list when checked.
            FilterAll.Checked += (s, e) => SetFilter(Filter.All);
            FilterGame.Checked += (s, e) => SetFilter(Filter.Game);
            FilterCustom.Checked += (s, e) => SetFilter(Filter.Personal);

            AddBtn.Click += (s, e) => OpenEditor(null);
            // Re-reads the adapter state without overwriting what the user typed, then runs a
            // manual probe round that always re-renders and logs.
            RefreshBtn.Click += async (s, e) =>
            {
                RefreshActiveState(fillBoxes: false);
                await RefreshPingsAsync(manual: true);
            };
            // ApplyFromInputAsync checks the boxes first and logs an error instead of applying bad
            // input.
            ApplyBtn.Click += async (s, e) => await ApplyFromInputAsync();
            OffBtn.Click += async (s, e) => await ResetToAutoAsync();
            BestBtn.Click += (s, e) => SelectBest();
            LangBtn.Click += (s, e) => OpenLangMenu();

            // در پنجره افزودن/ویرایش، Enter پنجره را می‌بندد
            PreviewKeyDown += (s, e) =>
            {
                // Only acts while the editor overlay is visible, so Enter elsewhere keeps its
                // normal behaviour.
                if (e.Key == Key.Enter && EditorOverlay.Visibility == Visibility.Visible)
                {
                    CloseEditor();
                }
            };

            _pingTimer.Tick += PingTimer_Tick;
            _speedTimer.Tick += SpeedTimer_Tick;
            // Stops both timers so no tick runs against a closed window.
            Closed += (s, e) =>
            {
                _pingTimer.Stop();
                _speedTimer.Stop();
            };
            // Adapter detection and the first probe wait for Loaded, so the constructor returns
            // without blocking on network calls.
            Loaded += MainWindow_Loaded;

            // Sets every static text and the flow direction before the window is first shown.
            ApplyLanguage();
            Log(T("log_ready"));
            RebuildOrder();
            RenderList();

        }

        private static string T(string key) => Texts.T(key);

        /// <summary>
        /// Freezing makes the brush read-only, so one instance can be shared by every control and
        /// thread.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Re-renders at once; the filter only affects which entries of _order are shown.
        /// </summary>
        private void SetFilter(Filter f) { _filter = f; RenderList(); }

        /// <summary>
        /// Any other value shows every entry.
        /// </summary>
        private bool Matches(DnsInfo d) => _filter switch
        {
            Filter.Game => d.IsGame,
            Filter.Personal => d.IsCustom,
            _ => true
        };

        // ---------- اعمال زبان و جهت ----------
        private void ApplyLanguage()
        {
            // Texts are embedded in generated cards and tags, so besides the named controls the
            // list, status and buttons are rebuilt at the end.
            bool rtl = Texts.IsRtl;
            RootBorder.FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily(rtl ? "/GamingDnsChanger;component/Fonts/#Vazirmatn" : "Segoe UI");

            // The button shows the display name of the current language code.
            LangBtn.Content = "🌐  " + Texts.Names[Texts.Current];
            LangBtn.ToolTip = T("lang_tip");
            MinBtn.ToolTip = T("min_tip");
            MaxBtn.ToolTip = T("max_tip");
            CloseBtn.ToolTip = T("close_tip");

            VersionText.Text = T("version");
            ListTitle.Text = T("list_title");
            FilterAll.Content = T("filter_all");
            FilterGame.Content = T("filter_game");
            FilterCustom.Content = T("filter_custom");
            AddBtn.Content = "+";
            AddBtn.ToolTip = T("add_dns");
            AddBtn.Foreground = WhiteBrush;
            RefreshBtn.ToolTip = T("refresh_tip");
            PingLabel.Text = T("ping_label");
            ActiveLabel.Text = T("active_dns");
            PrimaryLabel.Text = T("primary");
            SecondaryLabel.Text = T("secondary");
            ApplyBtn.Content = T("apply");
            OffBtn.Content = T("off");
            BestBtn.Content = T("best");
            NetTypeLabel.Text = T("net_type");
            UpLabel.Text = T("upload");
            DownLabel.Text = T("download");
            SupportBtn.Content = T("support");
            SupportBtn.ToolTip = T("support");
            // Keeps the editor title right if the language changes while the editor is open.
            EditorTitle.Text = _editingId == null ? T("editor_add") : T("editor_edit");
            NameLabel.Text = T("dns_name");
            EditPrimaryLabel.Text = T("primary");
            EditSecondaryLabel.Text = T("secondary");
            SaveBtn.Content = T("save");
            CancelBtn.Content = T("cancel");

            UpdateActiveText();
            UpdateNetText();
            UpdateStatus();
            RenderList();
            UpdateButtons();
        }

        private void OpenLangMenu()
        {
            // Rebuilds the items each time the menu opens, so the highlight follows the current
            // language.
            LangItems.Children.Clear();
            LangItems.FlowDirection = Texts.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            var style = FindResource("LangItemStyle") as Style;

            foreach (var code in Texts.Names.Keys)
            {
                // The current language is shown bold on the inner background.
                bool current = code == Texts.Current;
                var item = new Button
                {
                    Content = Texts.Names[code],
                    Style = style!,
                    FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = current ? WhiteBrush : TextBrush,
                    Background = current ? InnerBrush : Brushes.Transparent
                };
                // Closes the popup before switching, since ApplyLanguage rebuilds much of the
                // window.
                item.Click += (s, e) =>
                {
                    LangPopup.IsOpen = false;
                    ChangeLanguage(code);
                };
                LangItems.Children.Add(item);
            }
            // Anchors the popup to the language button before showing it.
            LangPopup.PlacementTarget = LangBtn;
            LangPopup.IsOpen = true;
        }

        private void ChangeLanguage(string code)
        {
            // Saves Texts.Current rather than the requested code, so the setting holds whatever
            // language SetLanguage actually selected.
            Texts.SetLanguage(code);
            _settings.Language = Texts.Current;
            AppStorage.Save(_settings);
            ApplyLanguage();
        }


        // ---------- کارهای پنجره: کوچک‌کردن، بزرگ‌کردن، بستن ----------
        private void MinBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaxBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal; Window_StateChanged then updates the chrome.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// A maximized window has square corners and no border, and the maximize glyph and tooltip
        /// switch to restore.
        /// </summary>
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            bool maximized = WindowState == WindowState.Maximized;
            RootBorder.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(12);
            RootBorder.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
            TitleBorder.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(11, 11, 0, 0);
            MaxIcon.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
            RestoreIcon.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
            MaxBtn.ToolTip = maximized ? T("restore_tip") : T("max_tip");
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // لینک‌های پشتیبانی در نوار وضعیت
        private void Link_Click(object sender, RoutedEventArgs e)
        {
            // Each support button keeps its target address in Tag; buttons without a string Tag
            // are ignored.
            if (sender is Button b && b.Tag is string url)
            {
                // UseShellExecute must be true on .NET for a URL to open in the default handler
                // instead of being run as a file.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        // ---------- شروع کار ----------
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Adapter detection runs on a worker thread; the continuation comes back to the UI
            // thread before any control is touched.
            _net = await Task.Run(NetworkHelper.GetActiveAdapter);
            UpdateNetText();
            if (_net == null)
            {
                Log(T("log_no_adapter"), LogKind.Warning);
            }
            else
            {
                // Fills the main boxes only here at startup, so later refreshes never overwrite
                // what the user typed.
                RefreshActiveState(fillBoxes: true);
            }

            // Matches the system interface by Id; if none matches, _nic stays null and the speed
            // fields show dashes.
            _nic = _net == null
                ? null
                : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == _net.InterfaceId);
            // The speed timer starts even without an adapter, so the dashes are shown every
            // second.
            _speedTimer.Start();

            RebuildOrder();
            RenderList();
            UpdateStatus();
            UpdateButtons();

            // The periodic timer starts before the first manual-free round; _pinging keeps an
            // early tick from overlapping it.
            _pingTimer.Start();
            await RefreshPingsAsync(manual: false);
        }

        // ---------- وضعیت شبکه ----------
        private static string NetLabel(NetInfo n)
        {
            // Prefers the profile name and uses the adapter name when the profile name is blank.
            string name = string.IsNullOrWhiteSpace(n.ProfileName) ? n.AdapterName : n.ProfileName;
            // Only the Wifi5G kind gets the suffix.
            return n.Kind == ConnectionKind.Wifi5G ? name + " · 5G" : name;
        }

        private void UpdateNetText()
        {
            // With no adapter the wifi icon is shown by default.
            if (_net == null)
            {
                NetType.Text = T("no_net");
                ShowNetIcon(ConnectionKind.Wifi);
            }
            else
            {
                NetType.Text = NetLabel(_net);
                ShowNetIcon(_net.Kind);
            }
        }

        // آیکن اترنت وقتی که شبکه فعال کابلی باشه
        private void ShowNetIcon(ConnectionKind kind)
        {
            // Any kind other than Ethernet shows the wifi icon.
            bool ethernet = kind == ConnectionKind.Ethernet;
            EthernetIcon.Visibility = ethernet ? Visibility.Visible : Visibility.Collapsed;
            WifiIcon.Visibility = ethernet ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SpeedTimer_Tick(object? sender, EventArgs e)
        {
            // No matching interface means no counters, so both fields show dashes.
            if (_nic == null)
            {
                SpeedUp.Text = "--";
                SpeedDown.Text = "--";
                return;
            }
            // Counters are cumulative totals; the rate is the difference from the previous tick.
            var stats = _nic.GetIPv4Statistics();
            long rx = stats.BytesReceived, tx = stats.BytesSent;
            // Skips the first tick, which only sets the baseline.
            if (_lastRx >= 0)
            {
                // Clamped at zero so a counter that drops, such as after a reset, shows 0 B/s
                // instead of a negative rate.
                SpeedDown.Text = FormatSpeed(Math.Max(0, rx - _lastRx));
                SpeedUp.Text = FormatSpeed(Math.Max(0, tx - _lastTx));
            }
            _lastRx = rx;
            _lastTx = tx;
        }

        /// <summary>
        /// Thresholds use 1024, so 1536 bytes gives 1.5 KB/s and 2,097,152 bytes gives 2.00 MB/s;
        /// the invariant culture keeps the dot as separator in every language.
        /// </summary>
        private static string FormatSpeed(double bytesPerSec)
        {
            var ci = CultureInfo.InvariantCulture;
            if (bytesPerSec < 1024) return bytesPerSec.ToString("0", ci) + " B/s";
            if (bytesPerSec < 1024 * 1024) return (bytesPerSec / 1024).ToString("0.0", ci) + " KB/s";
            return (bytesPerSec / 1024 / 1024).ToString("0.00", ci) + " MB/s";
        }

        // ---------- DNS فعال ----------
        private (string P, string S)? ReadActiveState()
        {
            // No adapter, or a DNS that is not static, both count as automatic mode and give null.
            if (_net == null || !NetworkHelper.IsStaticDns(_net))
            {
                return null;
            }
            // The first address is the primary and the second, if any, the secondary.
            var list = NetworkHelper.GetCurrentDns(_net);
            if (list.Count == 0) return null;
            // A single server gives an empty secondary, which matches entries whose S is empty.
            return (list[0], list.Count > 1 ? list[1] : "");
        }

        /// <summary>
        /// fillBoxes copies the adapter's addresses into the main boxes, which only startup does;
        /// timer and edit refreshes pass false to keep user input.
        /// </summary>
        private void RefreshActiveState(bool fillBoxes)
        {
            // Null here means automatic mode, so every active field is cleared.
            var active = ReadActiveState();
            if (active == null)
            {
                _isAuto = true;
                _activeP = _activeS = "";
                _activeId = null;
                _activeName = "";
            }
            else
            {
                var (p, s) = active.Value;
                if (fillBoxes)
                {
                    FillBoxes(_mainP, p);
                    FillBoxes(_mainS, s);
                }
                // An entry counts as active only if both primary and secondary match exactly, so a
                // swapped pair or an extra secondary matches none.
                var found = AllDns().FirstOrDefault(d => d.P == p && d.S == s);
                _isAuto = false;
                _activeP = p;
                _activeS = s;
                _activeId = found?.Id;
                // With no matching entry the raw primary address serves as the name.
                _activeName = found?.Name ?? p;
            }
            UpdateActiveText();
            UpdateStatus();
            UpdateButtons();
        }

        private void UpdateActiveText()
        {
            ActiveName.Text = _isAuto ? T("auto_dhcp") : _activeName;
        }

        // ---------- اعمال و پاک‌کردن ----------
        private async Task ApplyFromInputAsync()
        {
            // The primary is required; an empty secondary row is allowed and is sent as null.
            var primary = ReadIp(_mainP);
            if (primary == null) { Log(T("err_primary"), LogKind.Error); return; }
            string? secondary = null;
            // A partly filled secondary row is an error rather than being ignored.
            if (!IsEmpty(_mainS))
            {
                secondary = ReadIp(_mainS);
                if (secondary == null) { Log(T("err_secondary"), LogKind.Error); return; }
            }
            await ApplyDnsAsync(primary, secondary);
        }

        /// <summary>
        /// Changes the adapter on a worker thread, then flushes the resolver cache, re-reads the
        /// actual state, and starts a probe round in the background.
        /// </summary>
        private async Task ApplyDnsAsync(string primary, string? secondary)
        {
            // Also returns while another apply or reset is running.
            if (_net == null || _busy) return;
            // Copies the name before the await so the worker does not read _net.
            string adapter = _net.AdapterName;
            SetBusy(true);
            Log(string.Format(T("log_applying"), primary + (secondary != null ? " / " + secondary : "")));

            // NetworkHelper returns a success flag and a message; only the message is shown on
            // failure.
            var (ok, message) = await Task.Run(() => NetworkHelper.SetDns(adapter, primary, secondary));
            if (ok)
            {
                // The cache is flushed only after a successful change.
                await Task.Run(NetworkHelper.FlushDns);
                RefreshActiveState(fillBoxes: false);
                // Looks up the name by matching the addresses just sent, with a missing secondary
                // treated as an empty string.
                var found = AllDns().FirstOrDefault(d => d.P == primary && d.S == (secondary ?? ""));
                Log(string.Format(T("log_applied"), found?.Name ?? primary), LogKind.Success);
            }
            else
            {
                Log(string.Format(T("log_apply_error"), message), LogKind.Error);
            }

            // Clears busy on both paths so the buttons enable again after a failure.
            SetBusy(false);
            RenderList();
            UpdateStatus();
            // The round is not awaited, so Apply returns at once.
            if (ok) _ = RefreshPingsAsync(false);
        }

        private async Task ResetToAutoAsync()
        {
            if (_net == null || _busy) return;
            string adapter = _net.AdapterName;
            SetBusy(true);
            Log(T("log_resetting"));

            // Runs on a worker thread like SetDns; on success every active and selected field is
            // cleared and both main rows are emptied.
            var (ok, message) = await Task.Run(() => NetworkHelper.ResetDns(adapter));
            if (ok)
            {
                await Task.Run(NetworkHelper.FlushDns);
                // Clears the selection as well, so no card keeps a mark after returning to
                // automatic mode.
                _selectedId = null;
                _activeId = null;
                _activeName = "";
                _activeP = _activeS = "";
                _isAuto = true;
                FillBoxes(_mainP, "");
                FillBoxes(_mainS, "");
                UpdateActiveText();
                Log(T("log_reset"), LogKind.Success);
            }
            else
            {
                Log(string.Format(T("log_reset_error"), message), LogKind.Error);
            }

            SetBusy(false);
            RenderList();
            UpdateStatus();
            if (ok) _ = RefreshPingsAsync(false);
        }

        // ---------- انتخاب از لیست ----------
        private void SelectDns(DnsInfo d)
        {
            // Only fills the boxes and marks the card; applying still needs the Apply button.
            _selectedId = d.Id;
            FillBoxes(_mainP, d.P);
            FillBoxes(_mainS, d.S);
            RenderList();
            UpdateButtons();
        }

        // سریع‌ترین DNS را (در بین فیلتر فعال و در صورت داشتن پینگ) انتخاب می‌کند
        private void SelectBest()
        {
            // Also blocked while an apply or reset is running.
            if (_busy) return;
            // _order is sorted by ascending ping with unreachable entries last, so the first
            // visible entry with a ping is the fastest.
            var best = _order.FirstOrDefault(d => Matches(d) && PingOf(d.Id) != null);
            if (best == null)
            {
                Log(T("log_no_best"), LogKind.Warning);
                return;
            }
            SelectDns(best);
            Log(string.Format(T("log_best"), best.Name), LogKind.Success);
        }

        // ---------- پینگ ----------
        private async void PingTimer_Tick(object? sender, EventArgs e)
        {
            // Skips the round while minimized or busy, so the window does not probe in the
            // background or read state in the middle of a change.
            if (WindowState == WindowState.Minimized || _busy) return;
            // Re-reads the adapter each round, so a DNS change made outside the app appears within
            // five seconds.
            RefreshActiveState(fillBoxes: false);
            await RefreshPingsAsync(false);
        }

        /// <summary>
        /// Probes every entry in parallel, appends one sample per entry, re-sorts, logs
        /// reachability changes, and re-renders when something visible changed or manual is true.
        /// </summary>
        private async Task RefreshPingsAsync(bool manual)
        {
            // A second call during a round returns at once instead of stacking probes.
            if (_pinging) return;
            _pinging = true;
            UpdateButtons();
            if (manual) Log(T("log_refresh"));

            // Snapshot of the entries so results line up by index even if the list changes during
            // the await.
            var targets = AllDns().ToList();
            try
            {
                // Task.WhenAll returns results in input order, so results[i] belongs to
                // targets[i].
                var results = await Task.WhenAll(targets.Select(d => Task.Run(() => DnsProbe.Measure(d.P, 3, 800))));
                // Creates a history list the first time an id is seen.
                for (int i = 0; i < targets.Count; i++)
                {
                    if (!_pingHistory.TryGetValue(targets[i].Id, out var list))
                    {
                        list = new List<long?>();
                        _pingHistory[targets[i].Id] = list;
                    }
                    list.Add(results[i]);
                    // Drops the oldest sample, keeping at most HistorySize entries.
                    if (list.Count > HistorySize) list.RemoveAt(0);
                }
            }
            finally
            {
                // Runs in finally so the flag is cleared even if a probe throws; otherwise no
                // later round could start.
                _pinging = false;
                UpdateButtons();
            }

            // Sorts before building the signature, since the signature lists ids in the new order.
            RebuildOrder();
            CheckConnectionChanges(targets);

            // Covers everything a render shows that a round can change: active id, auto mode,
            // filter, order and each median.
            string sig = (_activeId ?? "") + "|" + _isAuto + "|" + _filter + "|"
                         + string.Join(";", _order.Select(d => d.Id + ":" + PingOf(d.Id)));
            // A timer round with an unchanged signature skips the redraw; a manual round always
            // redraws and logs completion.
            if (!manual && sig == _lastSignature) return;
            _lastSignature = sig;

            RenderList();
            UpdateStatus();
            if (manual) Log(T("log_refresh_done"), LogKind.Success);
        }

        // میانه نمونه‌های موفق تاریخچه؛ اگر سه نمونه آخر همه ناموفق باشند، قطع حساب می‌شود
        private long? PingOf(string id)
        {
            // No history yet means unknown, shown as no ping.
            if (!_pingHistory.TryGetValue(id, out var list) || list.Count == 0) return null;
            // Three failures in a row count as down even if older samples succeeded.
            if (list.Count >= 3 && list.TakeLast(3).All(v => v == null)) return null;
            // Example: history [20, null, 40, 30] gives sorted successes [20, 30, 40], and index
            // 3/2 = 1 picks 30; with [10, 20] index 1 picks the upper value, 20.
            var ok = list.Where(v => v.HasValue).Select(v => v!.Value).OrderBy(v => v).ToList();
            // Null when every stored sample failed.
            return ok.Count > 0 ? ok[ok.Count / 2] : null;
        }

        // اعلام قطع/وصل شدن هر DNS
        private void CheckConnectionChanges(IEnumerable<DnsInfo> targets)
        {
            // An entry counts as up when PingOf returns a value, so one failure is not a
            // disconnect until it affects the median rule.
            foreach (var d in targets)
            {
                bool up = PingOf(d.Id) != null;
                // Logs only a change from a known earlier state; the first round after startup or
                // an edit only records.
                if (_online.TryGetValue(d.Id, out bool was) && was != up)
                {
                    Log(string.Format(T(up ? "log_connected" : "log_disconnected"), d.Name), up ? LogKind.Success : LogKind.Offline);
                }
                // Stores the new state for the next round.
                _online[d.Id] = up;
            }
        }

        /// <summary>
        /// Built-in entries come first and custom entries after, in their stored order.
        /// </summary>
        private IEnumerable<DnsInfo> AllDns() => DnsData.All.Concat(_customs);

        /// <summary>
        /// The ordering is stable, so equal pings keep the AllDns order and unreachable entries
        /// share long.MaxValue at the end.
        /// </summary>
        private void RebuildOrder()
        {
            _order = AllDns().OrderBy(d => PingOf(d.Id) ?? long.MaxValue).ToList();
        }

        // ---------- افزودن و ویرایش و پاک‌کردن ----------
        private void OpenEditor(DnsInfo? d)
        {
            // No editing while an apply or reset runs.
            if (_busy) return;
            // Null adds a new entry; otherwise the id tells SaveBtn_Click which custom entry to
            // replace.
            _editingId = d?.Id;
            EditorTitle.Text = T(d == null ? "editor_add" : "editor_edit");
            DnsNameBox.Text = d?.Name ?? "";
            FillBoxes(_edP, d?.P ?? "");
            FillBoxes(_edS, d?.S ?? "");
            EditorError.Visibility = Visibility.Collapsed;
            EditorOverlay.Visibility = Visibility.Visible;
            DnsNameBox.Focus();
        }

        /// <summary>
        /// Clears both the id and the fields, so the next open starts in add mode unless an entry
        /// is passed.
        /// </summary>
        private void CloseEditor()
        {
            EditorOverlay.Visibility = Visibility.Collapsed;
            _editingId = null;
            DnsNameBox.Text = "";
            FillBoxes(_edP, "");
            FillBoxes(_edS, "");
        }

        /// <summary>
        /// Shows the message inside the editor; the overlay stays open so the user can correct the
        /// input.
        /// </summary>
        private void ShowEditorError(string message)
        {
            EditorError.Text = message;
            EditorError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Checks name, primary and optional secondary in that order and stops at the first error;
        /// on success it saves, closes the editor and refreshes everything that depends on the
        /// entries.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // A name of only spaces counts as empty.
            string name = DnsNameBox.Text.Trim();
            if (name.Length == 0) { ShowEditorError(T("err_name")); return; }
            var primary = ReadIp(_edP);
            if (primary == null) { ShowEditorError(T("err_primary")); return; }
            // An empty secondary row is stored as an empty string, the form that matching against
            // the adapter state uses.
            string secondary = "";
            if (!IsEmpty(_edS))
            {
                var s = ReadIp(_edS);
                if (s == null) { ShowEditorError(T("err_secondary")); return; }
                secondary = s;
            }

            // Copied before CloseEditor clears the field.
            string? editId = _editingId;
            if (editId == null)
            {
                // Format "N" gives 32 hex digits without hyphens; the first eight follow the
                // "custom-" prefix.
                string id = "custom-" + Guid.NewGuid().ToString("N")[..8];
                _customs.Add(new DnsInfo(id, name, primary, secondary, false, true));
                Log(string.Format(T("log_added"), name), LogKind.Change);
            }
            else
            {
                // If the edited entry is no longer in the list, nothing is replaced, but the list
                // is still saved and refreshed.
                int i = _customs.FindIndex(c => c.Id == editId);
                if (i >= 0)
                {
                    _customs[i] = new DnsInfo(editId, name, primary, secondary, false, true);
                    // The addresses may have changed, so old samples and reachability are dropped
                    // rather than carried over.
                    _pingHistory.Remove(editId);
                    _online.Remove(editId);
                    Log(string.Format(T("log_updated"), name), LogKind.Change);
                }
            }

            // Saves before refreshing, so the stored list matches what is shown.
            PersistCustoms();
            CloseEditor();
            RebuildOrder();
            RenderList();
            // An edit may make the adapter's current DNS match, or stop matching, a custom entry.
            RefreshActiveState(false);
            UpdateStatus();
            _ = RefreshPingsAsync(false);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseEditor();
        }

        /// <summary>
        /// Removes the entry with its history and state, clears any selection or open editor
        /// pointing at it, and saves the remaining list.
        /// </summary>
        private void DeleteCustom(DnsInfo d)
        {
            if (_busy) return;
            // Matches by id, so the card's own entry is removed even after an edit replaced the
            // object.
            _customs.RemoveAll(c => c.Id == d.Id);
            _pingHistory.Remove(d.Id);
            _online.Remove(d.Id);
            if (_selectedId == d.Id) _selectedId = null;
            // Closes the editor if it was editing the entry just deleted.
            if (_editingId == d.Id) CloseEditor();
            PersistCustoms();
            RebuildOrder();
            RefreshActiveState(false);
            RenderList();
            UpdateStatus();
            Log(string.Format(T("log_deleted"), d.Name), LogKind.Change);
        }

        private void PersistCustoms()
        {
            // Stores only id, name and addresses; the flags are set again on load.
            _settings.CustomDns = _customs.Select(c => new SavedDns { Id = c.Id, Name = c.Name, P = c.P, S = c.S }).ToList();
            AppStorage.Save(_settings);
        }


        // ---------- کنترل دکمه‌ها ----------
        private void SetBusy(bool busy) { _busy = busy; UpdateButtons(); }

        /// <summary>
        /// The primary must be a full IPv4 address; the secondary row must be empty or also valid.
        /// </summary>
        private bool MainInputValid()
        {
            // Both helpers read the boxes directly, so the result always reflects the current
            // text.
            if (ReadIp(_mainP) == null) return false;
            return IsEmpty(_mainS) || ReadIp(_mainS) != null;
        }

        /// <summary>
        /// True when the boxes already hold the adapter's current DNS, so Apply would change
        /// nothing.
        /// </summary>
        private bool MatchesActive()
        {
            // In automatic mode nothing is active to match.
            if (_isAuto) return false;
            var p = ReadIp(_mainP);
            if (p == null) return false;
            // An invalid secondary becomes "\0", which never equals a real address or the empty
            // string, so invalid input never counts as a match.
            string s = !IsEmpty(_mainS) ? (ReadIp(_mainS) ?? "\0") : "";
            return p == _activeP && s == _activeS;
        }

        /// <summary>
        /// Called after every change to busy, probing or input, since each button depends on these
        /// flags.
        /// </summary>
        private void UpdateButtons()
        {
            bool netOk = _net != null;
            // Example: with no adapter, or with the boxes equal to the active DNS, Apply stays
            // disabled.
            ApplyBtn.IsEnabled = !_busy && netOk && MainInputValid() && !MatchesActive();
            OffBtn.IsEnabled = !_busy && netOk;
            BestBtn.IsEnabled = !_busy;
            AddBtn.IsEnabled = !_busy;
            RefreshBtn.IsEnabled = !_busy && !_pinging;
        }


        // ---------- رندر لیست و وضعیت ----------
        private void UpdateStatus()
        {
            // The status is on whenever a static DNS is set, even one matching no list entry.
            bool on = !_isAuto;
            StatusDot.Fill = on ? GreenBrush : OffDotBrush;
            StatusText.Text = on ? T("status_on") : T("status_off");
            StatusText.Foreground = on ? TextBrush : MutedBrush;

            // The large ping is shown only when the active DNS matches a known entry, since only
            // entries are probed.
            long? ping = on && _activeId != null ? PingOf(_activeId) : null;
            PingBig.Text = ping != null ? ping.Value.ToString() : "--";
            PingBig.Foreground = ping != null ? PingColor(ping.Value) : MutedBrush;
        }

        /// <summary>
        /// Rebuilds every card from scratch, so any state change is visible after one call.
        /// </summary>
        private void RenderList()
        {
            // The old cards and their handlers are discarded before rebuilding.
            DnsPanel.Children.Clear();
            var visible = _order.Where(Matches).ToList();
            // The fastest tag uses the same rule as SelectBest, but only within the visible
            // filter.
            string? fastestId = visible.FirstOrDefault(d => PingOf(d.Id) != null)?.Id;
            foreach (var d in visible) DnsPanel.Children.Add(BuildItem(d, fastestId));
            // An empty filter result shows a placeholder text.
            if (visible.Count == 0)
            {
                DnsPanel.Children.Add(new TextBlock
                {
                    Text = T("empty"),
                    Foreground = MutedBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 24, 0, 0)
                });
            }
        }

        // ساخت کارت هر DNS
        private Border BuildItem(DnsInfo d, string? fastestId)
        {
            // A card can be both selected and active; either one marks it.
            bool selected = d.Id == _selectedId;
            bool active = d.Id == _activeId;
            bool mark = selected || active;
            // The active entry is marked green; a card that is only selected is marked red.
            var circleColor = active ? GreenBrush : RedBrush;
            long? ping = PingOf(d.Id);

            // A ring acting as a radio indicator, filled with a dot when marked.
            var radio = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(2),
                BorderBrush = mark ? circleColor : RadioBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            if (mark)
            {
                radio.Child = new Ellipse
                {
                    Width = 6, Height = 6, Fill = circleColor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            // Name followed by tags for fastest, game and custom, in that order.
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = d.Name, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center });
            if (d.Id == fastestId)
                nameRow.Children.Add(MakeTag(T("tag_fastest"), WhiteBrush, BlackBrush));
            if (d.IsGame)
                nameRow.Children.Add(MakeTag(T("tag_game"), RedBrush, WhiteBrush));
            if (d.IsCustom)
                nameRow.Children.Add(MakeTag(T("tag_custom"), TagGrayBrush, WhiteBrush));

            // Shows the secondary only when present, always left to right so addresses stay
            // readable in right-to-left languages.
            var ipText = new TextBlock
            {
                Text = d.S.Length > 0 ? d.P + " · " + d.S : d.P,
                FontSize = 11,
                Foreground = MutedBrush,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = Texts.IsRtl ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0)
            };

            // میله پینگ: هرچه پینگ کمتر باشد (تا سقف 200 میلی‌ثانیه) میله بلندتر است
            double ratio = ping != null ? Math.Max(6, 100 - Math.Min(ping.Value, 200) / 2.0) : 0;
            var bar = new Grid { Height = 3, Margin = new Thickness(0, 6, 0, 0) };
            // The two star columns split the bar as ratio to 100 − ratio. Example: 40 ms gives 100
            // − 20 = 80; 200 ms or more gives 0, raised to the floor of 6; a failed ping gives 0
            // and no fill.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - ratio, GridUnitType.Star) });
            // The track spans both columns and the coloured fill sits only in the first, drawn
            // over it.
            var track = new Border { Background = TrackBrush, CornerRadius = new CornerRadius(3) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            if (ping != null)
            {
                var fill = new Border { Background = PingColor(ping.Value), CornerRadius = new CornerRadius(3) };
                Grid.SetColumn(fill, 0);
                bar.Children.Add(fill);
            }

            var info = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
            info.Children.Add(nameRow);
            info.Children.Add(ipText);
            info.Children.Add(bar);

            // Without a ping it shows a pending text during a probe round and a no-result text
            // otherwise.
            var pingText = new TextBlock
            {
                Text = ping != null ? ping.Value + " ms" : (_pinging ? T("ms_pending") : T("ms_none")),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = ping != null ? PingColor(ping.Value) : MutedBrush,
                MinWidth = 62,
                TextAlignment = TextAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Columns: radio, info filling the remaining width, ping text, and actions for custom
            // entries.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(radio, 0);
            Grid.SetColumn(info, 1);
            Grid.SetColumn(pingText, 2);
            row.Children.Add(radio);
            row.Children.Add(info);
            row.Children.Add(pingText);

            // Only custom entries can be edited or deleted.
            if (d.IsCustom)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
                actions.Children.Add(MakeMini("✎", T("edit_tip"), () => OpenEditor(d)));
                actions.Children.Add(MakeMini("✕", T("delete_tip"), () => DeleteCustom(d)));
                Grid.SetColumn(actions, 3);
                row.Children.Add(actions);
            }

            // Marked cards take the mark colour as their border.
            var item = new Border
            {
                Background = InnerBrush,
                BorderBrush = mark ? circleColor : LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(11, 10, 11, 10),
                Margin = new Thickness(0, 0, 0, 7),
                Cursor = Cursors.Hand
            };
            item.Child = row;
            item.MouseLeftButtonUp += (s, e) =>
            {
                // کلیک روی دکمه‌های داخل کارت یک انتخاب ایجاد نمی‌کند
                if (IsInside<Button>(e.OriginalSource as DependencyObject)) return;
                // A click on any part of the card except its buttons selects the entry.
                SelectDns(d);
            };
            return item;
        }

        /// <summary>
        /// Builds a small rounded label with the given colours for the name row.
        /// </summary>
        private static Border MakeTag(string text, Brush background, Brush foreground)
        {
            var border = new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = new TextBlock { Text = text, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = foreground };
            return border;
        }

        /// <summary>
        /// Builds a borderless icon button that runs the given action on click.
        /// </summary>
        private static Button MakeMini(string text, string tip, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                ToolTip = tip,
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                Foreground = MutedBrush,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 12
            };
            button.Click += (s, e) => onClick();
            return button;
        }

        /// <summary>
        /// Walks from the element up the visual tree, so a click on a button's inner text still
        /// counts as inside that button.
        /// </summary>
        private static bool IsInside<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T) return true;
                // Stops at the root, where GetParent returns null.
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Example: 15 stops at index 0, because it does not exceed 15; 50 passes 15, 30 and 45 and
        /// stops at index 3; 200 passes every bound and takes index 7, the last brush.
        /// </summary>
        private static Brush PingColor(long ms)
        {
            int i = 0;
            while (i < PingSteps.Length && ms > PingSteps[i]) i++;
            // The loop ends at most at PingSteps.Length, which is a valid index of PingBrushes.
            return PingBrushes[i];
        }


        // ---------- لاگ ----------
        private void Log(string message, LogKind kind = LogKind.Info)
        {
            // Each entry is one wrapping line: a muted timestamp followed by the message in its
            // kind's colour.
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 1, 0, 1) };
            // Uses local time with hours, minutes and seconds only.
            line.Inlines.Add(new Run($"[{DateTime.Now:HH:mm:ss}] ") { Foreground = MutedBrush });
            line.Inlines.Add(new Run(message) { Foreground = LogBrushes[kind] });
            // Oldest lines are removed from the front until the count is back at LogLimit.
            LogPanel.Children.Add(line);
            while (LogPanel.Children.Count > LogLimit) LogPanel.Children.RemoveAt(0);
            // Scrolls at Background priority so layout includes the new line before scrolling to
            // the end.
            LogScroll.Dispatcher.BeginInvoke(LogScroll.ScrollToEnd, DispatcherPriority.Background);
        }


        /// <summary>
        /// Replaces whatever the host border held with a new row of four boxes and returns them in
        /// octet order.
        /// </summary>
        private static TextBox[] CreateIpRow(Border host)
        {
            // Indices 0 to 3 hold the first to fourth octet.
            var boxes = new TextBox[4];
            // The row is forced left to right so octets keep their order in right-to-left layouts.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
            for (int i = 0; i < 4; i++)
            {
                // A dot goes between boxes only, not before the first.
                if (i > 0)
                {
                    panel.Children.Add(new TextBlock { Text = ".", Foreground = DimBrush, FontWeight = FontWeights.Black, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) });
                }
                // Three characters is the longest decimal octet; the box does not check the value
                // itself.
                boxes[i] = new TextBox
                {
                    Width = 44,
                    MaxLength = 3,
                    TextAlignment = TextAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = WhiteBrush,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(boxes[i]);
            }
            // Setting Child drops the earlier content of the host.
            host.Child = panel;
            return boxes;
        }

        private static void FillBoxes(TextBox[] boxes, string ip)
        {
            var parts = ip.Split('.', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < boxes.Length; i++) boxes[i].Text = i < parts.Length ? parts[i] : "";
        }

        /// <summary>
        /// Whitespace-only boxes count as empty, so a row of spaces is treated as no secondary.
        /// </summary>
        private static bool IsEmpty(TextBox[] boxes) => boxes.All(b => string.IsNullOrWhiteSpace(b.Text));

        /// <summary>
        /// Returns the typed address only when all four boxes hold text and the joined result
        /// parses as IPv4; otherwise it returns null.
        /// </summary>
        private static string? ReadIp(TextBox[] boxes)
        {
            // Spaces are trimmed so stray whitespace does not make a box look filled.
            var parts = boxes.Select(b => (b.Text ?? "").Trim()).ToArray();
            // Any blank octet makes the whole address invalid, rather than being filled in.
            if (parts.Any(p => p.Length == 0)) return null;
            string ip = string.Join(".", parts);
            // Returns the joined text as typed rather than the parsed address, so comparisons use
            // the user's own string.
            return IPAddress.TryParse(ip, out var addr) && addr.AddressFamily == AddressFamily.InterNetwork ? ip : null;
        }
    }
}
