namespace S3Explorer.Mount;

/// <summary>
/// Abstraction over a FUSE-like bridge that lets us mount an S3 bucket
/// as a drive.
/// </summary>
public interface IMountProvider
{
    /// <summary>
    /// Display name of the bridge tool; implementations choose the value, as the interface sets no
    /// format or uniqueness rule.
    /// </summary>
    string Name { get; }

    /// <summary>Check whether the underlying tool is installed and usable.</summary>
    MountStatus CheckPrerequisites();

    /// <summary>Start a mount.</summary>
    System.Threading.Tasks.Task<ActiveMount> MountAsync(MountRequest request, System.Threading.CancellationToken ct = default);

    /// <summary>Unmount an active mount.</summary>
    System.Threading.Tasks.Task UnmountAsync(ActiveMount mount);
}
