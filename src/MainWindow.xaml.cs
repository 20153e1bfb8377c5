/*
 * Runs the main window of a virtual camera app. The constructor wires up preview zoom, a carousel
 * timer, worker status events and a 500 ms stats refresh, loads and re-saves settings, and then
 * calls StartOperations. StartOperations schedules a remote sync every 5 minutes, which the server
 * can retune, and an update check every 30 minutes, and runs each once when the layout loads. Both
 * share _operationsBusy, so at most one of them is in flight at a time, and both go quiet once
 * _windowClosed is set. A sync sends pending acknowledgements and then applies the banner, runs
 * commands, shows unseen announcements and may offer an update. Command results are queued and
 * sent as acknowledgements on the next sync.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Capture;
using Windows.Storage;
using Launcher = Windows.System.Launcher;
using WindowsPoint = Windows.Foundation.Point;
using TelsaTix.Media;

namespace TelsaTix;

public sealed partial class MainWindow : Window
{
    private bool _installationStatsEnabled;
    /// <summary>
    /// Reentrancy guard shared by sync and update checks: a timer tick that lands while another
    /// operation is awaiting is dropped, not queued.
    /// </summary>
    private bool _operationsBusy;
    /// <summary>
    /// Set while an announcement or update dialog is showing, so update checks and prompts don't
    /// try to open a second ContentDialog on the same XamlRoot.
    /// </summary>
    private bool _remoteDialogOpen;
    /// <summary>
    /// Set first in the Closed handler so that the catch filters below treat late exceptions as
    /// shutdown noise.
    /// </summary>
    private bool _windowClosed;
    private OperationsResponse? _operations;
    private SyncResponse? _sync;
    /// <summary>
    /// Refreshed only by a sync that actually carried acknowledgements.
    /// </summary>
    private DateTimeOffset _lastRegistration;
    /// <summary>
    /// Throttles both the timed check and sync-driven prompts; it is persisted through
    /// SaveSettings.
    /// </summary>
    private DateTimeOffset _lastUpdateCheck;
    private DispatcherQueueTimer? _operationsTimer;
    private DispatcherQueueTimer? _syncTimer;

    private StorageFile? _currentFile;
    private StorageFile? _pendingVideoFile;
    private bool _isImage;
    private bool _isDrawing;
    private bool _textPlacementMode;
    private Microsoft.UI.Xaml.Shapes.Polyline? _activeStroke;
    private bool _overlayCaptureRunning;
    private bool _isFlatAnnotationWindow;
    private bool _overlayCaptureRequested;
    private FrameworkElement? _movingAnnotation;
    private WindowsPoint _lastMovePoint;
    private int _language;
    private bool _telemetryEnabled;
    private DispatcherQueueTimer? _previewCarouselTimer;
    private int _previewCarouselIndex;

    /// <summary>
    /// Called once from the constructor after settings are loaded; the Loaded handler runs a sync
    /// and then an update check one after the other, so the busy flag set by the sync is released
    /// before the check starts.
    /// </summary>
    private void StartOperations()
    {
        _installationStatsEnabled = true;
        // Replaces _installId with whatever ClientOperations.InstallationId returns for the value
        // loaded from settings.
        _installId = ClientOperations.InstallationId(_installId);
        _syncTimer = DispatcherQueue.CreateTimer();
        _syncTimer.Interval = TimeSpan.FromMinutes(5);
        _syncTimer.Tick += async (_, _) => await SynchronizeOperationsAsync();
        _syncTimer.Start();
        _operationsTimer = DispatcherQueue.CreateTimer();
        _operationsTimer.Interval = TimeSpan.FromMinutes(30);
        _operationsTimer.Tick += async (_, _) => await CheckAutomaticUpdateAsync();
        _operationsTimer.Start();
        RootLayout.Loaded += async (_, _) =>
        {
            await SynchronizeOperationsAsync();
            await CheckAutomaticUpdateAsync();
        };
        Closed += (_, _) =>
        {
            _windowClosed = true;
            _syncTimer?.Stop();
            _operationsTimer?.Stop();
            // Cancelling makes in-flight FetchAsync or SyncAsync calls end with
            // OperationCanceledException, which the catch clauses swallow because _windowClosed is
            // already true.
            _operationsCancellation.Cancel();
        };
    }

    private async Task CheckAutomaticUpdateAsync()
    {
        // Skipped while output is running or stopping, because accepting an update closes this
        // window.
        if (_windowClosed || _operationsBusy ||
            _worker.Running || _worker.Stopping || _remoteDialogOpen) return;
        _operationsBusy = true;
        try
        {
            var operations = await ClientOperations.FetchAsync(_operationsCancellation.Token);
            var policy = operations.Config.Updates;
            // Example: with IntervalHours = 24 and a last check 10 hours ago, this returns without
            // touching the timestamp.
            if (!policy.Enabled ||
                !policy.AutomaticChecks ||
                DateTimeOffset.UtcNow - _lastUpdateCheck < TimeSpan.FromHours(policy.IntervalHours)) return;
            // The time is stored and saved before the network call, so a failed check still waits
            // a full interval before trying again.
            _lastUpdateCheck = DateTimeOffset.UtcNow;
            SaveSettings();
            var update = await RemoteServices.CheckForUpdateAsync(_operationsCancellation.Token);
            if (update is null)
                OperationsStatus.Text = $"已是最新版本（{RemoteServices.CurrentVersion()}）";
            else await OfferUpdateAsync(update);
        }
        catch (OperationCanceledException) when (_windowClosed) { }
        catch (Exception ex) when (!_windowClosed)
        {
            OperationsStatus.Text = "自动检查更新失败 · 稍后重试";
            App.Log("AutomaticUpdate", ex.ToString());
        }
        finally { _operationsBusy = false; }
    }

    private async Task SynchronizeOperationsAsync()
    {
        // _initializing keeps syncs from running before the constructor has finished loading
        // settings.
        if (_operationsBusy || _windowClosed || _initializing) return;
        _operationsBusy = true;
        try
        {
            // Snapshot of the acknowledgements sent with this request; acks created by this sync's
            // own commands are added later and go out with the next one.
            var sentAcks = _pendingAcks.ToArray();
            SyncResponse response;
            try
            {
                response = await ClientSync.SyncAsync(_installId, _channel, null,
                    _worker.Running, DriverManager.IsInstalled(), _telemetryEnabled,
                    sentAcks, _operationsCancellation.Token);
            }
            catch (DeviceBlockedException blocked)
            {
                // 设备被管理员停用：立即停止自动同步并提示用户
                _syncTimer?.Stop();
                OperationsStatus.Text = "设备已被管理员停用 · " + blocked.Message;
                App.Log("DeviceBlocked", blocked.Message);
                return;
            }
            // The window may have closed during the await. Returning here keeps the sent acks
            // pending, so they are sent again later.
            if (_windowClosed || !_installationStatsEnabled) return;
            // Removes by Id only the acks that were included in this request.
            foreach (var ack in sentAcks)
                _pendingAcks.RemoveAll(pending => pending.Id == ack.Id);
            _sync = response;
            // The sync response replaces _operations, so the banner and update logic read the same
            // config revision.
            _operations = new OperationsResponse
            {
                Revision = response.ConfigRevision,
                Config = response.Config
            };
            if (sentAcks.Length > 0) _lastRegistration = DateTimeOffset.UtcNow;
            OperationsStatus.Text =
                $"控制台已同步 · 配置 v{response.ConfigRevision} · {response.PollSeconds} 秒后再次同步";
            // 按服务端下发节奏调整后续同步间隔
            if (response.PollSeconds != (int)_syncTimer!.Interval.TotalSeconds)
                _syncTimer.Interval = TimeSpan.FromSeconds(response.PollSeconds);
            // Order matters: the banner is applied first, then commands (which add acks), then
            // announcement dialogs, and the update prompt runs only after those dialogs have
            // closed.
            ApplyAdvertisement();
            await ExecuteRemoteCommandsAsync(response.Commands);
            await ShowAnnouncementsAsync(response.Announcements);
            await HandleUpdateAsync(response);
            await ShowAdvertisementIfNeededAsync();
        }
        catch (Exception ex) when (!_windowClosed)
        {
            // Clearing _operations makes ApplyAdvertisement hide the banner while the service is
            // unreachable.
            _operations = null;
            ApplyAdvertisement();
            OperationsStatus.Text = "远程服务连接失败 · 稍后自动重试";
            App.Log("Sync", ex.ToString());
        }
        catch (OperationCanceledException) when (_windowClosed) { }
        finally { _operationsBusy = false; }
    }

    /// <summary>
    /// Commands run one at a time in server order, and each result is queued as an acknowledgement
    /// for the next sync.
    /// </summary>
    private async Task ExecuteRemoteCommandsAsync(
        IReadOnlyList<SyncCommand> commands)
    {
        foreach (var command in commands)
        {
            if (_windowClosed) return;
            var (result, message) = await HandleRemoteCommandAsync(command);
            _pendingAcks.Add(new SyncAck(command.Id, result, message));
            App.Log("RemoteCommand", $"{command.Command} -> {result} {message}");
        }
    }

    /// <summary>
    /// Example: opacity 50 gives 0.5, opacity 5 clamps to 0.1, and size 120 clamps to 96. An empty
    /// text hides the watermark.
    /// </summary>
    private void ApplyWatermark(
        string text,
        string position,
        double opacity,
        double size)
    {
        WatermarkText.Text = text;
        WatermarkText.FontSize = Math.Clamp(size, 8, 96);
        WatermarkText.Opacity = Math.Clamp(opacity / 100, 0.1, 1);
        WatermarkText.Visibility = text.Length == 0 ? Visibility.Collapsed :
            Visibility.Visible;
        // Any position other than the two left values aligns right, and any other than the two top
        // values aligns bottom, so an unknown value lands bottom-right.
        WatermarkText.HorizontalAlignment = position is "top-left" or
            "bottom-left" ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        WatermarkText.VerticalAlignment = position is "top-left" or
            "top-right" ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        // Asks for the annotation overlay to be captured again after the watermark changes.
        RequestAnnotationOverlayCapture();
    }

    private async Task ShowAnnouncementsAsync(
        IReadOnlyList<SyncAnnouncement> announcements)
    {
        foreach (var announcement in announcements)
        {
            if (_windowClosed) return;
            // HashSet.Add returns false for an Id already in the set, so each announcement is
            // shown at most once per set contents.
            if (!_seenAnnouncements.Add(announcement.Id)) continue;
            OperationsStatus.Text =
                $"{Localize(announcement.Level)}通知："
                + Localize(announcement.Title);
            var dialog = new ContentDialog
            {
                XamlRoot = RootLayout.XamlRoot,
                Title = Localize(announcement.Title),
                Content = Localize(announcement.Body),
                CloseButtonText = Localize("关闭")
            };
            _remoteDialogOpen = true;
            // A dialog failure is swallowed only after the window has closed; otherwise it
            // propagates to the sync's catch.
            try { await dialog.ShowAsync(); }
            catch (Exception) when (_windowClosed) { return; }
            finally { _remoteDialogOpen = false; }
        }
    }

    /// <summary>
    /// Forced updates bypass the AutomaticChecks switch and the interval, but not Enabled, a busy
    /// worker, an open dialog or a version that was already prompted.
    /// </summary>
    private async Task HandleUpdateAsync(SyncResponse response)
    {
        var policy = response.Config.Updates;
        if (!policy.Enabled) return;
        if (response.Update is null) return;
        if (!response.Update.Forced && !policy.AutomaticChecks) return;
        if (_worker.Running || _worker.Stopping || _remoteDialogOpen) return;
        // Matching the last prompted version stops repeated prompts for the same release, even
        // when it is forced.
        if (response.Update.Version == _lastUpdatePrompt) return;
        if (!response.Update.Forced &&
            DateTimeOffset.UtcNow - _lastUpdateCheck < TimeSpan.FromHours(policy.IntervalHours)) return;
        _lastUpdateCheck = DateTimeOffset.UtcNow;
        _lastUpdatePrompt = response.Update.Version;
        SaveSettings();
        await OfferUpdateAsync(ToManifest(response.Update));
    }

    /// <summary>
    /// A null Notes becomes an empty string, so the dialog text never prints a null.
    /// </summary>
    private static UpdateManifest ToManifest(SyncUpdate update) =>
        new()
        {
            Version = update.Version,
            Url = update.Url,
            Sha256 = update.Sha256,
            Notes = update.Notes ?? ""
        };

    /// <summary>
    /// Writes an indented JSON snapshot of runtime state into the driver deploy directory,
    /// replacing any earlier file, and returns its path.
    /// </summary>
    private async Task<string> WriteDiagnosticsAsync()
    {
        var path = Path.Combine(DriverManager.DeployDirectory, "remote-diagnostics.json");
        var payload = new
        {
            GeneratedUtc = DateTimeOffset.UtcNow,
            Version = RemoteServices.CurrentVersion().ToString(),
            OperatingSystem = RuntimeInformation.OSDescription,
            OperatingSystemVersion = Environment.OSVersion.VersionString,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            Channel = _channel,
            DriverInstalled = DriverManager.IsInstalled(),
            MediaKind = _currentFile is null ? "None" : _isImage ? "Image" : "Video",
            OutputRunning = _worker.Running,
            PreviewMode = PreviewModeCombo.SelectedIndex,
            Fps = Math.Round(_worker.Fps, 2),
            DriverStatus = DriverStatus.Text,
        };
        await File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        return path;
    }

    private string RunningText() => _worker.Running ? "运行中" :
        _worker.Stopping ? "正在停止" : "已停止";

    /// <summary>
    /// Does nothing without a loaded file. Otherwise it waits for the worker to stop before the
    /// preview and output start again.
    /// </summary>
    private async Task ReloadCurrentMediaAsync()
    {
        if (_currentFile is null) return;
        await _worker.StopAsync();
        StatusText.Text = "正在重新加载素材…";
        ShowPreview();
        StartOutput();
    }

    /// <summary>
    /// Returns an empty string when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string TextValue(SyncCommand command, string key) =>
        command.Payload.TryGetValue(key, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Returns null, instead of false, when the key is missing or not a JSON boolean, so callers
    /// can tell "not sent" apart from false.
    /// </summary>
    private static bool? FlagValue(SyncCommand command, string key) =>
        command.Payload.TryGetValue(key, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Returns null when the key is missing or not a JSON number.
    /// </summary>
    private static double? NumberValue(SyncCommand command, string key) =>
        command.Payload.TryGetValue(key, out var value) &&
        value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    /// <summary>
    /// Example: Truncate("abcdef", 4) gives "abcd"; strings at or under max come back unchanged.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>
    /// The banner shows only when a config is present and the banner reports itself active for the
    /// current UTC time and the client country code; the link button also needs a non-empty link.
    /// </summary>
    private void ApplyAdvertisement()
    {
        var advertisement = _operations?.Config.Banner;
        var active = advertisement is not null &&
            advertisement.IsActive(DateTimeOffset.UtcNow,
                ClientOperations.CountryCode);
        AdvertisementBar.Visibility = active
            ? Visibility.Visible : Visibility.Collapsed;
        if (!active) return;
        AdvertisementTitle.Text = advertisement!.Title;
        AdvertisementBody.Text = advertisement.Body;
        AdvertisementLink.Visibility = advertisement.Link.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only the primary button continues. Closing the dialog, or the window closing during it,
    /// returns without downloading.
    /// </summary>
    private async Task OfferUpdateAsync(UpdateManifest manifest)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = Localize("发现新版本"),
            Content = $"{Localize("当前版本")} {RemoteServices.CurrentVersion()}，{Localize("最新版本")} {manifest.Version}。\n\n校验值：{manifest.Sha256}\n\n{manifest.Notes}",
            PrimaryButtonText = Localize("下载并安装"),
            CloseButtonText = Localize("稍后")
        };
        _remoteDialogOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
        }
        catch (Exception) when (_windowClosed) { return; }
        finally { _remoteDialogOpen = false; }
        // Progress<T> reports on the context it was created on, here the UI thread. Integer
        // division floors the value: 5,000,000 bytes shows as 4 MB.
        var progress = new Progress<long>(bytes => OperationsStatus.Text = $"已下载 {bytes / 1_048_576} MB");
        var package = await RemoteServices.DownloadUpdateAsync(manifest, progress);
        OperationsStatus.Text = "已校验 SHA-256，正在安装...";
        // After the installer is launched, the short delay precedes Close, which runs the Closed
        // handlers that stop timers and the worker.
        RemoteServices.LaunchInstaller(package);
        await Task.Delay(500);
        Close();
    }

    /// <summary>
    /// The async void handler catches every exception and reports it in StatusText.
    /// </summary>
    private async void AdvertisementLink_Click(object sender,
        RoutedEventArgs e)
    {
        try
        {
            if (_operations is not null) await OpenAdvertisementAsync(_operations.Config.Banner.Link);
        }
        catch (Exception ex)
        {
            StatusText.Text = "广告链接打开失败：" + ex.Message;
            App.Log("Advertisement", ex.ToString());
        }
    }

    private async void VisitWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Launcher.LaunchUriAsync(ClientEndpoints.BaseUri);
        }
        catch (Exception ex)
        {
            StatusText.Text = Localize("访问失败") + "：" + ex.Message;
            App.Log("VisitWebsite", ex.ToString());
        }
    }

    /// <summary>
    /// The Uri constructor throws on relative or malformed links. Only https and msteams schemes
    /// get through.
    /// </summary>
    private static async Task OpenAdvertisementAsync(string link)
    {
        var advertisementUri = new Uri(link);
        var scheme = advertisementUri.Scheme.ToLowerInvariant();
        if (scheme is not ("https" or "msteams"))
            throw new InvalidOperationException("只允许打开 HTTPS 或 Teams 链接");
        var launched = await Launcher.LaunchUriAsync(advertisementUri);
        // If no app handled the link, an https link returns quietly while an msteams link throws.
        if (launched) return;
        if (scheme != "https") throw new InvalidOperationException("目标链接未注册可处理应用");
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelsaTix", "settings.json");
    private string _channel = "stable";
    private string _installId = "";
    private string _lastUpdatePrompt = "";
    /// <summary>
    /// Announcement Ids that have already been shown; checked in ShowAnnouncementsAsync.
    /// </summary>
    private readonly HashSet<int> _seenAnnouncements = [];
    private Dictionary<string, DateTimeOffset> _popupHistory = [];
    /// <summary>
    /// Command results waiting to be sent; entries leave only after a sync that included them
    /// succeeds.
    /// </summary>
    private readonly List<SyncAck> _pendingAcks = [];
    /// <summary>
    /// One token source shared by every remote call; it is cancelled once, on close.
    /// </summary>
    private readonly CancellationTokenSource _operationsCancellation = new();
    private readonly StreamWorker _worker = new();
    private List<StorageFile> _currentImages = [];
    private readonly Stack<FrameworkElement> _annotationUndo = new();
    /// <summary>
    /// Stays true until LoadSettings has finished, which blocks syncs during startup.
    /// </summary>
    private bool _initializing = true;
    private readonly Stopwatch _previewCarouselClock = new();

    /// <summary>
    /// Order is deliberate: settings load before _initializing is cleared and saved back, and
    /// remote operations start last.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        SystemBackdrop = new MicaBackdrop();
        Title = "QVCam Studio · Virtual Camera";
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1100, 760));
        try
        {
            // A missing or unreadable icon is ignored so the window still opens.
            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "app.ico"));
        }
        catch { }
        PreviewZoomSlider.ValueChanged += (_, _) =>
        {
            ApplyPreviewZoom();
            _worker.SetZoom(PreviewZoomSlider.Value);
        };
        ApplyPreviewZoom();
        ApplyPreviewMode();
        _previewCarouselTimer = DispatcherQueue.CreateTimer();
        _previewCarouselTimer.Interval = TimeSpan.FromMilliseconds(100);
        _previewCarouselTimer.Tick += (_, _) => TickPreviewCarousel();
        // Worker events are marshalled to the UI thread through TryEnqueue before they touch
        // controls.
        _worker.StatusChanged += text => DispatcherQueue.TryEnqueue(() => StatusText.Text = Localize(text));
        _worker.StateChanged += () => DispatcherQueue.TryEnqueue(ApplyOutputControls);
        // Refreshes the buttons and frame counter every 500 ms even without state events.
        var statsTimer = DispatcherQueue.CreateTimer();
        statsTimer.Interval = TimeSpan.FromMilliseconds(500);
        statsTimer.Tick += (_, _) => ApplyOutputControls();
        statsTimer.Start();
        LoadSettings();
        _initializing = false;
        SaveSettings();
        RefreshDriverStatus();
        StartOperations();
        // This second Closed handler waits for the worker to stop before disposing it and saving
        // settings.
        Closed += async (_, _) =>
        {
            await _worker.StopAsync();
            _worker.Dispose();
            SaveSettings();
        };
    }

    /// <summary>
    /// Start is enabled only when fully idle, and Stop only when running and not already stopping.
    /// The dot is darker green while running, and the frame counter is blank otherwise.
    /// </summary>
    private void ApplyOutputControls()
    {
        var running = _worker.Running;
        var stopping = _worker.Stopping;
        StartButton.IsEnabled = !running && !stopping;
        StopButton.IsEnabled = running && !stopping;
        HeaderStateText.Text = Localize(stopping ? "正在停止输出" : running ? "输出中" : "就绪");
        HeaderStateDot.Fill = new SolidColorBrush(running
            ? global::Windows.UI.Color.FromArgb(255, 0x35, 0xA8, 0x6F)
            : global::Windows.UI.Color.FromArgb(255, 0x70, 0xD6, 0xA2));
        FrameCounter.Text = running ? $"{_worker.Frames} 帧 · {_worker.Fps:F1} FPS · 滤镜取帧 {_worker.WantSignals}" : "";
    }
}
