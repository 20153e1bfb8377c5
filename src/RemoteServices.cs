/*
 * Checks the operations service for a newer version, downloads and verifies the offered package,
 * and installs it. Installing is a hand-over: LaunchInstaller extracts the package and starts the
 * new QVCam.exe with `--apply-update`, and that process runs ApplyUpdate, which waits for the old
 * process to exit, copies the new files over the application folder and starts it again.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelsaTix;

internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}

internal static class RemoteServices
{
    /// <summary>
    /// Redirects are not followed. The manifest read is capped at 64 KiB like the client config;
    /// packages are streamed to disk, so the cap does not apply to them.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromMinutes(10), MaxResponseContentBufferSize = 65_536 };
    private static readonly JsonSerializerOptions Json = new()
        { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private const string ExecutableName = "QVCam.exe";

    public static Version CurrentVersion() =>
        typeof(RemoteServices).Assembly.GetName().Version ?? new Version(0, 0);

    public static async Task<UpdateManifest?> CheckForUpdateAsync(CancellationToken token = default)
    {
        using var response = await Http.GetAsync(ClientEndpoints.Resolve("api/update.php"), token);
        response.EnsureSuccessStatusCode();
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(
            await response.Content.ReadAsStringAsync(token), Json);
        // No offer, or an offer that is not newer, means the client is up to date.
        if (manifest is null || !System.Version.TryParse(manifest.Version, out var offered) ||
            offered <= CurrentVersion())
            return null;
        return ValidateManifestForInstall(manifest, CurrentVersion())
            ?? throw new InvalidDataException("更新清单无效");
    }

    public static UpdateManifest? ValidateManifestForInstall(UpdateManifest manifest, Version current) =>
        System.Version.TryParse(manifest.Version, out var offered) && offered > current &&
        Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) && ClientEndpoints.IsTrustedUpdateUri(uri) &&
        manifest.Sha256 is { Length: 64 } && manifest.Sha256.All(Uri.IsHexDigit)
            ? manifest : null;

    public static async Task<string> DownloadUpdateAsync(UpdateManifest manifest, IProgress<long> progress)
    {
        var path = Path.Combine(Path.GetTempPath(), $"QVCam-update-{Guid.NewGuid():N}.zip");
        try
        {
            using var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var destination = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    progress.Report(received);
                }
            }
            await using (var input = File.OpenRead(path))
            {
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(input));
                if (!digest.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新包 SHA-256 校验失败");
            }
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    public static void LaunchInstaller(string package)
    {
        var folder = Path.Combine(Path.GetTempPath(), $"QVCam-update-{Guid.NewGuid():N}");
        ZipFile.ExtractToDirectory(package, folder);
        var executable = Path.Combine(folder, ExecutableName);
        if (!File.Exists(executable))
            throw new FileNotFoundException("更新包中没有 " + ExecutableName);
        var psi = new ProcessStartInfo(executable) { WorkingDirectory = folder };
        psi.ArgumentList.Add("--apply-update");
        psi.ArgumentList.Add(folder);
        psi.ArgumentList.Add(AppContext.BaseDirectory);
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        Process.Start(psi);
    }

    public static void ApplyUpdate(string source, string target, int parentPid)
    {
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            if (!parent.WaitForExit(30_000))
                throw new TimeoutException("旧版本进程未退出，无法覆盖程序文件");
        }
        // A process that is not running counts as exited.
        catch (ArgumentException) { }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
        Process.Start(new ProcessStartInfo(Path.Combine(target, ExecutableName)) { WorkingDirectory = target });
    }
}
