/*
 * Wraps one S3 client built from a connection profile and offers listing, transfers, folder
 * creation, deletion, renaming, presigned URLs, key-path helpers and translation of errors into
 * user-facing Spanish text. The constructor chooses either an AWS region endpoint or a custom
 * ServiceURL with a signing region. ListAsync returns one folder level page by page.
 * ListAllRecursiveAsync flattens every key under a prefix and feeds RenameAsync, which copies each
 * object and then removes the originals through DeleteObjectsAsync. Dispose releases the
 * TransferUtility and the client it shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using S3Explorer.Models;

namespace S3Explorer.Services;

/// <summary>Página de resultados de ListObjectsV2 + token para seguir paginando.</summary>
public sealed record ListPage(List<S3Item> Items, string? NextToken)
{
    /// <summary>
    /// True only when a token is present, and ListAsync passes one only for truncated responses.
    /// </summary>
    public bool HasMore => !string.IsNullOrEmpty(NextToken);
}

/// <summary>
/// Una conexión (perfil) = un cliente S3. Sirve igual para AWS, Huawei OBS,
/// Alibaba OSS, MinIO: solo cambian ServiceURL y ForcePathStyle.
/// </summary>
public sealed class S3Service : IDisposable
{
    private readonly IAmazonS3 _client;
    private readonly TransferUtility _transfer;

    public ConnectionProfile Profile { get; }

    public S3Service(ConnectionProfile profile)
    {
        Profile = profile;
        // A blank region falls back to us-east-1, which serves as both the AWS endpoint region and
        // the signing region for custom endpoints.
        var defaultRegion = string.IsNullOrWhiteSpace(profile.Region) ? "us-east-1" : profile.Region;

        var cfg = new AmazonS3Config
        {
            Timeout = TimeSpan.FromSeconds(100),
            MaxErrorRetry = 3,
        };

        if (string.IsNullOrWhiteSpace(profile.ServiceUrl))
        {
            // AWS real: el proveedor resuelve el endpoint a partir de la región.
            cfg.RegionEndpoint = RegionEndpoint.GetBySystemName(defaultRegion);
        }
        else
        {
            // Endpoint propio (MinIO, OBS, OSS, localstack…): ServiceURL y además
            // la región de firma.
            cfg.ServiceURL = profile.ServiceUrl;
            cfg.ForcePathStyle = profile.ForcePathStyle;
            cfg.AuthenticationRegion = defaultRegion;   // vale texto suelto, no necesita existir
        }

        // A non-blank session token selects the temporary-credentials constructor.
        _client = string.IsNullOrWhiteSpace(profile.SessionToken)
            ? new AmazonS3Client(profile.AccessKeyId, profile.SecretAccessKey, cfg)
            : new AmazonS3Client(profile.AccessKeyId, profile.SecretAccessKey, profile.SessionToken, cfg);

        // The transfer helper uses the same client, so both are disposed together in Dispose.
        _transfer = new TransferUtility(_client);
    }

    // ------------------------------------------------------------------ listar

    public async Task<List<S3Item>> ListBucketsAsync(CancellationToken ct = default)
    {
        var resp = await _client.ListBucketsAsync(new ListBucketsRequest(), ct);
        // A null bucket list is treated as empty, and results are sorted by name ignoring case.
        return (resp.Buckets ?? new List<S3Bucket>())
            .Select(b => new S3Item
            {
                Kind = S3ItemKind.Bucket,
                Name = b.BucketName ?? "",
                Bucket = b.BucketName ?? "",
                Key = "",
                LastModified = b.CreationDate,
            })
            .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Una página del nivel actual, hasta 1000 claves; el token de continuación
    /// permite pedir la siguiente.
    /// </summary>
    public async Task<ListPage> ListAsync(string bucket, string prefix, string? continuationToken = null,
                                          CancellationToken ct = default)
    {
        // The "/" delimiter makes the service group deeper keys into CommonPrefixes, so a page
        // holds only the direct children of the prefix.
        var req = new ListObjectsV2Request
        {
            BucketName = bucket,
            Prefix = prefix,
            Delimiter = "/",
            MaxKeys = 1000,
            ContinuationToken = continuationToken,
        };
        var resp = await _client.ListObjectsV2Async(req, ct);

        var items = new List<S3Item>();
        foreach (var cp in resp.CommonPrefixes ?? new List<string>())
        {
            // Folder name is the last path segment: prefix "a/b/" trims to "a/b", its last slash
            // is at 1, so the name is "b"; a prefix of just "/" trims to "" and is skipped.
            var name = cp.TrimEnd('/');
            var slash = name.LastIndexOf('/');
            if (slash >= 0) name = name[(slash + 1)..];
            if (name.Length == 0) continue;
            items.Add(new S3Item { Kind = S3ItemKind.Folder, Name = name, Key = cp, Bucket = bucket });
        }
        foreach (var o in resp.S3Objects ?? new List<S3Object>())
        {
            // Keys ending in '/' are marker objects and are not shown as files.
            if (o.Key == prefix) continue;                 // el propio marcador de carpeta
            if (o.Key is null || o.Key.EndsWith('/')) continue;
            // Listing is filtered by Prefix, so every key starts with it; prefix "a/" and key
            // "a/x.txt" give the name "x.txt".
            var name = o.Key[prefix.Length..];
            if (name.Length == 0) continue;
            items.Add(new S3Item
            {
                Kind = S3ItemKind.File,
                Name = name,
                Key = o.Key,
                Bucket = bucket,
                Size = o.Size ?? 0,
                LastModified = o.LastModified,
                StorageClass = o.StorageClass?.Value ?? "",
            });
        }

        // The continuation token is kept only when the response says it is truncated.
        return new ListPage(items, resp.IsTruncated == true ? resp.NextContinuationToken : null);
    }

    /// <summary>Recorre TODAS las páginas (eliminar carpeta / renombrar carpeta).</summary>
    public async Task<List<S3Item>> ListAllRecursiveAsync(string bucket, string prefix,
        IProgress<int>? found = null, CancellationToken ct = default)
    {
        var all = new List<S3Item>();
        string? token = null;
        do
        {
            // No delimiter, so every key at any depth under the prefix comes back, including
            // folder marker objects.
            var resp = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = prefix,
                MaxKeys = 1000,
                ContinuationToken = token,
            }, ct);

            foreach (var o in resp.S3Objects ?? new List<S3Object>())
            {
                if (o.Key is null) continue;
                all.Add(new S3Item
                {
                    Kind = o.Key.EndsWith('/') ? S3ItemKind.Folder : S3ItemKind.File,
                    Name = o.Key[(o.Key.TrimEnd('/').LastIndexOf('/') + 1)..],
                    Key = o.Key,
                    Bucket = bucket,
                    Size = o.Size ?? 0,
                    LastModified = o.LastModified,
                    StorageClass = o.StorageClass?.Value ?? "",
                });
            }
            // Reports the running total after each page, for example 1000 and then 1450.
            found?.Report(all.Count);
            token = resp.IsTruncated == true ? resp.NextContinuationToken : null;
        } while (token is not null && !ct.IsCancellationRequested);

        return all;
    }

    public async Task<GetObjectMetadataResponse> HeadAsync(string bucket, string key, CancellationToken ct = default)
        => await _client.GetObjectMetadataAsync(bucket, key, ct);

    /// <summary>
    /// Comprueba resolución DNS + TLS + firma SigV4 + acceso, sin transferir objetos.
    /// MaxKeys=1 → un único ListObjectsV2.
    /// </summary>
    public async Task ProbeAsync(string bucket, string prefix = "", CancellationToken ct = default)
    {
        // The response is discarded: completing means the endpoint, credentials and access worked,
        // and any failure surfaces as the thrown exception.
        await _client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = bucket,
            Prefix = prefix,
            MaxKeys = 1,
        }, ct);
    }

    // ----------------------------------------------------------- transferencia

    public async Task DownloadAsync(S3Item item, string localPath, TransferItem tracker, CancellationToken ct)
    {
        var req = new TransferUtilityDownloadRequest
        {
            BucketName = item.Bucket,
            Key = item.Key,
            FilePath = localPath,
        };
        // The SDK progress event keeps the tracker's byte count current during the download.
        req.WriteObjectProgressEvent += (_, e) => tracker.Transferred = e.TransferredBytes;

        var dir = Path.GetDirectoryName(localPath);
        // The local target folder is created first, so nested download paths work.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        await _transfer.DownloadAsync(req, ct);
        // After success the tracker is set to its full size, whatever the last progress event
        // reported.
        tracker.Transferred = tracker.TotalBytes;
    }

    public async Task UploadAsync(string localPath, string bucket, string key, TransferItem tracker, CancellationToken ct)
    {
        var req = new TransferUtilityUploadRequest
        {
            BucketName = bucket,
            Key = key,
            FilePath = localPath,
            PartSize = 16L * 1024 * 1024,
        };
        req.UploadProgressEvent += (_, e) => tracker.Transferred = e.TransferredBytes;
        await _transfer.UploadAsync(req, ct);
        tracker.Transferred = tracker.TotalBytes;
    }

    // ------------------------------------------------------------------ ops

    public async Task CreateFolderAsync(string bucket, string prefix, string name, CancellationToken ct = default)
        => await _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = bucket,
            Key = prefix + name.Trim().TrimEnd('/') + "/",
            ContentBody = "",
        }, ct);

    /// <summary>DeleteObjects por lotes de 1000 — muchas menos peticiones que borrar uno a uno.</summary>
    public async Task DeleteObjectsAsync(string bucket, IEnumerable<string> keys,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var done = 0;
        // Keys are sent in batches of 1000: 2500 keys make three requests and report 1000, 2000
        // and then 2500; no keys means no request.
        foreach (var chunk in keys.Chunk(1000))
        {
            await _client.DeleteObjectsAsync(new DeleteObjectsRequest
            {
                BucketName = bucket,
                Objects = chunk.Select(k => new KeyVersion { Key = k }).ToList(),
            }, ct);
            done += chunk.Length;
            progress?.Report(done);
        }
    }

    /// <summary>
    /// Renombrar = copiar + borrar (S3 no tiene rename). Con carpetas recorre
    /// todo y copia objeto a objeto; `progress` reporta los objetos copiados.
    /// </summary>
    public async Task RenameAsync(S3Item item, string newName, IProgress<int>? progress = null,
                                  CancellationToken ct = default)
    {
        if (item.Kind == S3ItemKind.File)
        {
            // The parent prefix is kept, so "docs/a.txt" renamed to "b.txt" becomes "docs/b.txt";
            // the copy comes before the delete so the original remains if the copy fails.
            var destKey = ParentPrefix(item.Key) + newName;
            await _client.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = item.Bucket, SourceKey = item.Key,
                DestinationBucket = item.Bucket, DestinationKey = destKey,
            }, ct);
            await _client.DeleteObjectAsync(item.Bucket, item.Key, ct);
            progress?.Report(1);
            return;
        }

        // For key "docs/old", oldPrefix is "docs/old/", ParentPrefix("docs/old") is "docs/", and a
        // newName of "new" gives newPrefix "docs/new/".
        var oldPrefix = item.Key.EndsWith('/') ? item.Key : item.Key + "/";
        var newPrefix = ParentPrefix(oldPrefix.TrimEnd('/')) + newName.Trim().TrimEnd('/') + "/";

        // The recursive listing includes the folder's own marker object if it exists, so the
        // marker is copied to the new prefix as well.
        var all = await ListAllRecursiveAsync(item.Bucket, oldPrefix, ct: ct);
        var moved = 0;
        foreach (var o in all)
        {
            ct.ThrowIfCancellationRequested();
            // Keeps the relative path: "docs/old/x/y.txt" becomes "docs/new/x/y.txt".
            var dest = newPrefix + o.Key[oldPrefix.Length..];
            await _client.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = item.Bucket, SourceKey = o.Key,
                DestinationBucket = item.Bucket, DestinationKey = dest,
            }, ct);
            progress?.Report(++moved);
        }
        // Originals are deleted only after every copy has finished; if a copy throws, the copies
        // made so far and all originals remain.
        await DeleteObjectsAsync(item.Bucket, all.Select(o => o.Key), ct: ct);
    }

    public string GetPreSignedUrl(string bucket, string key, TimeSpan validity)
        => _client.GetPreSignedURL(new GetPreSignedUrlRequest
        {
            BucketName = bucket,
            Key = key,
            Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.Add(validity),
            // sin esto el SDK da https aunque el endpoint sea http
            Protocol = Profile.ServiceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? Protocol.HTTP : Protocol.HTTPS,
        });

    // --------------------------------------------------------------- rutas

    /// <summary>
    /// "bucket" o "bucket/prefijo/". Nos da una manera de entrar directamente en
    /// un bucket y carpeta concreta sin listar la raíz primero — útil con políticas
    /// IAM que filtran ListBucket por prefijo.
    /// </summary>
    public static (string Bucket, string Prefix) SplitBucketPath(string entry)
    {
        // " /bkt/dir/sub" becomes ("bkt", "dir/sub/"), "bkt" becomes ("bkt", ""), and "bkt/"
        // becomes ("bkt", "") because an empty prefix gets no slash.
        var s = entry.Trim().TrimStart('/');
        var slash = s.IndexOf('/');
        if (slash < 0) return (s, "");
        var bucket = s[..slash];
        var prefix = s[(slash + 1)..];
        if (prefix.Length > 0 && !prefix.EndsWith('/')) prefix += "/";
        return (bucket, prefix);
    }

    public static string ParentPrefix(string key)
    {
        // "a/b/c.txt" gives "a/b/", "a/b/" gives "a/", and a top-level "c.txt" gives "".
        var k = key.TrimEnd('/');
        var slash = k.LastIndexOf('/');
        return slash < 0 ? "" : k[..(slash + 1)];
    }

    /// <summary>En AWS la región real del bucket; en un servicio S3-compatible no aplica.</summary>
    public async Task<string?> TryResolveRegionAsync(string bucket, CancellationToken ct = default)
    {
        try
        {
            // Any failure, including a service that does not support this call, yields null
            // instead of an exception.
            var resp = await _client.GetBucketLocationAsync(bucket, ct);
            var loc = resp.Location?.Value;
            // null/"" = us-east-1 en la API clásica.
            return string.IsNullOrEmpty(loc) ? RegionEndpoint.USEast1.SystemName : loc;
        }
        catch { return null; }
    }

    // --------------------------------------------------------- mensajes

    public static string Explain(Exception ex)
    {
        // Case order matters: TaskCanceledException derives from OperationCanceledException, so it
        // reaches the timeout case only when its inner exception is a TimeoutException; other
        // cancellations count as user cancels.
        switch (ex)
        {
            case AmazonS3Exception s3:
                // Known error codes map to fixed messages; any other code shows the code with the
                // service message.
                return s3.ErrorCode switch
                {
                    "AccessDenied" => "Acceso denegado. La política IAM de este usuario no permite esta operación.\n\n" +
                                      "Si la política limita s3:ListBucket a un prefijo (Condition sobre s3:prefix), " +
                                      "listar la raíz del bucket siempre fallará: escribe la ruta completa " +
                                      "«bucket/carpeta» en «Buckets fijos» para entrar directamente ahí.",
                    "InvalidAccessKeyId" => "El Access Key ID no existe.",
                    "SignatureDoesNotMatch" => "La Secret Access Key no es correcta.",
                    "NoSuchBucket" => "Ese bucket no existe (o no es visible para este usuario).",
                    "NoSuchKey" => "El objeto ya no existe.",
                    "PermanentRedirect" => "El bucket está en otra región. Corrige la región en el perfil de conexión.",
                    "RequestTimeTooSkewed" => "El reloj del equipo está desajustado respecto a AWS. Sincroniza la hora de Windows.",
                    "ExpiredToken" => "El token de sesión ha caducado.",
                    _ => $"{s3.ErrorCode}: {s3.Message}",
                };

            case OperationCanceledException when ex.InnerException is not TimeoutException:
                return "Operación cancelada.";
            case HttpRequestException:
                return "No hay conexión con el endpoint. Revisa la red o la URL del servicio.";
            case HttpIOException:
                // El servidor cerró la conexión a mitad de la respuesta — puede
                // pasar con endpoints S3-compatibles que no implementan la operación.
                return "El servidor cortó la conexión a mitad de la respuesta. " +
                       "Si no es Amazon S3, puede que no implemente esta operación.";
            case TaskCanceledException or TimeoutException:
                return "La operación tardó demasiado y se ha cancelado.";
            default:
                return ex.Message;
        }
    }

    public void Dispose()
    {
        // The transfer helper is released before the client it was built on.
        _transfer.Dispose();
        _client.Dispose();
    }
}
