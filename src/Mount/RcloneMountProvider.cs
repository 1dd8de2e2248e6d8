/*
 * Mounts a bucket prefix as a drive by starting an `rclone mount` child process. The credentials
 * and endpoint go into RCLONE_S3_* environment variables. MountAsync finds the executable, starts
 * it with stderr captured, then polls the system drive list until the letter appears or the
 * process exits. UnmountAsync kills that process. The returned ActiveMount holds the process,
 * which is the only handle on the mount.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace S3Explorer.Mount;

/// <summary>
/// `rclone mount` (WinFsp en Windows). Las claves van en las variables de entorno de rclone,
/// nunca en la línea de órdenes.
/// </summary>
public sealed class RcloneMountProvider : IMountProvider
{
    public string Name => "rclone";

    public MountStatus CheckPrerequisites() => FindRclone() is { } path
        ? new MountStatus(true, "Listo: " + path)
        : new MountStatus(false, "No se encuentra rclone. Copia rclone.exe junto al programa o añádelo al PATH, e instala WinFsp.");

    /// <summary>Junto al programa o en el PATH.</summary>
    private static string? FindRclone()
    {
        var exe = OperatingSystem.IsWindows() ? "rclone.exe" : "rclone";
        // Searches the program folder first, then each PATH entry in order. The first folder that
        // holds the executable wins.
        var dirs = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return dirs.Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
    }

    public async Task<ActiveMount> MountAsync(MountRequest request, CancellationToken ct = default)
    {
        var exe = FindRclone() ?? throw new InvalidOperationException(CheckPrerequisites().Message);
        var profile = request.Profile;
        var target = request.Letter + ":";

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument without manual quoting. The remote loses its trailing
        // slash: bucket "b" with prefix "docs/" becomes ":s3:b/docs", and an empty prefix gives
        // ":s3:b/".
        foreach (var arg in new[] { "mount", $":s3:{request.Bucket}/{request.Prefix.TrimEnd('/')}", target, "--vfs-cache-mode", "writes" })
            psi.ArgumentList.Add(arg);

        var env = psi.Environment;
        env["RCLONE_S3_ACCESS_KEY_ID"] = profile.AccessKeyId;
        env["RCLONE_S3_SECRET_ACCESS_KEY"] = profile.SecretAccessKey;
        env["RCLONE_S3_SESSION_TOKEN"] = profile.SessionToken;
        // A blank region falls back to us-east-1.
        env["RCLONE_S3_REGION"] = string.IsNullOrWhiteSpace(profile.Region) ? "us-east-1" : profile.Region;
        // With no service URL the account is treated as AWS. Otherwise the generic provider gets
        // the endpoint and the path-style choice.
        if (string.IsNullOrWhiteSpace(profile.ServiceUrl))
        {
            env["RCLONE_S3_PROVIDER"] = "AWS";
        }
        else
        {
            env["RCLONE_S3_PROVIDER"] = "Other";
            env["RCLONE_S3_ENDPOINT"] = profile.ServiceUrl;
            env["RCLONE_S3_FORCE_PATH_STYLE"] = profile.ForcePathStyle ? "true" : "false";
        }

        var errors = new StringBuilder();
        var process = new Process { StartInfo = psi };
        // The handler runs off the calling thread, so it appends under a lock. The text is only
        // read when the mount fails.
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.Start();
        process.BeginErrorReadLine();

        // Listo cuando la unidad aparece entre las del sistema.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target + Path.DirectorySeparatorChar));
        // Compares the normalised root of "M:" with each drive name, ignoring case, and checks
        // every 200 ms.
        while (!DriveInfo.GetDrives().Any(d => string.Equals(Path.TrimEndingDirectorySeparator(d.Name), root, StringComparison.OrdinalIgnoreCase)))
        {
            if (process.HasExited)
            {
                // Waiting for exit lets the redirected stderr finish before the collected lines go
                // into the message.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                lock (errors) throw new InvalidOperationException("rclone no pudo montar la unidad:\n" + errors.ToString().Trim());
            }
            await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
        }
        return new ActiveMount(request.Letter, request, process);
    }

    public async Task UnmountAsync(ActiveMount mount)
    {
        // Kills the whole process tree unless it has already exited, then waits and disposes it.
        // The ActiveMount must not be reused afterwards.
        if (!mount.Process.HasExited) mount.Process.Kill(entireProcessTree: true);
        await mount.Process.WaitForExitAsync().ConfigureAwait(false);
        mount.Process.Dispose();
    }
}
