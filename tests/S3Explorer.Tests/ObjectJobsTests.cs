/*
 * Runs integration tests for browsing, paging, upload and download, new folders, rename, delete,
 * share links and properties, each on a fresh bucket from the shared server. xUnit builds a new
 * instance per test, so each test gets its own S3Service and temp folder, both released in
 * Dispose. AllKeysAsync returns a bucket's keys sorted, so before-and-after states can be compared
 * as lists.
 */
using S3Explorer.Models;
using S3Explorer.Services;

namespace S3Explorer.Tests;

/// <summary>Jobs 4 to 13, through S3Service as MainWindow calls it.</summary>
[Collection("moto")]
public sealed class ObjectJobsTests(MotoServer moto) : IDisposable
{
    private readonly S3Service _s3 = new(moto.Profile());
    private readonly string _temp = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        _s3.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    private async Task<List<string>> AllKeysAsync(string bucket)
        => (await _s3.ListAllRecursiveAsync(bucket, "")).Select(o => o.Key).Order().ToList();

    [Fact]
    public async Task Browse_lists_one_level_folders_apart_without_the_folder_marker()
    {
        // The "docs/" marker object must not appear as a file in its own listing. The "sub" folder
        // appears by name, and a.txt has size 4 from "hola".
        var bucket = await moto.NewBucketAsync("docs/", "docs/a.txt", "docs/sub/b.txt");

        var page = await _s3.ListAsync(bucket, "docs/");

        Assert.Equal(["sub"], page.Items.Where(i => i.IsFolder).Select(i => i.Name));
        var file = Assert.Single(page.Items, i => !i.IsFolder);
        Assert.Equal(("a.txt", "docs/a.txt", 4L), (file.Name, file.Key, file.Size));
        Assert.False(page.HasMore);
    }

    [Fact]
    public async Task Load_more_continues_where_the_first_page_ended()
    {
        // Builds 1001 keys, k0000 to k1000. The zero padding keeps text order equal to numeric
        // order, so the two pages joined must match the array. A first page with more to come
        // shows a page holds fewer than 1001 keys.
        var keys = Enumerable.Range(0, 1001).Select(i => $"k{i:D4}").ToArray();
        var bucket = await moto.NewBucketAsync(keys);

        var first = await _s3.ListAsync(bucket, "");
        Assert.True(first.HasMore);
        var second = await _s3.ListAsync(bucket, "", first.NextToken);

        Assert.False(second.HasMore);
        Assert.Equal(keys, first.Items.Concat(second.Items).Select(i => i.Key));
    }

    [Fact]
    public async Task Upload_then_download_of_the_whole_folder_brings_the_content_back()
    {
        var bucket = await moto.NewBucketAsync();
        var local = Path.Combine(_temp, "a.txt");
        File.WriteAllText(local, "contenido");
        // 9 is the length of "contenido".
        var up = new TransferItem { Direction = TransferDirection.Upload, TotalBytes = 9 };

        await _s3.UploadAsync(local, bucket, "docs/sub/a.txt", up, CancellationToken.None);
        Assert.Equal(9, up.Transferred);

        // como OnDownload con una carpeta seleccionada
        var folder = Assert.Single((await _s3.ListAsync(bucket, "")).Items);
        var dest = Path.Combine(_temp, "destino");
        foreach (var file in (await _s3.ListAllRecursiveAsync(bucket, folder.Key)).Where(o => o.Kind == S3ItemKind.File))
        {
            // Builds the local path from the folder name plus the rest of the key. Key
            // "docs/sub/a.txt" under folder key "docs/" gives "docs/sub/a.txt" inside destino.
            var target = LocalPaths.SafeLocalPath(dest, folder.Name + "/" + file.Key[folder.Key.Length..])!;
            var down = new TransferItem { TotalBytes = file.Size };
            await _s3.DownloadAsync(file, LocalPaths.UniquePath(target), down, CancellationToken.None);
            Assert.Equal(9, down.Transferred);
        }

        Assert.Equal("contenido", File.ReadAllText(Path.Combine(dest, "docs", "sub", "a.txt")));
    }

    [Fact]
    public async Task New_folder_shows_as_a_folder()
    {
        var bucket = await moto.NewBucketAsync("docs/");

        // Spaces around the name and its trailing slash are dropped, giving the key "docs/fotos/".
        await _s3.CreateFolderAsync(bucket, "docs/", " fotos/ ");

        var item = Assert.Single((await _s3.ListAsync(bucket, "docs/")).Items);
        Assert.Equal((S3ItemKind.Folder, "fotos", "docs/fotos/"), (item.Kind, item.Name, item.Key));
    }

    [Fact]
    public async Task Rename_moves_a_file_and_a_whole_folder()
    {
        var bucket = await moto.NewBucketAsync("a/old.txt", "d/", "d/x/y.txt", "d2/z.txt");
        var items = (await _s3.ListAsync(bucket, "")).Items;
        var file = Assert.Single((await _s3.ListAsync(bucket, "a/")).Items);

        // A file keeps its folder on rename. A folder rename moves the marker and everything under
        // "d/" to "e/" while "d2/" stays, even though it also begins with "d".
        await _s3.RenameAsync(file, "new.txt");
        await _s3.RenameAsync(items.Single(i => i.Name == "d"), "e");

        Assert.Equal(["a/new.txt", "d2/z.txt", "e/", "e/x/y.txt"], await AllKeysAsync(bucket));
    }

    [Fact]
    public async Task Delete_of_a_folder_takes_its_content_and_nothing_else()
    {
        var bucket = await moto.NewBucketAsync("keep.txt", "d/", "d/x/y.txt", "d2/z.txt");
        var folder = (await _s3.ListAsync(bucket, "")).Items.Single(i => i.Name == "d");

        // como OnDelete: el contenido y el marcador de la carpeta
        var keys = (await _s3.ListAllRecursiveAsync(bucket, folder.Key)).Select(o => o.Key).Append(folder.Key);
        await _s3.DeleteObjectsAsync(bucket, keys.Distinct());

        Assert.Equal(["d2/z.txt", "keep.txt"], await AllKeysAsync(bucket));
    }

    [Fact]
    public async Task Share_link_downloads_the_object_for_an_hour()
    {
        var bucket = await moto.NewBucketAsync("docs/a.txt");

        var url = _s3.GetPreSignedUrl(bucket, "docs/a.txt", TimeSpan.FromHours(1));

        // Accepts X-Amz-Expires of either 3600 or 3601 for the one-hour lifetime.
        Assert.Matches("X-Amz-Expires=360[01]&", url);
        using var http = new HttpClient();
        Assert.Equal("hola", await http.GetStringAsync(url));
    }

    [Fact]
    public async Task Properties_read_the_object_size()
    {
        var bucket = await moto.NewBucketAsync("docs/a.txt");

        var head = await _s3.HeadAsync(bucket, "docs/a.txt");

        // 4 is the length of the body "hola".
        Assert.Equal(4, head.ContentLength);
    }
}
