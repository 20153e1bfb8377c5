/*
 * Handles two remote-driven tasks for the window: loading or clearing the media behind the virtual
 * camera feed, and showing an ad popup while the feed is idle. A load command names a cache file
 * and its SHA-256; a cached copy is reused only if its hash matches, otherwise the file is
 * downloaded to a temporary path, size-capped, verified and moved into place. The worker is
 * stopped before the new file is handed to LoadMediaFiles. The popup path shares the
 * _remoteDialogOpen flag, which keeps a second dialog from opening while one is up, and records
 * per-campaign show times in persisted settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace TelsaTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a (status, message) pair, "ok" or "failed", for the command's reply; download, size
    /// and hash errors are thrown to the caller rather than returned.
    /// </summary>
    private async Task<(string, string)> LoadRemoteMediaAsync(SyncCommand command)
    {
        var file = TextValue(command, "asset");
        // A missing or null flag counts as false, since only a literal true passes the comparison.
        var autoStart = FlagValue(command, "auto_start") == true;
        // An empty asset name is the clear command: output stops, every piece of preview state is
        // reset, and the cleared state is saved.
        if (file.Length == 0)
        {
            await _worker.StopAsync();
            _currentFile = null;
            _pendingVideoFile = null;
            _currentImages.Clear();
            _previewCarouselTimer?.Stop();
            _previewCarouselClock.Reset();
            _previewCarouselIndex = 0;
            _isImage = false;
            PhotoPreview.Source = null;
            ResetVideoPreview();
            PhotoPreview.Visibility = Visibility.Collapsed;
            VideoPreview.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            NowPlayingTitle.Text = "尚未选择媒体";
            NowPlayingSubtitle.Text = "摄像头设备名：Unity Video Capture";
            StatusText.Text = "已清空远程素材";
            SaveSettings();
            return ("ok", "当前素材已清空");
        }
        var kind = TextValue(command, "kind");
        var digest = TextValue(command, "sha256");
        // A SHA-256 digest is 32 bytes, so exactly 64 hex characters; anything else is rejected
        // before any file access.
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
        {
            return ("failed", "远程素材校验值无效");
        }

        var extension = Path.GetExtension(file);
        // Unknown kinds never match, so only image or video commands with a fitting extension go
        // on.
        var extensionMatches = kind switch
        {
            "image" => ImageExtensions.Contains(extension),
            "video" => VideoExtensions.Contains(extension),
            _ => false
        };
        if (!extensionMatches)
        {
            return ("failed", "远程素材类型与文件扩展名不匹配");
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelsaTix",
            "media-cache");
        Directory.CreateDirectory(cacheDirectory);
        // The root ends with a separator so the prefix test below cannot match a sibling folder
        // whose name merely starts with the same text.
        var cacheRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheDirectory)) + Path.DirectorySeparatorChar;
        // Names with ".." segments or absolute paths resolve outside the root and fail the check;
        // a name resolving to the root itself is also refused by the length test.
        var localPath = Path.GetFullPath(Path.Combine(cacheRoot, file));
        if (!localPath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase) ||
            localPath.Length == cacheRoot.Length)
        {
            return ("failed", "远程素材文件名无效");
        }
        var expectedDigest = digest.ToUpperInvariant();
        // A cached file with the wrong hash is deleted so the download below replaces it.
        if (File.Exists(localPath))
        {
            bool cachedMatches;
            await using (var input = File.OpenRead(localPath))
            {
                var localDigest = Convert.ToHexString(await SHA256.HashDataAsync(input, _operationsCancellation.Token));
                cachedMatches = localDigest.Equals(expectedDigest, StringComparison.OrdinalIgnoreCase);
            }
            if (!cachedMatches)
            {
                File.Delete(localPath);
            }
        }
        if (!File.Exists(localPath))
        {
            StatusText.Text = "正在下载远程素材…";
            var remoteAddress = ClientEndpoints.Resolve("api/media.php?file=" +
                Uri.EscapeDataString(file));
            // The linked source stops the download after five minutes or when the window-wide
            // operations token is cancelled, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_operationsCancellation.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            using var response = await RemoteMediaHttp.GetAsync(
                remoteAddress,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            response.EnsureSuccessStatusCode();
            // The limit is 256 MiB; this header check fails early, but the header may be missing,
            // so the loop also counts bytes as they arrive.
            if (response.Content.Headers.ContentLength is > 268_435_456)
            {
                throw new InvalidDataException("远程素材过大");
            }
            // A unique temporary name means a partial or bad download never takes the final cache
            // name.
            var temporaryPath = localPath + ".download-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var source = await response.Content.ReadAsStreamAsync(timeout.Token))
                await using (var destination = File.Create(temporaryPath))
                {
                    var buffer = new byte[81920];
                    long transferred = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
                    {
                        transferred += read;
                        if (transferred > 268_435_456)
                        {
                            throw new InvalidDataException("远程素材过大");
                        }
                        await destination.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    }
                }
                await using (var input = File.OpenRead(temporaryPath))
                {
                    var localDigest = Convert.ToHexString(await SHA256.HashDataAsync(input, timeout.Token));
                    if (!localDigest.Equals(expectedDigest, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("远程素材 SHA-256 校验失败");
                    }
                }
                // The file reaches the cache name only after the hash matches; on any earlier
                // failure the finally block removes the temporary copy.
                File.Move(temporaryPath, localPath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                {
                    try { File.Delete(temporaryPath); } catch { }
                }
            }
        }

        var storageFile = await StorageFile.GetFileFromPathAsync(localPath);
        await _worker.StopAsync();
        LoadMediaFiles(new[] { storageFile }, autoStart);
        StatusText.Text = autoStart ? "远程素材已加载并开始输出" : "远程素材已加载";
        return ("ok", autoStart ? "远程素材已加载并开始输出" : "远程素材已加载");
    }

    private async Task ShowAdvertisementIfNeededAsync()
    {
        // Ads are shown only while the window is open, no other dialog is up and the camera output
        // is fully stopped.
        if (_windowClosed || _remoteDialogOpen || _worker.Running || _worker.Stopping)
        {
            return;
        }
        var advertisement = _operations?.Config.Popup;
        if (advertisement is null || !advertisement.IsActive(
            DateTimeOffset.UtcNow,
            ClientOperations.CountryCode))
        {
            return;
        }
        // Each campaign has its own cooldown, measured from the last recorded show time.
        if (_popupHistory.TryGetValue(advertisement.CampaignId, out var lastShown) &&
            DateTimeOffset.UtcNow - lastShown < TimeSpan.FromHours(advertisement.CooldownHours))
        {
            return;
        }

        _remoteDialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "广告 · " + advertisement.Title,
                Content = advertisement.Body,
                PrimaryButtonText = advertisement.Link.Length > 0 ? "查看详情" : "",
                CloseButtonText = "关闭",
                XamlRoot = RootLayout.XamlRoot
            };
            // The show time is recorded and saved before the dialog opens, so the cooldown applies
            // however the dialog is dismissed.
            _popupHistory[advertisement.CampaignId] = DateTimeOffset.UtcNow;
            // Only the 100 most recent campaigns are kept, which bounds the size of the saved
            // history.
            _popupHistory = _popupHistory
                .OrderByDescending(x => x.Value)
                .Take(100)
                .ToDictionary(x => x.Key, x => x.Value);
            SaveSettings();
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await OpenAdvertisementAsync(advertisement.Link);
            }
        }
        finally
        {
            _remoteDialogOpen = false;
        }
    }
}
