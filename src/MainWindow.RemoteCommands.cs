/*
 * Loads media through the file picker, places text notes on the annotation canvas, and runs
 * commands from the console. Remote commands drive the same controls, output worker and saved
 * settings as local clicks, so each command also changes what the window shows. Every command ends
 * with a status of "ok", "ignored" or "failed" and a short summary. Commands that would disturb
 * output are refused while the worker is running or stopping.
 */
using TelsaTix.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TelsaTix;

public sealed partial class MainWindow : Window
{
    private async void OpenFilesButton_Click(object sender, RoutedEventArgs e)
    {
        // A desktop WinUI picker needs an owner window handle, so the picker is tied to this
        // window before it is shown.
        FileOpenPicker picker = new();
        foreach (string ext in ImageExtensions) picker.FileTypeFilter.Add(ext);
        foreach (string ext in VideoExtensions) picker.FileTypeFilter.Add(ext);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        IReadOnlyList<StorageFile> picked = await picker.PickMultipleFilesAsync();
        // A cancelled picker returns null or an empty list, and both leave the loaded media as it
        // is.
        if (picked is { Count: > 0 }) LoadMediaFiles(picked, true);
    }

    private async Task AddTextAnnotationAsync(Point position)
    {
        TextBox input = new() { PlaceholderText = "输入标注文字", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinWidth = 260 };
        ContentDialog dialog = new()
        {
            Title = T("添加文字标注", "Add text annotation", "テキスト注釈を追加"),
            Content = input,
            PrimaryButtonText = T("添加", "Add", "追加"),
            CloseButtonText = T("取消", "Cancel", "キャンセル"),
            XamlRoot = RootLayout.XamlRoot
        };
        // A cancelled dialog or text that is only whitespace leaves the canvas unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(input.Text)) return;

        // The font size is four times the pen size, but never below 14: a pen size of 3 gives 14
        // and 5 gives 20. The wrap width is the room left right of the click minus a 12 pixel
        // margin, but never below 120: a click at X 700 on an 800 wide canvas gives 88, so 120 is
        // used.
        TextBlock text = new()
        {
            Text = input.Text.Trim(), Foreground = GetAnnotationBrush(),
            FontSize = Math.Max(14, PenSizeSlider.Value * 4), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = Math.Max(120, AnnotationCanvas.ActualWidth - position.X - 12)
        };
        AnnotationCanvas.Children.Add(text);
        // The note is pushed onto the undo stack and the undo button is enabled, so the newest
        // note can be taken off first.
        _annotationUndo.Push(text);
        UndoAnnotationButton.IsEnabled = true;
        // Negative positions are clamped to zero so the note never starts outside the canvas.
        Canvas.SetLeft(text, Math.Max(0, position.X));
        Canvas.SetTop(text, Math.Max(0, position.Y));
        // The capture is requested only after the note has been positioned, so it sees the note
        // where it belongs.
        RequestAnnotationOverlayCapture();
        StatusText.Text = "文字标注已添加";
    }

    /// <summary>
    /// Returns a pair of status and summary for the console. Any exception thrown while the window
    /// is open becomes a "failed" result. Once the window is closed the filter no longer matches,
    /// and the exception passes to the caller.
    /// </summary>
    private async Task<(string, string)> HandleRemoteCommandAsync(SyncCommand command)
    {
        string status;
        string summary;
        try
        {
            switch (command.Command)
            {
                case "start_output":
                    if (_currentFile is null)
                    {
                        status = "failed"; summary = "客户端尚未选择素材";
                    }
                    else if (_worker.Running || _worker.Stopping)
                    {
                        status = "ignored"; summary = "已经在输出";
                    }
                    else
                    {
                        StartOutput();
                        // Success is judged by reading the worker state after StartOutput returns:
                        // if the worker is not running, the start is reported as failed.
                        status = _worker.Running ? "ok" : "failed";
                        summary = _worker.Running ? "已开始输出" : "启动输出失败";
                    }
                    break;
                case "stop_output":
                    if (!_worker.Running && !_worker.Stopping)
                    {
                        status = "ignored"; summary = "当前没有在输出";
                    }
                    else
                    {
                        // The worker is awaited until it has fully stopped, and the output
                        // controls are refreshed afterwards so the buttons match the stopped
                        // state.
                        StatusText.Text = "后台请求停止摄像头输出…"; await _worker.StopAsync(); ApplyOutputControls(); status = "ok"; summary = "输出已停止";
                    }
                    break;
                case "check_update":
                    // While another dialog is open, the check is skipped rather than showing a
                    // second dialog over it.
                    if (_remoteDialogOpen)
                    {
                        status = "ignored"; summary = "正在显示其他对话框";
                    }
                    else
                    {
                        UpdateManifest? update = await RemoteServices.CheckForUpdateAsync(_operationsCancellation.Token);
                        if (update == null) { StatusText.Text = $"后台检查完成，当前已是最新版本（{RemoteServices.CurrentVersion()}）"; status = "ok"; summary = "已是最新版本"; }
                        else { await OfferUpdateAsync(update); status = "ok"; summary = $"已提示更新 {update.Version}"; }
                    }
                    break;
                case "force_update":
                    {
                        string requested = TextValue(command, "version");
                        // With a requested version, the update service is asked again and the
                        // version must match exactly: a request for "2.1" when the service offers
                        // "2.2" is ignored. Without one, the update already held by the sync state
                        // is used. If there is none, the command is ignored.
                        UpdateManifest? candidate = requested.Length > 0
                            ? await RemoteServices.CheckForUpdateAsync(_operationsCancellation.Token)
                            : _sync?.Update == null ? null : ToManifest(_sync.Update);
                        if (candidate == null || (requested.Length > 0 && candidate.Version != requested)) { status = "ignored"; summary = "没有匹配的目标版本"; break; }
                        // An update is never offered while output is running or stopping.
                        if (_worker.Running || _worker.Stopping) { status = "ignored"; summary = "正在输出，稍后自动更新"; break; }
                        await OfferUpdateAsync(candidate);
                        status = "ok"; summary = $"已提示强制更新 {candidate.Version}";
                    }
                    break;
                case "show_notice":
                    {
                        // The title is cut to 120 characters and the body to 2000. An empty title
                        // falls back to a fixed one.
                        string noticeTitle = Truncate(TextValue(command, "title"), 120);
                        string noticeBody = Truncate(TextValue(command, "body"), 2000);
                        // A dialog cannot be shown before the window has a XamlRoot, so the notice
                        // is dropped instead.
                        if (RootLayout.XamlRoot == null) { status = "ignored"; summary = "窗口未就绪"; break; }
                        ContentDialog notice = new()
                        {
                            Title = noticeTitle.Length > 0 ? noticeTitle : "QVCam 通知",
                            Content = noticeBody,
                            CloseButtonText = "关闭",
                            XamlRoot = RootLayout.XamlRoot
                        };
                        await notice.ShowAsync();
                        status = "ok"; summary = "通知已展示";
                    }
                    break;
                case "clear_annotations":
                    // Runs the same handler as the clear button, so remote and local clearing
                    // behave alike.
                    ClearAnnotations_Click(this, new RoutedEventArgs());
                    status = "ok";
                    summary = "标注已清除";
                    break;
                case "set_media_source":
                    (status, summary) = await LoadRemoteMediaAsync(command);
                    break;
                case "set_display_options":
                    {
                        List<string> changes = new();
                        bool? mirror = FlagValue(command, "mirror");
                        // Each option is applied only when supplied and different from the current
                        // value, so the list of changes also tells whether anything changed at
                        // all.
                        if (mirror != null && MirrorCheck.IsChecked != mirror)
                        {
                            MirrorCheck.IsChecked = mirror;
                            changes.Add(mirror == true ? "开启镜像" : "关闭镜像");
                        }

                        bool? loop = FlagValue(command, "loop");
                        if (loop != null && LoopToggle.IsOn != loop.Value)
                        {
                            LoopToggle.IsOn = loop.Value;
                            changes.Add(loop.Value ? "开启循环" : "关闭循环");
                        }

                        double? slideSeconds = NumberValue(command, "slide_seconds");
                        if (slideSeconds != null)
                        {
                            // The value is rounded and then clamped to 1 through 60 seconds. 0.4
                            // becomes 1 and 75 becomes 60. Math.Round rounds halves to even, so
                            // 2.5 becomes 2 and 7.5 becomes 8.
                            int normalized = (int)Math.Clamp(Math.Round(slideSeconds.Value), 1, 60);
                            if (GetSlideSec() != normalized)
                            {
                                SlideSecBox.Text = normalized.ToString();
                                changes.Add($"轮播 {normalized} 秒");
                            }
                        }

                        double? zoom = NumberValue(command, "zoom");
                        if (zoom != null && Math.Abs(PreviewZoomSlider.Value - zoom.Value) > 0.001)
                        {
                            PreviewZoomSlider.Value = zoom.Value;
                            changes.Add($"缩放 {zoom.Value:P0}");
                        }

                        // The change labels double as markers here: only mirror, loop and slide
                        // changes are pushed to a running worker, while a zoom change alone is
                        // not.
                        if (_worker.Running && changes.Any(value => value.StartsWith("开启镜像", StringComparison.Ordinal) ||
                            value.StartsWith("关闭镜像", StringComparison.Ordinal) ||
                            value.StartsWith("开启循环", StringComparison.Ordinal) ||
                            value.StartsWith("关闭循环", StringComparison.Ordinal) ||
                            value.StartsWith("轮播 ", StringComparison.Ordinal)))
                        {
                            _worker.UpdateOptions(LoopToggle.IsOn, MirrorCheck.IsChecked == true, GetSlideSec());
                        }
                        // Settings are saved even when nothing changed.
                        SaveSettings();
                        if (changes.Count == 0)
                        {
                            status = "ignored";
                            summary = "参数与当前设置一致";
                        }
                        else
                        {
                            status = "ok";
                            summary = string.Join("；", changes);
                        }
                        break;
                    }
                case "watermark":
                    {
                        string watermarkText = Truncate(TextValue(command, "text"), 120);
                        string position = TextValue(command, "position");
                        // A missing opacity defaults to 60 and a missing size to 24. An empty text
                        // gives the "cleared" summary.
                        double opacity = NumberValue(command, "opacity") ?? 60;
                        double size = NumberValue(command, "size") ?? 24;
                        ApplyWatermark(watermarkText, position, opacity, size);
                        status = "ok";
                        summary = watermarkText.Length == 0 ? "已清除水印" : "水印已应用";
                        break;
                    }
                case "open_settings":
                    Activate();
                    StatusText.Text = "管理员已打开设置面板";
                    status = "ok"; summary = "已打开设置";
                    break;
                case "export_diagnostics":
                    {
                        // Only the file name of the written diagnostics goes into the summary.
                        string path = await WriteDiagnosticsAsync();
                        status = "ok"; summary = $"诊断已导出：{Path.GetFileName(path)}";
                        break;
                    }
                case "reload_assets":
                    {
                        // A reload needs loaded media and an idle worker; otherwise the command is
                        // ignored.
                        if (_currentFile is null) { status = "ignored"; summary = "没有可重新加载的素材"; break; }
                        if (_worker.Running || _worker.Stopping) { status = "ignored"; summary = "正在输出，稍后重试"; break; }
                        await ReloadCurrentMediaAsync();
                        status = "ok"; summary = "素材已重新加载";
                        break;
                    }
                case "restart_app":
                    {
                        App.Log("RemoteCommand", "控制台请求重启应用");
                        // Settings are saved and output is stopped before the new instance is
                        // launched, so it starts with the current values and a released output.
                        SaveSettings();
                        await _worker.StopAsync();
                        // If the process path is unknown, the executable in the application folder
                        // is launched, with that folder as the working directory.
                        string executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "QVCam.exe");
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
                        Microsoft.UI.Xaml.Application.Current.Exit();
                        status = "ok"; summary = "应用正在重启";
                        break;
                    }
                case "quit_app":
                    {
                        App.Log("RemoteCommand", "控制台请求退出应用");
                        // The worker is stopped and awaited before the application exits.
                        await _worker.StopAsync();
                        Microsoft.UI.Xaml.Application.Current.Exit();
                        status = "ok"; summary = "应用已退出";
                        break;
                    }
                case "refresh_config":
                    status = "ok"; summary = "配置已刷新";
                    break;
                default:
                    status = "ignored"; summary = $"客户端不支持该指令（{command.Command}）";
                    break;
            }
        }
        catch (Exception exception) when (!_windowClosed)
        {
            App.Log("RemoteCommand", $"{command.Command}: {exception}");
            StatusText.Text = "远程指令执行失败";
            status = "failed"; summary = Truncate(exception.Message, 200);
        }
        return (status, summary);
    }
}
