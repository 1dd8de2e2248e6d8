/*
 * Runs uploads and downloads in the background with at most four at once, gated by a semaphore.
 * Enqueue puts an item at the front of the observable list and starts RunAsync without awaiting
 * it. RunAsync waits for a slot, runs the transfer through the given S3Service and records the
 * final state or an explained error. Item state, errors and the Changed event for finished
 * transfers are set through the application dispatcher. CancelAll signals active items, and
 * ClearFinished removes inactive items and disposes their cancellation sources.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using S3Explorer.Models;

namespace S3Explorer.Services;

/// <summary>
/// Cola compartida de descargas y subidas.
/// 4 transferencias en paralelo; el resto espera en estado Queued.
/// </summary>
public sealed class TransferQueue
{
    /// <summary>
    /// Four slots; a fifth transfer waits in WaitAsync until one of them is released.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(4);

    public ObservableCollection<TransferItem> Items { get; } = new();

    public event Action? Changed;

    public int ActiveCount => Items.Count(i => i.IsActive);

    public void Enqueue(S3Service service, TransferItem item)
    {
        // Inserted at index 0, so the newest transfer is listed first.
        Items.Insert(0, item);
        Changed?.Invoke();
        // Started without awaiting; RunAsync handles cancellation and failures in its own catch
        // blocks.
        _ = RunAsync(service, item);
    }

    private async Task RunAsync(S3Service service, TransferItem item)
    {
        await _slots.WaitAsync();
        try
        {
            // An item cancelled while it waited for a slot is marked Cancelled without sending any
            // request.
            if (item.Cancellation.IsCancellationRequested)
            {
                Set(item, TransferState.Cancelled);
                return;
            }
            Set(item, TransferState.Running);
            if (item.Direction == TransferDirection.Download)
            {
                // DownloadAsync reads only bucket and key from the item, so a minimal file item is
                // enough.
                var obj = new S3Item { Kind = S3ItemKind.File, Bucket = item.Bucket, Key = item.Key, Name = item.FileName };
                await service.DownloadAsync(obj, item.LocalPath, item, item.Cancellation.Token);
            }
            else
            {
                await service.UploadAsync(item.LocalPath, item.Bucket, item.Key, item, item.Cancellation.Token);
            }
            Set(item, TransferState.Done);
        }
        catch (OperationCanceledException)
        {
            Set(item, TransferState.Cancelled);
            // Failed or cancelled downloads delete the partial local file; uploads leave local
            // files alone.
            TryCleanPartialDownload(item);
        }
        catch (Exception ex)
        {
            Application.Current?.Dispatcher.Invoke(() => item.Error = S3Service.Explain(ex));
            Set(item, TransferState.Failed);
            TryCleanPartialDownload(item);
        }
        finally
        {
            // Released in finally so a slot comes back after every outcome, and Changed fires for
            // each finished item.
            _slots.Release();
            Application.Current?.Dispatcher.Invoke(() => Changed?.Invoke());
        }
    }

    private static void Set(TransferItem item, TransferState state)
        => Application.Current?.Dispatcher.Invoke(() => item.State = state);

    private static void TryCleanPartialDownload(TransferItem item)
    {
        if (item.Direction != TransferDirection.Download) return;
        // Errors while deleting the partial file are ignored, so the item's recorded state stays
        // as set.
        try { if (File.Exists(item.LocalPath)) File.Delete(item.LocalPath); } catch { }
    }

    public void CancelAll()
    {
        // Iterates over a snapshot; a cancellation source that is already disposed is skipped.
        foreach (var i in Items.Where(i => i.IsActive).ToList())
            try { i.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void ClearFinished()
    {
        // Works from a snapshot because items are removed while looping; each removed item's
        // cancellation source is disposed.
        foreach (var i in Items.Where(i => !i.IsActive).ToList())
        {
            Items.Remove(i);
            i.Cancellation.Dispose();
        }
        Changed?.Invoke();
    }
}
