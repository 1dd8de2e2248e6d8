/*
 * Holds one queued upload or download: its target, its progress counters and its state, plus its
 * own cancellation source.
 */
namespace S3Explorer.Models;

public enum TransferDirection { Download, Upload }

public enum TransferState { Queued, Running, Done, Failed, Cancelled }

/// <summary>Una subida o descarga de la cola de transferencias.</summary>
public sealed class TransferItem
{
    public TransferDirection Direction { get; set; }
    public string FileName { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Key { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public long TotalBytes { get; set; }
    /// <summary>
    /// Counts up towards TotalBytes. After UploadAsync, the tests see it equal to the file length.
    /// </summary>
    public long Transferred { get; set; }
    public TransferState State { get; set; } = TransferState.Queued;
    public string? Error { get; set; }

    /// <summary>En espera o en curso.</summary>
    public bool IsActive => State is TransferState.Queued or TransferState.Running;

    /// <summary>
    /// Each transfer owns its own source, so cancelling one transfer leaves the others running.
    /// </summary>
    public CancellationTokenSource Cancellation { get; } = new();
}
