/*
 * Mounts the current bucket and prefix as a drive through MountManager and lists the mounts it
 * holds, each with an unmount button. The provider's prerequisite check enables or disables the
 * mount button. After every mount or unmount attempt, whether it worked or failed, Refresh
 * rebuilds the free letters and the mount list.
 */
using System.IO;
using System.Windows;
using S3Explorer.Models;
using S3Explorer.Mount;

namespace S3Explorer.Views;

/// <summary>Monta el bucket/carpeta actual como unidad y desmonta las ya montadas.</summary>
public partial class MountWindow : Window
{
    private readonly ConnectionProfile _profile;
    private readonly string _bucket;
    private readonly string _prefix;

    public MountWindow(ConnectionProfile profile, string bucket, string prefix)
    {
        InitializeComponent();
        _profile = profile;
        _bucket = bucket;
        _prefix = prefix;

        TxtTarget.Text = $"s3://{bucket}/{prefix}";
        var status = MountManager.Provider.CheckPrerequisites();
        TxtProvider.Text = $"{MountManager.Provider.Name} · {status.Message}";
        BtnMount.IsEnabled = status.Ready;
        Refresh();
    }

    /// <summary>Letras libres (de D a Z) y unidades montadas.</summary>
    private void Refresh()
    {
        // Counts a letter as taken if the system already shows it as a drive or if MountManager
        // already holds a mount on it.
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0]))
            .Concat(MountManager.Active.Select(m => m.Letter)).ToHashSet();
        CmbLetter.ItemsSource = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c).Where(c => !used.Contains(c)).ToList();
        // Preselects the highest free letter, Z when it is free. With none free the index is -1,
        // nothing is selected and OnMount does nothing.
        CmbLetter.SelectedIndex = CmbLetter.Items.Count - 1;
        LstActive.ItemsSource = MountManager.Active.ToList();
    }

    private async void OnMount(object sender, RoutedEventArgs e)
    {
        if (CmbLetter.SelectedItem is not char letter) return;

        BtnMount.IsEnabled = false;
        try
        {
            // A failure is shown as a warning. The finally block re-enables the button and
            // refreshes in every case.
            await MountManager.MountAsync(new MountRequest(_profile, _bucket, _prefix, letter));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "S3Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnMount.IsEnabled = true;
            Refresh();
        }
    }

    private async void OnUnmount(object sender, RoutedEventArgs e)
    {
        // The unmount button's Tag carries the ActiveMount it belongs to.
        if ((sender as FrameworkElement)?.Tag is not ActiveMount mount) return;
        try
        {
            await MountManager.UnmountAsync(mount);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "S3Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }
}
