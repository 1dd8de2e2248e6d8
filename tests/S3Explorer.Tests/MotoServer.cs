/*
 * Sets up the test fixture shared by the "moto" collection. It starts one moto_server process on a
 * free loopback port, waits until that port accepts connections, and keeps an admin client that
 * creates buckets and objects. Profile gives accounts that point at this server with path-style
 * addressing and fixed test credentials. Dispose kills the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon.S3;
using Amazon.S3.Model;
using S3Explorer.Models;

namespace S3Explorer.Tests;

/// <summary>moto_server en un puerto libre de 127.0.0.1, durante toda la ejecución.</summary>
public sealed class MotoServer : IDisposable
{
    private readonly Process _process;
    private readonly AmazonS3Client _admin;

    public string Url { get; }

    public MotoServer()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away so that
        // moto_server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        _process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Empty handlers with asynchronous reads keep draining the redirected output, so the child
        // does not stall on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitForPort(port);

        _admin = new AmazonS3Client("test", "test",
            new AmazonS3Config { ServiceURL = Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
    }

    private void WaitForPort(int port)
    {
        // Retries every 200 ms. The exception filter lets the SocketException escape once 30
        // seconds pass or the server process has exited.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }
        }
    }

    /// <summary>Una cuenta contra moto, como se conecta un MinIO.</summary>
    public ConnectionProfile Profile(string fixedBuckets = "") => new()
    {
        Name = "moto",
        AccessKeyId = "test",
        SecretAccessKey = "test",
        Region = "us-east-1",
        ServiceUrl = Url,
        ForcePathStyle = true,
        FixedBuckets = fixedBuckets,
    };

    /// <summary>Un bucket nuevo con esas claves, cada una con el texto "hola".</summary>
    public async Task<string> NewBucketAsync(params string[] keys)
    {
        // A "t" plus 20 hex characters gives a fresh lowercase name on every call, so tests never
        // share a bucket.
        var bucket = "t" + Guid.NewGuid().ToString("N")[..20];
        await _admin.PutBucketAsync(bucket);
        // Uploads all keys concurrently. Each body "hola" is 4 bytes, which the size assertions
        // rely on.
        await Task.WhenAll(keys.Select(key =>
            _admin.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = "hola" })));
        return bucket;
    }

    public void Dispose()
    {
        _admin.Dispose();
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// Every test class tagged "moto" receives this one server instance, and xUnit does not run tests
/// in the same collection in parallel.
/// </summary>
[CollectionDefinition("moto")]
public sealed class MotoCollection : ICollectionFixture<MotoServer>
{
}
