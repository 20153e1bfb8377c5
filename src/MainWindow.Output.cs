/*
 * Handles the main window's preview viewport, zoom buttons, media caption, output start and stop,
 * driver install and uninstall, update checks and saved settings. The chosen media (_currentFile,
 * _isImage, _currentImages) and the current control values are handed to _worker.Start, and the
 * button states are refreshed through ApplyOutputControls after every start or stop attempt.
 * Settings are written as JSON to SettingsPath by SaveSettings and read back into the controls by
 * LoadSettings. SaveSettings does nothing while _initializing is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using TelsaTix.Media;
using Windows.Graphics.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using WinBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WinColors = Microsoft.UI.Colors;

namespace TelsaTix;

public sealed partial class MainWindow
{
    private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A new clip rectangle matching the new size is set on every resize, so zoomed preview
        // content is not drawn past the viewport edges. The overlay capture is then requested
        // again because the visible area has changed.
        PreviewViewport.Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height)
        };
        RequestAnnotationOverlayCapture();
    }

    /// <summary>
    /// Moves down by one StepFrequency and never goes below Minimum. For example, with a minimum of
    /// 0.5 and a step of 0.1, a value of 0.55 becomes 0.5.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => PreviewZoomSlider.Value = Math.Max(PreviewZoomSlider.Minimum, PreviewZoomSlider.Value - PreviewZoomSlider.StepFrequency);

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => PreviewZoomSlider.Value = Math.Min(PreviewZoomSlider.Maximum, PreviewZoomSlider.Value + PreviewZoomSlider.StepFrequency);

    /// <summary>
    /// Sets the zoom back to 1, the unscaled view.
    /// </summary>
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => PreviewZoomSlider.Value = 1;

    private void UpdateMediaInfo()
    {
        // Only two or more images get the slideshow caption. A single image falls through to the
        // file-name caption.
        if (_isImage && _currentImages.Count > 1)
        {
            NowPlayingTitle.Text = $"多图轮播 · {_currentImages.Count} 张 · 每 {GetSlideSec()} 秒切换";
            NowPlayingSubtitle.Text = "摄像头设备名：Unity Video Capture";
            return;
        }
        NowPlayingTitle.Text = _currentFile?.Name ?? "尚未选择媒体";
        NowPlayingSubtitle.Text = _isImage ? "图片 · 摄像头持续输出该画面" : "视频 · 按原速输出到摄像头";
    }

    // 幻灯片切换间隔（秒），限制在 1~60
    private int GetSlideSec()
    {
        // Empty or non-numeric text gives 5. Numbers are clamped, so "0" gives 1 and "90" gives
        // 60.
        if (!int.TryParse(SlideSecBox.Text, out var v)) return 5;
        return Math.Clamp(v, 1, 60);
    }

    private void StartOutput()
    {
        // Refuses to start while the previous stop is still running, so a new run cannot overlap
        // the worker's shutdown.
        if (_worker.Stopping)
        {
            StatusText.Text = "正在停止上一轮输出，请稍候";
            return;
        }
        if (_currentFile == null) { StatusText.Text = "请先选择图片或视频"; return; }
        if (!DriverManager.IsInstalled())
        {
            StatusText.Text = "虚拟摄像头驱动未安装，请先安装驱动";
            return;
        }
        string? singlePath = null;
        string[]? framePaths = null;
        if (_isImage)
            framePaths = _currentImages.Count > 0 ? _currentImages.Select(f => f.Path).ToArray() : [_currentFile.Path];
        else
            singlePath = _currentFile.Path;
        // When Start returns false, the controls are still refreshed, but the status text is left
        // as it was.
        if (!_worker.Start(singlePath, framePaths, LoopToggle.IsOn,
            MirrorCheck.IsChecked == true, GetSlideSec(), PreviewZoomSlider.Value))
        {
            ApplyOutputControls();
            return;
        }
        ApplyOutputControls();
        StatusText.Text = (_isImage
            ? (_currentImages.Count > 1 ? $"正在输出多图轮播（{_currentImages.Count} 张）" : "正在输出图片")
            : "正在输出视频") + " · 对方软件里选择「Unity Video Capture」";
    }

    public void AutoStart(string mediaPath)
    {
        try
        {
            // Waits synchronously on the asynchronous file lookup. A missing or unreadable path
            // ends up in the catch block, and its message is shown. The file extension decides
            // between image and video.
            _currentFile = StorageFile.GetFileFromPathAsync(mediaPath).GetAwaiter().GetResult();
            var ext = System.IO.Path.GetExtension(_currentFile.Name);
            _isImage = ImageExtensions.Contains(ext);
            ShowPreview();
            UpdateMediaInfo();
            // StartOutput is queued on the dispatcher rather than called directly, so its driver
            // and stopping checks run after this method returns.
            DispatcherQueue.TryEnqueue(() => StartOutput());
        }
        catch (Exception ex)
        {
            StatusText.Text = "自动推流失败：" + ex.Message;
        }
    }

    private void StartOutput_Click(object sender, RoutedEventArgs e) => StartOutput();

    private async void PickCamera_Click(object sender, RoutedEventArgs e)
    {
        if (!CanStartLiveSource()) return;
        try
        {
            StatusText.Text = "正在打开摄像头…";
            // Opening blocks until the camera streams, so it runs off the UI thread.
            var source = await Task.Run(MediaFrameSource.OpenCamera);
            StartLiveSource(source, "摄像头", "摄像头 · 实时输出到摄像头设备");
        }
        catch (Exception ex)
        {
            App.Log("Camera", ex.ToString());
            StatusText.Text = "摄像头打开失败：" + ex.Message;
        }
    }

    private async void PickWindow_Click(object sender, RoutedEventArgs e)
    {
        if (!CanStartLiveSource()) return;
        try
        {
            // Like the file picker, the capture picker needs this window as its owner.
            var picker = new GraphicsCapturePicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var item = await picker.PickSingleItemAsync();
            // A cancelled pick changes nothing.
            if (item is null) return;
            var source = await Task.Run(() => MediaFrameSource.OpenWindow(item));
            StartLiveSource(source, item.DisplayName, "窗口 · 实时输出到摄像头设备");
        }
        catch (Exception ex)
        {
            App.Log("WindowCapture", ex.ToString());
            StatusText.Text = "窗口捕获失败：" + ex.Message;
        }
    }

    /// <summary>The same refusals as StartOutput, for a camera or window source.</summary>
    private bool CanStartLiveSource()
    {
        if (_worker.Stopping)
        {
            StatusText.Text = "正在停止上一轮输出，请稍候";
            return false;
        }
        if (!DriverManager.IsInstalled())
        {
            StatusText.Text = "虚拟摄像头驱动未安装，请先安装驱动";
            return false;
        }
        return true;
    }

    private void StartLiveSource(MediaFrameSource source, string title, string subtitle)
    {
        if (!_worker.StartLive(source, MirrorCheck.IsChecked == true, PreviewZoomSlider.Value))
        {
            source.Dispose();
            ApplyOutputControls();
            return;
        }
        ApplyOutputControls();
        NowPlayingTitle.Text = title;
        NowPlayingSubtitle.Text = subtitle;
        StatusText.Text = "正在输出" + title + " · 对方软件里选择「Unity Video Capture」";
    }

    private void Mirror_Click(object sender, RoutedEventArgs e) => ApplyOutputOptions();

    private void Loop_Toggled(object sender, RoutedEventArgs e) => ApplyOutputOptions();

    private void SlideSecBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyOutputOptions();

    /// <summary>
    /// Pushes mirror, loop and slide time to a running worker, as set_display_options does, and
    /// saves them.
    /// </summary>
    private void ApplyOutputOptions()
    {
        if (_worker.Running) _worker.UpdateOptions(LoopToggle.IsOn, MirrorCheck.IsChecked == true, GetSlideSec());
        SaveSettings();
    }

    private async void StopOutput_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a stop is in progress. The finally block refreshes the controls
        // whether the stop succeeded or threw.
        if (_worker.Stopping) return;
        try
        {
            StatusText.Text = "正在停止输出…";
            await _worker.StopAsync();
            StatusText.Text = "已停止输出";
        }
        catch (Exception ex)
        {
            App.Log("StopOutput", ex.ToString());
            StatusText.Text = "停止输出失败：" + ex.Message;
        }
        finally { ApplyOutputControls(); }
    }

    private void InstallDriver_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Driver status is refreshed only after a successful install. On an exception, only
            // the failure message changes.
            DriverManager.Install();
            RefreshDriverStatus();
            StatusText.Text = "驱动安装完成，系统已出现摄像头「Unity Video Capture」";
        }
        catch (Exception ex)
        {
            StatusText.Text = "安装失败：" + ex.Message;
        }
    }

    private void UninstallDriver_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DriverManager.Uninstall();
            RefreshDriverStatus();
            StatusText.Text = "驱动已卸载，虚拟摄像头已从系统移除";
        }
        catch (Exception ex)
        {
            StatusText.Text = "卸载失败：" + ex.Message;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole check, so repeated clicks cannot start
        // overlapping checks. The finally block re-enables it even on the early return.
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            StatusText.Text = "正在检查更新…";
            var operations = await ClientOperations.FetchAsync(_operationsCancellation.Token);
            // The remote config is checked first. When updates are disabled, CheckForUpdateAsync
            // is never called. A null manifest means no newer version was found.
            if (!operations.Config.Updates.Enabled)
            {
                StatusText.Text = "管理员已暂停版本更新";
                return;
            }
            var manifest = await RemoteServices.CheckForUpdateAsync();
            if (manifest == null) StatusText.Text = $"当前已是最新版本（{RemoteServices.CurrentVersion()}）";
            else await OfferUpdateAsync(manifest);
        }
        catch (Exception ex)
        {
            App.Log("Update", ex.ToString());
            StatusText.Text = "检查更新失败：" + ex.Message;
        }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }

    // ===== 设置持久化 =====
    private void SaveSettings()
    {
        // Returns at once while _initializing is set.
        if (_initializing) return;
        try
        {
            var s = new AppSettings
            {
                LastMedia = _currentFile?.Path,
                Loop = LoopToggle.IsOn,
                Mirror = MirrorCheck.IsChecked == true,
                SlideSec = GetSlideSec(),
                Theme = ThemeCombo.SelectedIndex,
                PreviewMode = PreviewModeCombo.SelectedIndex,
                Zoom = PreviewZoomSlider.Value,
                Language = _language,
                LastUpdateCheck = _lastUpdateCheck,
                PopupHistory = _popupHistory
            };
            // The folder is created first so that the write has a directory to go into. Any
            // exception during saving is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s));
        }
        catch { /* 设置保存失败不影响主功能 */ }
    }

    private void LoadSettings()
    {
        try
        {
            // With no file, the first-run defaults of AppSettings fill the controls. A JSON null
            // makes Deserialize return null, and the controls are left untouched.
            var s = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))
                : new AppSettings();
            if (s == null) return;
            LoopToggle.IsOn = s.Loop;
            MirrorCheck.IsChecked = s.Mirror;
            SlideSecBox.Text = s.SlideSec.ToString();
            // Out-of-range stored values are clamped, so a Zoom of 3 becomes 2 and a Theme of 5
            // becomes 2. SlideSec is not clamped here, but GetSlideSec clamps it whenever it is
            // read.
            ThemeCombo.SelectedIndex = Math.Clamp(s.Theme, 0, 2);
            PreviewModeCombo.SelectedIndex = Math.Clamp(s.PreviewMode, 0, 2);
            PreviewZoomSlider.Value = Math.Clamp(s.Zoom, 0.5, 2);
            _lastUpdateCheck = s.LastUpdateCheck;
            _popupHistory = s.PopupHistory ?? new();
            SetLanguage(s.Language);
            // Last media is restored only if the file still exists, and it is previewed without
            // starting output. An exception at any step stops the rest of the restore, but
            // assignments already made stay in place.
            if (!string.IsNullOrEmpty(s.LastMedia) && File.Exists(s.LastMedia))
            {
                _currentFile = StorageFile.GetFileFromPathAsync(s.LastMedia).GetAwaiter().GetResult();
                var ext = System.IO.Path.GetExtension(_currentFile.Name);
                _isImage = ImageExtensions.Contains(ext);
                ShowPreview();
                UpdateMediaInfo();
            }
        }
        catch { /* 读取失败就走默认值 */ }
    }
}
