/*
 * Drives the main window of an S3 browser. It connects with a saved profile, lists buckets in the
 * side list and objects in the main list, and routes uploads, downloads, renames, deletes, links
 * and mounts through the current S3Service and a shared TransferQueue. Every listing goes through
 * NavigateAsync, which replaces _navCts so that a newer navigation cancels an older one, and which
 * can record a NavEntry for back/forward history. _bucket, _prefix and _rootPrefix together
 * describe the current location. Crumbs, up navigation, uploads and the object operations all read
 * them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Amazon.S3.Model;
using Microsoft.Win32;
using S3Explorer.Models;
using S3Explorer.Mount;
using S3Explorer.Services;
using S3Explorer.Views;

namespace S3Explorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every upload and download. Its Items feed LstTransfers, and its Changed event
    /// refreshes the transfer panel header.
    /// </summary>
    private readonly TransferQueue _queue = new();

    /// <summary>
    /// Profiles as last read from ProfileStore or accepted from the profiles dialog. ConnectAsync
    /// and OnManageProfiles save this list back.
    /// </summary>
    private List<ConnectionProfile> _profiles = new();
    /// <summary>
    /// Active profile. It stays null until the first connection, and reconnecting and mounting are
    /// blocked while it is null.
    /// </summary>
    private ConnectionProfile? _profile;
    /// <summary>
    /// Client used for every listing and operation. It is null before the first connection, so most
    /// handlers return early in that case.
    /// </summary>
    private S3Service? _s3;

    /// <summary>
    /// An empty string means no bucket is open. Crumbs then show a placeholder, and RequireBucket
    /// blocks uploads, folder creation and mounting.
    /// </summary>
    private string _bucket = "";
    /// <summary>
    /// Current key prefix inside _bucket. Uploads prepend it directly to the file name, so prefix
    /// 'docs/' and file 'a.txt' give key 'docs/a.txt'.
    /// </summary>
    private string _prefix = "";
    /// <summary>Prefijo “raíz”: si el bucket se eligió con trayecto, es donde aterrizó el listado.</summary>
    private string _rootPrefix = "";

    /// <summary>
    /// Backing collection for LstObjects. The filter acts on its default collection view instead of
    /// removing items, so Fill's counts always cover every loaded item.
    /// </summary>
    private readonly ObservableCollection<S3Item> _items = new();

    /// <summary>
    /// Replaced on every navigation and bucket reload. OnLoadMore borrows its current token, so a
    /// later navigation also cancels a pending page load.
    /// </summary>
    private CancellationTokenSource _navCts = new();
    /// <summary>
    /// Continuation token for the next page of the current listing. It is reset to null on each
    /// navigation, and OnLoadMore does nothing while it is null.
    /// </summary>
    private string? _nextToken;

    /// <summary>
    /// Back/forward history, capped at 100 entries. _historyIndex points at the current entry, or
    /// is -1 when the history is empty.
    /// </summary>
    private readonly List<NavEntry> _history = new();
    private int _historyIndex = -1;
    /// <summary>
    /// Raised while SelectBucketSilently changes the side list selection. OnBucketSelected then
    /// ignores that change instead of starting a second navigation.
    /// </summary>
    private bool _suppressBucketSelection;

    public MainWindow()
    {
        // Binds the lists to their collections and hooks the events. Profile loading and the first
        // connection are deferred to Loaded.
        InitializeComponent();
        LstObjects.ItemsSource = _items;
        LstTransfers.ItemsSource = _queue.Items;
        _queue.Changed += UpdateTransferPanel;
        // PreviewKeyDown on the window sees keys before focused controls do. That is why
        // Alt+arrows, F5 and Backspace are handled here for the whole window.
        PreviewKeyDown += OnWindowKeyDown;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reconnects to the profile with the latest LastUsed. With no profiles, it shows the empty
        // view offering to add an account.
        _profiles = ProfileStore.Load();
        UpdateChrome();

        // OrderByDescending puts the newest LastUsed first, so of two profiles the one used most
        // recently is reopened.
        var last = _profiles.OrderByDescending(p => p.LastUsed).FirstOrDefault();
        if (last != null)
            await ConnectAsync(last);
        else
            ShowEmpty("Conecta una cuenta para empezar", "Añadir cuenta", "\uE7B8");
    }

    // ------------------------------------------------------------ conexión

    /// <summary>
    /// Cambia el cliente activo SIN dispose inmediato: si hay un copiado en curso aún mantiene su
    /// copia, así que el anterior solo se libera cuando no hay transferencias activas.
    /// </summary>
    private void SwapService(S3Service fresh)
    {
        var previous = _s3;
        _s3 = fresh;
        // With transfers running, the previous client stays alive for them and is not disposed
        // here; only the _s3 reference changes. Every queued item was enqueued together with the
        // client current at that time.
        if (_queue.ActiveCount == 0)
            previous?.Dispose();
    }

    private async Task ConnectAsync(ConnectionProfile profile)
    {
        // Makes the profile active and stamps LastUsed in UTC. It then saves all profiles so the
        // next start picks this one, and reloads the header and the bucket list.
        _profile = profile;
        SwapService(new S3Service(profile));

        profile.LastUsed = DateTime.UtcNow;
        ProfileStore.Save(_profiles);

        UpdateChrome();
        await LoadBucketsAsync();
    }

    private async Task LoadBucketsAsync()
    {
        // Returns the window to the bucket level: it clears the location, items and history. It
        // then fills the side list either from the profile's fixed list, without any request, or
        // from a bucket listing call.
        if (_s3 == null) return;

        // A folder listing still in flight must not fill the list or hide the veil.
        _navCts.Cancel();
        _navCts.Dispose();
        _navCts = new CancellationTokenSource();

        _bucket = "";
        _prefix = "";
        _rootPrefix = "";
        _items.Clear();
        ClearHistory();
        RebuildCrumbs();

        // Each fixed entry may be a bucket name alone or a bucket plus a path. SplitBucketPath
        // separates the two, and the path becomes the item's Key, which OnBucketSelected later
        // uses as _rootPrefix.
        var fixedBuckets = _profile?.FixedBucketList ?? [];
        if (fixedBuckets.Count > 0)
        {
            LstBuckets.ItemsSource = fixedBuckets.Select(entry =>
            {
                // If SplitBucketPath gives bucket 'logs' and key 'app/', the name shown is
                // 'logs/app' after TrimEnd. An empty key shows just 'logs'.
                var (bucket, key) = S3Service.SplitBucketPath(entry);
                return new S3Item
                {
                    Kind = S3ItemKind.Bucket,
                    Name = key.Length == 0 ? bucket : bucket + "/" + key.TrimEnd('/'),
                    Bucket = bucket,
                    Key = key
                };
            }).ToList();

            TxtBucketHint.Text = "Buckets fijados en el perfil.";
            TxtBucketHint.Visibility = Visibility.Visible;
            Status($"{fixedBuckets.Count} bucket(s) del perfil.");

            // Selecting the first fixed entry raises the selection change that OnBucketSelected
            // handles, so that entry is opened at once.
            if (fixedBuckets.Count > 0) LstBuckets.SelectedIndex = 0;
            return;
        }

        Busy(true, "Listando buckets…");
        try
        {
            var buckets = await _s3.ListBucketsAsync();
            LstBuckets.ItemsSource = buckets;
            TxtBucketHint.Visibility = Visibility.Collapsed;
            Status($"{buckets.Count} bucket(s).");

            if (buckets.Count == 0)
                ShowEmpty("Esta cuenta no tiene buckets.");
            else
                ShowEmpty(null);
        }
        catch (Exception ex)
        {
            // Any failure here is presented as a permission problem. The side list is emptied, and
            // the empty view's action offers to edit the account so the fixed bucket list can be
            // filled in.
            LstBuckets.ItemsSource = null;
            TxtBucketHint.Text = "Sin permiso para listar buckets. Fija el nombre del bucket en el perfil.";
            TxtBucketHint.Visibility = Visibility.Visible;
            ShowEmpty(S3Service.Explain(ex) + "\n\nSi el usuario IAM solo tiene acceso a un bucket concreto, edita la cuenta y escribe su nombre en «Buckets fijos».",
                "Editar cuenta", "\uE7BA");
            Status("No se pudieron listar los buckets.");
        }
        finally
        {
            Busy(false);
        }
    }

    private async Task NavigateAsync(string bucket, string prefix, bool record = true)
    {
        // Single listing path used for buckets, folders, crumbs, history, up and refresh. It
        // cancels any earlier navigation, optionally records the location, resets items, filter
        // and paging, then loads the first page. record is false only when replaying history, so
        // moving back or forward does not push a new entry.
        if (_s3 == null) return;

        _navCts.Cancel();
        _navCts.Dispose();
        _navCts = new CancellationTokenSource();
        var ct = _navCts.Token;

        // The entry stores the current _rootPrefix. Going back later can then restore which fixed
        // path the crumbs and OnGoUp treat as root.
        if (record)
            PushHistory(new NavEntry(bucket, prefix, _rootPrefix));

        _bucket = bucket;
        _prefix = prefix;
        _nextToken = null;
        _items.Clear();
        // The filter is reset so a newly listed folder is not shown through the previous folder's
        // query.
        TxtFilter.Text = "";

        RebuildCrumbs();
        ShowEmpty(null);

        Busy(true, "Listando objetos…");
        try
        {
            var page = await _s3.ListAsync(bucket, prefix, ct: ct);
            // A newer navigation may have started during the await. It now owns the list, so this
            // stale page is dropped.
            if (ct.IsCancellationRequested) return;

            Fill(page);
            if (_items.Count == 0) ShowEmpty("Esta carpeta está vacía.", null, "\uE8B7");
        }
        catch (OperationCanceledException)
        {
            // navegación reemplazada por otra
        }
        catch (Exception ex)
        {
            ShowEmpty(S3Service.Explain(ex), null, "\uE7BA");
            Status("Error al listar.");
        }
        finally
        {
            // When cancelled, the newer navigation owns the veil; hiding it here would hide that
            // navigation's busy state.
            if (!ct.IsCancellationRequested) Busy(false);
        }
    }

    private void Fill(ListPage page)
    {
        // Appends the page, then recomputes the status over all loaded items, not just this page.
        // After a second page, the folder and object counts and the total size include both pages.
        foreach (var item in page.Items) _items.Add(item);

        _nextToken = page.NextToken;
        BtnMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;

        var folders = _items.Count(i => i.IsFolder);
        var files = _items.Count - folders;
        // Folders are left out of the size total, so only file sizes are summed.
        var size = _items.Where(i => !i.IsFolder).Sum(i => i.Size);
        Status($"{folders} carpeta(s), {files} objeto(s) · {S3Item.FormatSize(size)}" +
               (page.HasMore ? " · hay más páginas" : ""));
    }

    private async void OnLoadMore(object sender, RoutedEventArgs e)
    {
        // Continues the current listing with the current navigation's token, without replacing it.
        // Only a new navigation can cancel it, and the filtered catch swallows only that kind of
        // cancellation.
        if (_s3 == null || _nextToken == null) return;

        var ct = _navCts.Token;
        Busy(true, "Cargando más…");
        try
        {
            // _nextToken resumes where the last page ended. Fill then overwrites it with the token
            // for the following page, or null.
            var page = await _s3.ListAsync(_bucket, _prefix, _nextToken, ct);
            if (ct.IsCancellationRequested) return;
            Fill(page);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // navegación reemplazada por otra
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
        finally
        {
            if (!ct.IsCancellationRequested) Busy(false);
        }
    }

    // ------------------------------------------------------ migas / filtro

    private void RebuildCrumbs()
    {
        // Rebuilds the breadcrumb bar from _bucket, _rootPrefix and _prefix. The root crumb jumps
        // to _rootPrefix, and each further crumb targets the prefix accumulated up to its segment.
        Crumbs.Items.Clear();
        if (string.IsNullOrEmpty(_bucket))
        {
            Crumbs.Items.Add(Crumb("Selecciona un bucket", null, muted: true));
            return;
        }

        // La miga raíz muestra el bucket junto con el trayecto fijado, si lo hay.
        var rootCaption = _rootPrefix.Length == 0 ? _bucket : _bucket + "/" + _rootPrefix.TrimEnd('/');
        // The lambda reads _bucket and _rootPrefix when clicked, not when built. The returned task
        // is discarded, so errors are left to NavigateAsync's own handling.
        Crumbs.Items.Add(Crumb(rootCaption, () => NavigateAsync(_bucket, _rootPrefix)));

        // With _rootPrefix 'app/' and _prefix 'app/logs/daily/', relative is 'logs/daily/', and
        // the crumbs target 'app/logs/' and 'app/logs/daily/'. A prefix outside the root is used
        // whole.
        var relative = _prefix.StartsWith(_rootPrefix, StringComparison.Ordinal) ? _prefix[_rootPrefix.Length..] : _prefix;
        var acc = _rootPrefix;
        foreach (var segment in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            acc += segment + "/";
            // Copied into a per-iteration local so each lambda captures its own prefix rather than
            // the final value of acc.
            var target = acc;
            Crumbs.Items.Add(Separator());
            Crumbs.Items.Add(Crumb(segment, () => NavigateAsync(_bucket, target)));
        }
    }

    private UIElement Crumb(string text, Action? onClick, bool muted = false)
    {
        // A null onClick produces plain text, which is used for the placeholder. Otherwise it
        // produces a tool-styled button that runs onClick.
        if (onClick == null)
        {
            return new TextBlock
            {
                Text = text,
                Margin = new Thickness(8, 5, 8, 5),
                Foreground = (Brush)FindResource(muted ? "B.Muted" : "B.Text")
            };
        }

        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("Btn.Tool"),
            Padding = new Thickness(7, 3, 7, 3)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Chevron glyph between crumbs, drawn with the icon font resource.
    /// </summary>
    private UIElement Separator() => new TextBlock
    {
        Text = "\uE76C",
        FontFamily = (FontFamily)FindResource("F.Icons"),
        FontSize = 9,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = (Brush)FindResource("B.Muted")
    };

    private async void OnBucketSelected(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a side entry makes its Key the new root before navigating. Crumbs and OnGoUp
        // then stop at that fixed path.
        if (_suppressBucketSelection) return; // provocado por la navegación atrás/adelante

        if (LstBuckets.SelectedItem is not S3Item item) return;

        _rootPrefix = item.Key;
        await NavigateAsync(item.Bucket, item.Key);
    }

    /// <summary>
    /// Doble clic sobre un bucket o el botón de conectar de la barra de herramientas: lee de nuevo el
    /// perfil del disco y reconecta. Sirve para aplicar un cambio de credenciales sin reiniciar.
    /// </summary>
    private async void OnBucketDoubleClick(object sender, MouseButtonEventArgs e) => await ReconnectSelectedAsync();

    private async void OnConnectSelected(object sender, RoutedEventArgs e) => await ReconnectSelectedAsync();

    private async Task ReconnectSelectedAsync()
    {
        // Uses the profile as saved on disk. If its Id is no longer stored, the in-memory profile
        // is kept and used.
        if (_profile == null)
        {
            Warn("No hay ninguna cuenta configurada todavía.");
            return;
        }

        // Tomar el perfil en memoria sería insuficiente: el usuario pudo haberlo editado ahora.
        var fresh = ProfileStore.Load().FirstOrDefault(p => p.Id == _profile.Id);
        if (fresh != null)
        {
            _profiles = ProfileStore.Load();
            _profile = fresh;
        }

        // The selection is read before reconnecting because LoadBucketsAsync would reset the side
        // list.
        var selected = LstBuckets.SelectedItem as S3Item;
        SwapService(new S3Service(_profile));   // el anterior solo se libera si no hay transferencias en curso

        UpdateChrome();

        // With nothing selected, the bucket list is loaded again with the new client.
        if (selected == null)
        {
            await LoadBucketsAsync();
            return;
        }

        // En muchos permisos IAM el GET en `/` devuelve Access Denied aun estando el acceso
        // correcto al bucket concreto. Vamos directo a listar con el nuevo cliente.
        Status("Reconectando a " + selected.Name + "…");
        // The reconnected entry's Key becomes the root again, as in OnBucketSelected.
        _rootPrefix = selected.Key;
        await NavigateAsync(selected.Bucket, selected.Key);
    }

    private async void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Folders open in place. Files go through OnDownload with its destination folder picker;
        // the mouse event args pass as RoutedEventArgs because they derive from it.
        if (LstObjects.SelectedItem is not S3Item item) return;

        if (item.IsFolder)
            await NavigateAsync(item.Bucket, item.Key);
        else
            OnDownload(sender, e);
    }

    // ------------------------------------------------------- atrás / adelante

    private void PushHistory(NavEntry entry)
    {
        // Repetir la misma ubicación (p. ej. pulsar dos veces el mismo bucket) no deja dos entradas.
        if (_historyIndex >= 0 && _history[_historyIndex] == entry) return;

        // Navegar tras «Atrás» borra la rama de «Adelante», como en un navegador.
        if (_historyIndex < _history.Count - 1)
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);

        // NavEntry is a record, so the duplicate check compares bucket, prefix and root by value.
        // Adding the entry makes it current.
        _history.Add(entry);
        _historyIndex = _history.Count - 1;

        // Past 100 entries, the oldest is dropped and the index is shifted so it still points at
        // the entry just added.
        if (_history.Count > 100)
        {
            _history.RemoveAt(0);
            _historyIndex--;
        }

        UpdateNavButtons();
    }

    private void ClearHistory()
    {
        // Called when returning to the bucket level, so Back cannot reach folders of the previous
        // listing or connection.
        _history.Clear();
        _historyIndex = -1;
        UpdateNavButtons();
    }

    private void UpdateNavButtons()
    {
        // Back needs an entry before the current one, and Forward needs one after it.
        BtnBack.IsEnabled = _historyIndex > 0;
        BtnForward.IsEnabled = _historyIndex >= 0 && _historyIndex < _history.Count - 1;
    }

    private async void OnGoBack(object sender, RoutedEventArgs e) => await GoHistoryAsync(-1);

    private async void OnGoForward(object sender, RoutedEventArgs e) => await GoHistoryAsync(+1);

    private async Task GoHistoryAsync(int delta)
    {
        // The index moves before navigating, and NavigateAsync is called with record false so the
        // history itself is left unchanged. Moves out of range, including on an empty history, do
        // nothing.
        var target = _historyIndex + delta;
        if (target < 0 || target >= _history.Count) return;
        _historyIndex = target;

        var entry = _history[target];
        _rootPrefix = entry.RootPrefix;
        SelectBucketSilently(entry.Bucket, entry.RootPrefix);
        await NavigateAsync(entry.Bucket, entry.Prefix, record: false);
        // Needed here because with record false PushHistory, which normally refreshes the buttons,
        // is never called.
        UpdateNavButtons();
    }

    /// <summary>Refleja en la lista lateral la ubicación ya navegada por atrás/adelante, sin disparar otra navegación.</summary>
    private void SelectBucketSilently(string bucket, string rootPrefix)
    {
        // ItemsSource is null after a failed bucket listing, and then nothing is selected.
        if (LstBuckets.ItemsSource is not IEnumerable<S3Item> buckets) return;

        var match = buckets.FirstOrDefault(i => i.Bucket == bucket && i.Key == rootPrefix);
        // A missing entry leaves the side list as it is. An already selected one needs no change,
        // which also avoids raising the selection event.
        if (match == null || ReferenceEquals(match, LstBuckets.SelectedItem)) return;

        _suppressBucketSelection = true;
        try
        {
            LstBuckets.SelectedItem = match;
        }
        finally
        {
            _suppressBucketSelection = false;
        }
    }

    private async void OnGoUp(object sender, RoutedEventArgs e)
    {
        // Goes to the parent prefix, but never above _rootPrefix. At the root, it returns to the
        // bucket list only when there is no fixed path; otherwise it does nothing.
        if (string.IsNullOrEmpty(_bucket)) return;

        if (_prefix == _rootPrefix)
        {
            if (_rootPrefix.Length == 0) await LoadBucketsAsync();
            return;
        }

        // The trailing slash is trimmed before ParentPrefix is called. If the parent is shorter
        // than the root, for example parent '' under root 'app/', it is clamped to 'app/'.
        var parent = S3Service.ParentPrefix(_prefix.TrimEnd('/'));
        if (parent.Length < _rootPrefix.Length) parent = _rootPrefix;
        await NavigateAsync(_bucket, parent);
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        // Without an open bucket, it reloads the buckets; otherwise it lists the current prefix
        // again, which also records it in history unless it equals the current entry.
        if (string.IsNullOrEmpty(_bucket))
            await LoadBucketsAsync();
        else
            await NavigateAsync(_bucket, _prefix);
    }

    private async void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must be exactly Alt. With Alt held, WPF reports the key in SystemKey rather
        // than Key, which is why the Alt checks read SystemKey.
        var alt = e.KeyboardDevice.Modifiers == ModifierKeys.Alt;

        if (alt && e.SystemKey == Key.Left) { e.Handled = true; await GoHistoryAsync(-1); return; }
        if (alt && e.SystemKey == Key.Right) { e.Handled = true; await GoHistoryAsync(+1); return; }
        if (alt && e.SystemKey == Key.Up) { e.Handled = true; OnGoUp(sender, e); return; }

        if (e.Key == Key.F5)
        {
            OnRefresh(sender, e);
            e.Handled = true;
            return;
        }

        // Backspace goes back, except while the filter box has focus, where it must keep editing
        // the text.
        if (e.Key == Key.Back && !TxtFilter.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            await GoHistoryAsync(-1);
        }
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Delete and F2 reuse the toolbar handlers, which read the current selection themselves.
        if (e.Key == Key.Delete)
        {
            OnDelete(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.F2)
        {
            OnRename(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && LstObjects.SelectedItem is S3Item item)
        {
            // Enter solo entra en carpetas: los archivos no se descargan solos.
            if (item.IsFolder)
            {
                _ = NavigateAsync(item.Bucket, item.Key);
                e.Handled = true;
            }
        }
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Filters the default view of _items by a case-insensitive substring of Name, so 'rep'
        // matches 'Report.pdf'. A blank query removes the filter. The hint follows the raw text,
        // so spaces alone hide the hint while still showing everything.
        var query = TxtFilter.Text.Trim();
        TxtFilterHint.Visibility = TxtFilter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var view = CollectionViewSource.GetDefaultView(_items);
        view.Filter = string.IsNullOrEmpty(query)
            ? null
            : o => o is S3Item item && item.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    // ----------------------------------------------------------------- cuentas

    private async void OnManageProfiles(object sender, RoutedEventArgs e)
    {
        var dialog = new ProfilesWindow(_profiles, _profile) { Owner = this };
        // No se envió (Cancelar o cerrar con la X): se descartan los cambios en memoria y se vuelve a
        // leer lo guardado en disco. Así Cancelar nunca aplica ni mezcla nada, y guardar de verdad
        // solo ocurre cuando el usuario pulsó «Guardar».
        if (dialog.ShowDialog() != true)
        {
            _profiles = ProfileStore.Load();
            return;
        }

        // On save, the dialog's list replaces the stored profiles and is written. A selected
        // profile is connected to; otherwise only the header is refreshed.
        _profiles = dialog.Profiles;
        ProfileStore.Save(_profiles);

        if (dialog.Selected != null)
            await ConnectAsync(dialog.Selected);
        else
            UpdateChrome();
    }

    // --------------------------------------------------------- transferencias

    private void OnUpload(object sender, RoutedEventArgs e)
    {
        // Each chosen file is queued on its own under the current prefix.
        if (!RequireBucket()) return;

        var dialog = new OpenFileDialog { Multiselect = true, Title = "Selecciona archivos para subir" };
        if (dialog.ShowDialog() != true) return;

        foreach (var path in dialog.FileNames)
            EnqueueUpload(path);
    }

    private void EnqueueUpload(string localPath)
    {
        // Paths that no longer exist are skipped without a warning. TotalBytes is the file length
        // at enqueue time.
        if (_s3 == null) return;

        var info = new FileInfo(localPath);
        if (!info.Exists) return;

        // The current client travels with the item, which is why SwapService keeps an older client
        // alive while transfers are active.
        _queue.Enqueue(_s3, new TransferItem
        {
            Direction = TransferDirection.Upload,
            FileName = info.Name,
            Bucket = _bucket,
            Key = _prefix + info.Name,
            LocalPath = localPath,
            TotalBytes = info.Length
        });
        ShowTransfers();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // Files go straight into the chosen folder. Folders are listed recursively, and each file
        // keeps its path below the folder. Targets rejected by SafeLocalPath are counted and
        // reported once at the end.
        if (_s3 == null) return;
        var selected = LstObjects.SelectedItems.Cast<S3Item>().ToList();
        if (selected.Count == 0)
        {
            Warn("Selecciona algo que descargar.");
            return;
        }

        var dialog = new OpenFolderDialog { Title = "Carpeta de destino" };
        if (dialog.ShowDialog() != true) return;
        var dest = dialog.FolderName;
        var skipped = 0;

        foreach (var item in selected)
        {
            if (item.Kind == S3ItemKind.File)
            {
                var target = LocalPaths.SafeLocalPath(dest, item.Name);
                if (target == null) { skipped++; continue; }
                EnqueueDownload(item, target);
                continue;
            }

            Busy(true, "Explorando " + item.Name + "…");
            try
            {
                var content = await _s3.ListAllRecursiveAsync(item.Bucket, item.Key);
                foreach (var file in content.Where(o => o.Kind == S3ItemKind.File))
                {
                    // quitar el prefijo de la carpeta seleccionada para conservar su estructura
                    var relative = file.Key[item.Key.Length..];
                    var target = LocalPaths.SafeLocalPath(dest, item.Name + "/" + relative);
                    if (target == null) { skipped++; continue; }
                    EnqueueDownload(file, target);
                }
            }
            catch (Exception ex)
            {
                // A failed folder listing only warns; the loop goes on with the next selected
                // item.
                Warn(S3Service.Explain(ex));
            }
            finally
            {
                Busy(false);
            }
        }

        if (skipped > 0)
            Warn($"{skipped} objeto(s) omitido(s): su clave en S3 genera una ruta fuera de la carpeta de destino.");

        ShowTransfers();
    }

    private void EnqueueDownload(S3Item item, string localPath)
    {
        // The local path passes through UniquePath when queued, and TotalBytes comes from the
        // listed Size without a new request.
        if (_s3 == null) return;

        _queue.Enqueue(_s3, new TransferItem
        {
            Direction = TransferDirection.Download,
            FileName = item.Name,
            Bucket = item.Bucket,
            Key = item.Key,
            LocalPath = LocalPaths.UniquePath(localPath),
            TotalBytes = item.Size
        });
    }

    // --------------------------------------------------------------- operaciones

    private async void OnNewFolder(object sender, RoutedEventArgs e)
    {
        // Does nothing when the name is cancelled or blank. After creation, the current folder is
        // listed again so the new entry shows.
        if (!RequireBucket() || _s3 == null) return;

        var name = InputWindow.Ask(this, "Nueva carpeta", "Nombre de la carpeta:", "");
        if (string.IsNullOrWhiteSpace(name)) return;

        try
        {
            await _s3.CreateFolderAsync(_bucket, _prefix, name);
            await NavigateAsync(_bucket, _prefix);
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
    }

    private async void OnRename(object sender, RoutedEventArgs e)
    {
        if (_s3 == null || LstObjects.SelectedItem is not S3Item item) return;

        var name = InputWindow.Ask(this, "Renombrar", "Nuevo nombre:", item.Name);
        if (string.IsNullOrWhiteSpace(name) || name == item.Name) return;

        Busy(true, "Renombrando…");
        try
        {
            // A Progress created on the UI thread posts its reports back to it, so RenameAsync can
            // update the veil text.
            IProgress<int> progress = new Progress<int>(n => TxtVeil.Text = $"Renombrando… {n} objeto(s)");
            await _s3.RenameAsync(item, name, progress);
            await NavigateAsync(_bucket, _prefix);
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
        finally
        {
            Busy(false);
        }
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        // Builds the full key list before deleting anything. Files add their own key, and folders
        // add every key listed under them plus their own marker key. Distinct removes overlaps,
        // such as a folder and a file inside it both being selected.
        if (_s3 == null) return;
        var selected = LstObjects.SelectedItems.Cast<S3Item>().ToList();
        if (selected.Count == 0) return;

        var folders = selected.Count(i => i.IsFolder);
        var what = selected.Count == 1 ? $"«{selected[0].Name}»" : $"{selected.Count} elementos";
        var extra = folders > 0 ? "\n\nHay carpetas seleccionadas: se borrará también todo su contenido." : "";

        // No is the default button, so pressing Enter declines the deletion.
        if (MessageBox.Show($"¿Eliminar {what} de forma permanente?{extra}\n\nEsta operación no se puede deshacer.",
                "Confirmar eliminación", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        Busy(true, "Eliminando…");
        try
        {
            var keys = new List<string>();
            foreach (var item in selected)
            {
                if (item.Kind == S3ItemKind.File)
                {
                    keys.Add(item.Key);
                    continue;
                }

                var children = await _s3.ListAllRecursiveAsync(item.Bucket, item.Key);
                keys.AddRange(children.Select(o => o.Key));
                keys.Add(item.Key);  // el marcador de la propia carpeta, si existe
            }

            // The total shown is the count before Distinct, so with overlaps the final number can
            // exceed the keys actually sent.
            IProgress<int> progress = new Progress<int>(n => TxtVeil.Text = $"Eliminando… {n}/{keys.Count}");
            await _s3.DeleteObjectsAsync(_bucket, keys.Distinct(), progress);
            await NavigateAsync(_bucket, _prefix);
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
        finally
        {
            Busy(false);
        }
    }

    private void OnShareLink(object sender, RoutedEventArgs e)
    {
        if (_s3 == null || LstObjects.SelectedItem is not S3Item item) return;
        if (item.IsFolder)
        {
            Warn("Solo se pueden compartir archivos, no carpetas.");
            return;
        }

        try
        {
            // The link expires after one hour, matching the status text.
            var url = _s3.GetPreSignedUrl(item.Bucket, item.Key, TimeSpan.FromHours(1));
            if (TryCopy(url))
                Status("Enlace temporal copiado (válido 1 hora).");
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
    }

    private void OnCopyKey(object sender, RoutedEventArgs e)
    {
        if (LstObjects.SelectedItem is not S3Item item) return;
        if (TryCopy($"s3://{item.Bucket}/{item.Key}"))
            Status("Clave S3 copiada.");
    }

    /// <summary>El portapapeles puede estar bloqueado por otra aplicación; en ese caso se avisa en lugar de petar.</summary>
    private bool TryCopy(string text)
    {
        try
        {
            // Any exception from the clipboard becomes a status message, and false keeps the
            // success text from showing.
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            Status("No se pudo copiar al portapapeles: " + ex.Message);
            return false;
        }
    }

    private async void OnProperties(object sender, RoutedEventArgs e)
    {
        // Only files are handled. Metadata comes from one HeadAsync call: a missing storage class
        // is shown as STANDARD, missing encryption as 'ninguno', and the quotes around the ETag
        // are trimmed.
        if (_s3 == null || LstObjects.SelectedItem is not S3Item item || item.IsFolder) return;

        Busy(true, "Leyendo metadatos…");
        try
        {
            var head = await _s3.HeadAsync(item.Bucket, item.Key);
            MessageBox.Show(
                $"Bucket:\t\t{item.Bucket}\n" +
                $"Clave:\t\t{item.Key}\n" +
                $"Tamaño:\t\t{S3Item.FormatSize(head.ContentLength)} ({head.ContentLength:N0} bytes)\n" +
                $"Tipo:\t\t{head.Headers.ContentType}\n" +
                $"Modificado:\t{head.LastModified?.ToLocalTime():dd/MM/yyyy HH:mm:ss}\n" +
                $"ETag:\t\t{head.ETag?.Trim('"')}\n" +
                $"Clase:\t\t{head.StorageClass?.Value ?? "STANDARD"}\n" +
                $"Cifrado:\t\t{head.ServerSideEncryptionMethod?.Value ?? "ninguno"}",
                "Propiedades - " + item.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Warn(S3Service.Explain(ex));
        }
        finally
        {
            Busy(false);
        }
    }

    private void OnMount(object sender, RoutedEventArgs e)
    {
        if (!RequireBucket() || _profile == null) return;
        // The mount dialog is modal and receives the active profile, bucket and current prefix.
        new MountWindow(_profile, _bucket, _prefix) { Owner = this }.ShowDialog();
    }

    // --------------------------------------------------------- drag & drop

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops into an open bucket show the copy cursor. Handled stops the default drag
        // handling.
        var ok = _s3 != null && !string.IsNullOrEmpty(_bucket) && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDropFiles(object sender, DragEventArgs e)
    {
        if (!RequireBucket()) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // Only existing files are uploaded. Every other dropped path is counted in the folder
        // warning.
        var files = paths.Where(File.Exists).ToList();
        var folders = paths.Length - files.Count;

        foreach (var file in files)
            EnqueueUpload(file);

        if (folders > 0)
            Warn($"{folders} carpeta(s) omitida(s): de momento solo se pueden soltar archivos sueltos.");
    }

    // ------------------------------------------------------------ widget

    private void ShowTransfers()
    {
        PnlTransfers.Visibility = Visibility.Visible;
        // Shows the panel and refreshes its header at once, without waiting for the queue's
        // Changed event.
        UpdateTransferPanel();
    }

    private void UpdateTransferPanel()
    {
        var active = _queue.ActiveCount;
        // The header shows the active count only while transfers are running.
        TxtTransferHeader.Text = active > 0 ? $"TRANSFERENCIAS · {active} EN CURSO" : "TRANSFERENCIAS";
    }

    /// <summary>
    /// Cancels every queued and running transfer in the shared queue.
    /// </summary>
    private void OnCancelTransfers(object sender, RoutedEventArgs e) => _queue.CancelAll();

    private void OnClearTransfers(object sender, RoutedEventArgs e)
    {
        _queue.ClearFinished();
        // The panel is hidden only when clearing the finished items empties the queue.
        if (_queue.Items.Count == 0) PnlTransfers.Visibility = Visibility.Collapsed;
    }

    // ------------------------------------------------------------- chrome

    private bool RequireBucket()
    {
        // Needs both a client and an open bucket; otherwise it warns and returns false.
        if (_s3 != null && !string.IsNullOrEmpty(_bucket)) return true;
        Warn("Primero entra en un bucket.");
        return false;
    }

    private void UpdateChrome()
    {
        // Falls back to 'Sin conexión' and an empty endpoint while no profile is active.
        TxtProfile.Text = _profile?.DisplayName ?? "Sin conexión";
        TxtEndpoint.Text = _profile?.EndpointText ?? "";
    }

    private void Busy(bool on, string? text = null)
    {
        // A null text leaves the previous veil text in place, and turning the veil off never
        // clears it.
        Veil.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (text != null) TxtVeil.Text = text;
    }

    /// <summary>
    /// Replaces the status bar text.
    /// </summary>
    private void Status(string text) => TxtStatus.Text = text;

    /// <summary>
    /// Modal warning box titled S3Explorer.
    /// </summary>
    private void Warn(string text) =>
        MessageBox.Show(text, "S3Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>Vista vacía centrada: se muestra en lugar de la lista cuando no hay nada que listar o algo falla.</summary>
    private void ShowEmpty(string? message, string? actionText = null, string glyph = "\uE7B8")
    {
        // A null message hides the panel. A null actionText hides the action button, and the glyph
        // is set on every call.
        if (message == null)
        {
            PnlEmpty.Visibility = Visibility.Collapsed;
            return;
        }

        TxtEmpty.Text = message;
        TxtEmptyGlyph.Text = glyph;
        BtnEmptyAction.Content = actionText ?? "";
        BtnEmptyAction.Visibility = actionText == null ? Visibility.Collapsed : Visibility.Visible;
        PnlEmpty.Visibility = Visibility.Visible;
    }

    // --------------------------------------------------------------- cierre

    protected override void OnClosing(CancelEventArgs e)
    {
        // Mounted drives make closing ask first. Cancel keeps the window open, Yes unmounts all
        // drives and blocks until done, and No closes without unmounting.
        if (MountManager.Active.Count > 0)
        {
            var letters = string.Join(", ", MountManager.Active.Select(m => $"{m.Letter}:"));
            var answer = MessageBox.Show(
                $"Sigue(n) montada(s) la(s) unidad(es) {letters}.\n\n" +
                "¿Desmontar y salir?",
                "S3Explorer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (answer == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (answer == MessageBoxResult.Yes)
                MountManager.UnmountAllAsync().GetAwaiter().GetResult();
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels all transfers before disposing the current client they may be using.
        _queue.CancelAll();
        _s3?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Location for back/forward. Record equality by value lets PushHistory skip repeats of the
    /// same place.
    /// </summary>
    private sealed record NavEntry(string Bucket, string Prefix, string RootPrefix);
}
