namespace S3Explorer.Mount;

/// <summary>Las unidades montadas por el programa, a través de su único proveedor.</summary>
public static class MountManager
{
    private static readonly List<ActiveMount> _active = new();

    public static IMountProvider Provider { get; } = new RcloneMountProvider();

    public static IReadOnlyList<ActiveMount> Active => _active;

    // ConfigureAwait(false): OnClosing espera UnmountAllAsync bloqueando el hilo de la interfaz.
    public static async Task<ActiveMount> MountAsync(MountRequest request, CancellationToken ct = default)
    {
        var mount = await Provider.MountAsync(request, ct).ConfigureAwait(false);
        lock (_active) _active.Add(mount);
        return mount;
    }

    public static async Task UnmountAsync(ActiveMount mount)
    {
        await Provider.UnmountAsync(mount).ConfigureAwait(false);
        lock (_active) _active.Remove(mount);
    }

    public static async Task UnmountAllAsync()
    {
        List<ActiveMount> all;
        lock (_active) all = _active.ToList();
        foreach (var mount in all) await UnmountAsync(mount).ConfigureAwait(false);
    }
}
