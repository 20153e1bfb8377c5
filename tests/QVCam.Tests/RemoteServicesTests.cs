/*
 * Checks which update manifests the client will install and how an unpacked update is copied over
 * an install folder and started. The install check returns null for a refused manifest instead of
 * throwing.
 */
using System.Diagnostics;
using Xunit;

namespace TelsaTix.Tests;

public class RemoteServicesTests
{
    /// <summary>
    /// The defaults make an acceptable manifest, so each case below changes one field.
    /// </summary>
    private static UpdateManifest Manifest(string version = "2.0.0",
        string url = "https://camera-service.example/downloads/QVCam-2.0.zip", string? sha = null) =>
        new() { Version = version, Url = url, Sha256 = sha ?? new string('a', 64) };

    [Fact]
    public void ValidateManifestForInstall_takes_only_newer_trusted_hashed_packages()
    {
        var current = new Version(1, 0, 0);
        Assert.NotNull(RemoteServices.ValidateManifestForInstall(Manifest(), current));
        // Refused in turn: an equal version, a non-numeric one, another host, a path outside
        // downloads, a non-hex hash and a short one.
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(version: "1.0.0"), current));
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(version: "v2"), current));
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(url: "https://elsewhere.example/downloads/a.zip"), current));
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(url: "https://camera-service.example/a.zip"), current));
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(sha: new string('g', 64)), current));
        Assert.Null(RemoteServices.ValidateManifestForInstall(Manifest(sha: "abc"), current));
    }

    [Fact]
    public void ApplyUpdate_copies_the_new_files_over_the_target_and_starts_it()
    {
        var source = Directory.CreateTempSubdirectory("qvcam-source-").FullName;
        var target = Directory.CreateTempSubdirectory("qvcam-target-").FullName;
        Directory.CreateDirectory(Path.Combine(source, "lang"));
        File.WriteAllText(Path.Combine(source, "lang", "en.txt"), "new");
        File.WriteAllText(Path.Combine(target, "old.txt"), "kept");
        File.WriteAllText(Path.Combine(target, "QVCam.exe"), "old");
        var executable = Path.Combine(source, "QVCam.exe");
        // On Windows a copy of a system program stands in as the executable; elsewhere a script
        // creates a file named started in its working directory.
        if (OperatingSystem.IsWindows())
            File.Copy(Path.Combine(Environment.SystemDirectory, "hostname.exe"), executable);
        else
        {
            File.WriteAllText(executable, "#!/bin/sh\ntouch started\n");
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        RemoteServices.ApplyUpdate(source, target, int.MaxValue);

        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "lang", "en.txt")));
        // A file the update does not ship stays in the target.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "old.txt")));
        Assert.Equal(File.ReadAllBytes(executable), File.ReadAllBytes(Path.Combine(target, "QVCam.exe")));
        if (!OperatingSystem.IsWindows())
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(target, "started")), 5000));
    }
}
