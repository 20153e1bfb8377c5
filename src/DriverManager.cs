/*
 * Copies the bundled 64-bit camera filter DLL into a per-user folder and registers or unregisters
 * it by launching regsvr32 elevated. It then reads the COM registration under HKEY_CLASSES_ROOT to
 * report state. Install relies on IsInstalled to confirm that the registration actually appeared.
 * Uninstall prefers the path recorded in the registry and falls back to the deployed copy.
 * Failures surface as exceptions rather than return codes.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace TelsaTix;

/// <summary>
/// Manages the UnityCapture virtual camera filter driver.
///
/// The driver DLL is deployed to %LocalAppData% and registered via an elevated regsvr32.
/// </summary>
internal static class DriverManager
{
    /// <summary>
    /// The filter's COM class ID. Both registry lookups read the default value of its
    /// InprocServer32 subkey, which holds the registered DLL path.
    /// </summary>
    private const string FilterClsid = "{5C2CD55C-92AD-4999-8666-912BD3E70010}";
    private const string DriverFileName = "UnityCaptureFilter64.dll";

    // Deploy to user-space directory.
    public static string DeployDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelsaTix");

    /// <summary>Whether the DirectShow filter is registered in the system.</summary>
    public static bool IsInstalled()
    {
        // A missing key, or a default value that is empty or not a string, counts as not
        // installed.
        using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{FilterClsid}\InprocServer32");
        var path = key?.GetValue(null) as string;
        return path is not null && path.Length > 0;
    }

    /// <summary>Path to the registered filter DLL, or empty string if not installed.</summary>
    public static string InstalledPath()
    {
        using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{FilterClsid}\InprocServer32");
        return key?.GetValue(null) as string ?? "";
    }

    /// <summary>Whether the driver DLL bundled with the app exists.</summary>
    public static bool BundleExists() => File.Exists(AppBundleDll);

    private static string DeployedDll => Path.Combine(DeployDirectory, DriverFileName);
    private static string AppBundleDll => Path.Combine(AppContext.BaseDirectory, DriverFileName);

    /// <summary>
    /// Copies the driver to the user directory and registers it via regsvr32 (requires UAC).
    /// Returns the path the DLL was copied to.
    /// </summary>
    public static string Install()
    {
        if (!BundleExists())
            throw new FileNotFoundException("程序目录缺少驱动文件 UnityCaptureFilter64.dll");

        Directory.CreateDirectory(DeployDirectory);
        var dest = DeployedDll;
        // The copy is skipped when a file with the same bytes already exists at the destination.
        if (!File.Exists(dest) || !File.ReadAllBytes(dest).AsSpan().SequenceEqual(File.ReadAllBytes(AppBundleDll)))
        {
            File.Copy(AppBundleDll, dest, overwrite: true);
        }
        // The /s switch suppresses regsvr32's dialog boxes.
        RunRegsvr32($"/s \"{dest}\"");

        // A zero exit code is not treated as enough; the CLSID key must now exist in the registry.
        if (!IsInstalled())
            throw new InvalidOperationException("regsvr32 执行完毕，但注册表中未找到摄像头设备");
        return dest;
    }

    /// <summary>Remove the driver registration (requires UAC).</summary>
    public static void Uninstall()
    {
        var registeredPath = InstalledPath();
        // If the registered DLL no longer exists, the deployed copy is unregistered instead.
        var real = File.Exists(registeredPath) ? registeredPath : DeployedDll;
        if (!File.Exists(real)) throw new FileNotFoundException("驱动文件不存在，可能已被卸载");
        RunRegsvr32($"/s /u \"{real}\"");
    }

    private static void RunRegsvr32(string arguments)
    {
        // The runas verb needs UseShellExecute and brings up the UAC prompt. Declining the prompt
        // makes Process.Start throw.
        var psi = new ProcessStartInfo("regsvr32.exe", arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("无法启动 regsvr32.exe");
        process.WaitForExit(30_000);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"regsvr32 退出码：{process.ExitCode}");
    }
}
