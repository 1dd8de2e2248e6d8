/*
 * Runs unit tests, with no server, of the path helpers, size formatting and the error text shown
 * to the user.
 */
using Amazon.S3;
using S3Explorer.Models;
using S3Explorer.Services;

namespace S3Explorer.Tests;

/// <summary>The rules the jobs rest on: paths, sizes and the messages the user reads.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Surrounding spaces and a leading slash are dropped, and any prefix ends in a slash:
    /// "/my-bucket/logs" gives ("my-bucket", "logs/"). A bare bucket name gives an empty prefix.
    /// </summary>
    [Theory]
    [InlineData("/my-bucket/logs", "my-bucket", "logs/")]
    [InlineData(" my-bucket ", "my-bucket", "")]
    [InlineData("my-bucket/a/b/", "my-bucket", "a/b/")]
    public void SplitBucketPath_gives_the_bucket_and_a_prefix_ending_in_slash(string entry, string bucket, string prefix)
        => Assert.Equal((bucket, prefix), S3Service.SplitBucketPath(entry));

    /// <summary>
    /// Drops the last segment. A folder key's trailing slash counts as part of that segment, so
    /// "a/b/" climbs to "a/".
    /// </summary>
    [Theory]
    [InlineData("a/b/c.txt", "a/b/")]
    [InlineData("a/b/", "a/")]
    [InlineData("c.txt", "")]
    public void ParentPrefix_climbs_one_level(string key, string parent)
        => Assert.Equal(parent, S3Service.ParentPrefix(key));

    [Fact]
    public void SafeLocalPath_keeps_downloads_inside_the_folder()
    {
        var folder = Path.GetFullPath("destino");

        // A doubled slash collapses because empty segments are removed. A ".." that leaves the
        // folder, and a rooted path, both give null.
        Assert.Equal(Path.Combine(folder, "docs", "a.txt"), LocalPaths.SafeLocalPath(folder, "docs//a.txt"));
        Assert.Null(LocalPaths.SafeLocalPath(folder, "docs/../../fuera.txt"));
        Assert.Null(LocalPaths.SafeLocalPath(folder, "/etc/passwd"));
    }

    [Fact]
    public void UniquePath_finds_a_free_name_beside_a_taken_one()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "a.txt");
        // A free path comes back unchanged. With "a.txt" and "a (1).txt" both taken, the counter
        // reaches 2.
        Assert.Equal(path, LocalPaths.UniquePath(path));

        File.WriteAllText(path, "");
        File.WriteAllText(Path.Combine(dir, "a (1).txt"), "");

        Assert.Equal(Path.Combine(dir, "a (2).txt"), LocalPaths.UniquePath(path));
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Bytes print whole. Larger units keep one decimal with a comma: 1536 gives "1,5 KB".
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1536, "1,5 KB")]
    [InlineData(2_469_606_195, "2,3 GB")]
    public void FormatSize_is_readable(long bytes, string text)
        => Assert.Equal(text, S3Item.FormatSize(bytes));

    [Fact]
    public void Explain_turns_failures_into_the_users_message()
    {
        // Builds an S3 error with a given code. Known codes map to fixed text, and an unknown one
        // becomes the code followed by the server message.
        static AmazonS3Exception S3(string code) => new("mensaje del servidor") { ErrorCode = code };

        Assert.StartsWith("Acceso denegado.", S3Service.Explain(S3("AccessDenied")));
        Assert.Equal("La Secret Access Key no es correcta.", S3Service.Explain(S3("SignatureDoesNotMatch")));
        Assert.Equal("Raro: mensaje del servidor", S3Service.Explain(S3("Raro")));
        // A plain cancellation and a timeout differ only by the inner TimeoutException.
        Assert.Equal("Operación cancelada.", S3Service.Explain(new TaskCanceledException()));
        // Así da HttpClient un timeout.
        Assert.Equal("La operación tardó demasiado y se ha cancelado.",
            S3Service.Explain(new TaskCanceledException("timeout", new TimeoutException())));
        Assert.StartsWith("No hay conexión", S3Service.Explain(new HttpRequestException()));
        Assert.StartsWith("El servidor cortó", S3Service.Explain(new HttpIOException(HttpRequestError.ResponseEnded)));
        // Any other exception passes its own message through.
        Assert.Equal("otro", S3Service.Explain(new InvalidOperationException("otro")));
    }
}
