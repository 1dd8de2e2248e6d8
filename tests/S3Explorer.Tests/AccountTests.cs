/*
 * Runs integration tests on the shared moto server: profiles saved and reloaded with the secret
 * kept out of the file, bucket listing plus a fixed bucket path's folder, and the message for
 * probing a missing bucket.
 */
using S3Explorer.Services;

namespace S3Explorer.Tests;

/// <summary>Jobs 1 to 3, 14 and 16: accounts on disk, connecting, testing an account.</summary>
[Collection("moto")]
public sealed class AccountTests(MotoServer moto)
{
    [Fact]
    public void Profiles_come_back_from_disk_with_the_secret_never_in_clear()
    {
        // ProfileStore sigue a ApplicationData: $XDG_CONFIG_HOME en Linux
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var saved = moto.Profile("bucket/carpeta");
        saved.SecretAccessKey = "s3cr3t-key";

        // The reloaded profile must carry the same Id, display name, decrypted secret and
        // endpoint.
        ProfileStore.Save([saved]);

        var file = Path.Combine(ProfileStore.Folder, "profiles.json");
        Assert.DoesNotContain("s3cr3t-key", File.ReadAllText(file));
        var loaded = Assert.Single(ProfileStore.Load());
        Assert.Equal((saved.Id, "moto", "s3cr3t-key", moto.Url), (loaded.Id, loaded.DisplayName, loaded.SecretAccessKey, loaded.EndpointText));
        Assert.Equal(["bucket/carpeta"], loaded.FixedBucketList);

        // Broken JSON must make Load return an empty list rather than throw.
        File.WriteAllText(file, "[{ roto");
        Assert.Empty(ProfileStore.Load());
    }

    [Fact]
    public async Task Connect_lists_the_buckets_and_a_fixed_bucket_path_lists_that_folder()
    {
        var bucket = await moto.NewBucketAsync("logs/2024/a.txt", "otro.txt");
        var profile = moto.Profile($"{bucket}/logs");
        using var s3 = new S3Service(profile);

        Assert.Contains(bucket, (await s3.ListBucketsAsync()).Select(b => b.Name));

        var (fixedBucket, prefix) = S3Service.SplitBucketPath(profile.FixedBucketList[0]);
        var page = await s3.ListAsync(fixedBucket, prefix);
        // With prefix "logs/" only one level is listed: the single subfolder shows up, and neither
        // the object inside it nor otro.txt at the root does.
        Assert.Equal("2024", Assert.Single(page.Items).Name);
    }

    [Fact]
    public async Task Probe_of_a_missing_bucket_explains_it()
    {
        using var s3 = new S3Service(moto.Profile());

        // The random eight-character suffix makes sure the bucket name does not exist.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => s3.ProbeAsync("no-existe-" + Guid.NewGuid().ToString("N")[..8]));

        Assert.Equal("Ese bucket no existe (o no es visible para este usuario).", S3Service.Explain(ex));
    }
}
