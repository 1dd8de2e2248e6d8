/*
 * Edits accounts on an observable list built from the caller's profile objects. The list selection
 * drives a bound form. The secret is copied by hand between the PasswordBox and SecretAccessKey,
 * because WPF cannot bind PasswordBox.Password. The caller reads Profiles and Selected after a
 * true DialogResult. OnProbe builds an S3Service for the selected profile and reports success, or
 * an explained failure, plus the bucket's region for AWS accounts.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using S3Explorer.Models;
using S3Explorer.Services;

namespace S3Explorer.Views;

/// <summary>
/// Alta, edición y baja de cuentas. Edita los perfiles en memoria: con «Guardar» el llamador
/// guarda <see cref="Profiles"/>; al cancelar vuelve a leer el disco.
/// </summary>
public partial class ProfilesWindow : Window
{
    private readonly ObservableCollection<ConnectionProfile> _profiles;

    public List<ConnectionProfile> Profiles => _profiles.ToList();

    public ConnectionProfile? Selected => LstProfiles.SelectedItem as ConnectionProfile;

    public ProfilesWindow(List<ConnectionProfile> profiles, ConnectionProfile? current)
    {
        InitializeComponent();
        // The collection copies references, not profiles. Field edits change the caller's objects,
        // while adding and removing only touch this list until Profiles is read.
        _profiles = new ObservableCollection<ConnectionProfile>(profiles);
        LstProfiles.ItemsSource = _profiles;
        // Matches the current profile by Id. A null current profile, or one with no match, leaves
        // nothing selected.
        LstProfiles.SelectedItem = _profiles.FirstOrDefault(p => p.Id == current?.Id);
    }

    private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        Form.DataContext = Selected;
        Form.IsEnabled = Selected != null;
        PwdSecret.Password = Selected?.SecretAccessKey ?? "";
        TxtProbe.Text = "";
    }

    private void OnSecretChanged(object sender, RoutedEventArgs e)
    {
        if (Selected != null) Selected.SecretAccessKey = PwdSecret.Password;
    }

    /// <summary>
    /// ConnectionProfile raises no change notifications, so the list is redrawn to show an edited
    /// name.
    /// </summary>
    private void OnNameEdited(object sender, RoutedEventArgs e) => LstProfiles.Items.Refresh();

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // The new profile gets a fresh Id from its initialiser. Selecting it loads it into the
        // form straight away.
        var profile = new ConnectionProfile { Name = "Nueva cuenta" };
        _profiles.Add(profile);
        LstProfiles.SelectedItem = profile;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (Selected != null) _profiles.Remove(Selected);
    }

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Con buckets fijos prueba el primero (y su carpeta); si no, lista los buckets. En AWS dice
    /// además la región real del bucket.
    /// </summary>
    private async void OnProbe(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;

        BtnProbe.IsEnabled = false;
        TxtProbe.Text = "Probando…";
        try
        {
            // The client is disposed when the try block ends, whether the probe worked or not.
            using var s3 = new S3Service(profile);
            string? bucket = null;
            string message;
            try
            {
                var fixedBuckets = profile.FixedBucketList;
                // Fixed buckets probe only the first entry. For example, "bucket/carpeta" splits
                // into bucket "bucket" and prefix "carpeta/".
                if (fixedBuckets.Count > 0)
                {
                    (bucket, var prefix) = S3Service.SplitBucketPath(fixedBuckets[0]);
                    await s3.ProbeAsync(bucket, prefix);
                    message = "Conexión correcta.";
                }
                else
                {
                    var buckets = await s3.ListBucketsAsync();
                    // The first listed bucket is used for the region lookup. An empty list leaves
                    // bucket null and skips the lookup.
                    bucket = buckets.FirstOrDefault()?.Bucket;
                    message = $"Conexión correcta: {buckets.Count} bucket(s).";
                }
            }
            catch (Exception ex)
            {
                // For fixed buckets, bucket is already set before the failure. The region lookup
                // below still runs and can add its line to the error text.
                message = S3Service.Explain(ex);
            }

            // Looks up the region only for accounts without a service URL, meaning AWS. A null
            // result adds nothing.
            if (string.IsNullOrWhiteSpace(profile.ServiceUrl) && bucket != null
                && await s3.TryResolveRegionAsync(bucket) is { } region)
                message += $"\n\nRegión del bucket «{bucket}»: {region}.";
            TxtProbe.Text = message;
        }
        catch (Exception ex)
        {
            // Catches a failure from building the client or from the region lookup, which the
            // inner catch does not cover.
            TxtProbe.Text = S3Service.Explain(ex);
        }
        finally
        {
            BtnProbe.IsEnabled = true;
        }
    }
}
