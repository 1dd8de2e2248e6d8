using System.Diagnostics;
using S3Explorer.Mount;

namespace S3Explorer.Tests;

/// <summary>Job 15, with Debian's rclone and fuse3 in place of rclone and WinFsp.</summary>
[Collection("moto")]
public sealed class MountTests(MotoServer moto)
{
    [Fact]
    public async Task Mount_serves_the_folder_as_a_drive_until_unmounted()
    {
        // rclone no arranca con AWS_CA_BUNDLE en su entorno
        Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", null);
        var bucket = await moto.NewBucketAsync("docs/a.txt");
        // En Linux rclone monta "M:" como carpeta del directorio de trabajo.
        var drive = Path.GetFullPath("M:");
        Directory.CreateDirectory(drive);
        try
        {
            Assert.True(MountManager.Provider.CheckPrerequisites().Ready);
            var mount = await MountManager.MountAsync(new MountRequest(moto.Profile(), bucket, "docs/", 'M'));

            Assert.Equal("hola", File.ReadAllText(Path.Combine(drive, "a.txt")));

            await MountManager.UnmountAsync(mount);
            Assert.Empty(MountManager.Active);
        }
        finally
        {
            Process.Start("fusermount3", ["-u", drive]).WaitForExit();
            Directory.Delete(drive);
        }
    }
}
